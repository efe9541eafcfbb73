using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Helpers;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using Xunit;

namespace CYNOVIK.Libraries.DAL.Tests
{
    /// <summary>
    /// The SQL behind the generic select, count and delete/restore of configuration items.
    /// </summary>
    public class QueryBuilderTests
    {
        [Fact]
        public void SelectJoinsIncludedItemsFiltersAndPagesWithParameters()
        {
            var builder = new QueryBuilder("DOMAIN\\user");
            var select = new ItemSelect(ConfigItemTypes.Service) { Included = new List<ItemSelect> { new ItemSelect(ConfigItemTypes.System) } };
            var where = new List<IQueryWhere>
            {
                new IncludeDeletedWhere(ConfigItemTypes.Service, false),
                new ItemWhere { Type = ConfigItemTypes.Service, Name = "50%_a" },
                new ItemWhere { Type = ConfigItemTypes.System, Id = 12 }
            };

            builder.Select(ConfigItemTypes.Service, select, where, new OrderedPagedResult { NumberOfItems = 20, Page = 3, OrderBy = "s.[name] desc" });
            var sql = builder.ToString();

            Assert.Contains("ROW_NUMBER() OVER (ORDER BY T0.[name] DESC)", sql);
            Assert.Contains("FROM [Services] AS T0", sql);
            Assert.Contains("T0.[IsDeleted] = 0", sql);
            Assert.Contains("T0.[Name] LIKE @p0 ESCAPE '\\'", sql);
            Assert.Contains("T0.[SystemId] = @p1", sql);
            Assert.Contains("LEFT JOIN [Systems] AS T1 ON T1.[SystemId] = T0.[SystemId]", sql);
            Assert.Contains("WHERE T0.[RowNumber] BETWEEN @p2 AND @p3", sql);
            Assert.Equal("%50\\%\\_a%", builder.Parameters.Get<string>("@p0"));
            Assert.Equal(12, builder.Parameters.Get<int>("@p1"));
            Assert.Equal(41, builder.Parameters.Get<int>("@p2"));
            Assert.Equal(60, builder.Parameters.Get<int>("@p3"));
        }

        [Fact]
        public void ContractsOfAServiceJoinOnTheServiceAndNoPagingReadsAll()
        {
            var builder = new QueryBuilder();
            builder.Select(ConfigItemTypes.Service, new ItemSelect(ConfigItemTypes.Service) { Included = new List<ItemSelect> { new ItemSelect(ConfigItemTypes.Contract) } }, null, null);
            var sql = builder.ToString();

            Assert.Contains("LEFT JOIN [Contracts] AS T1 ON T1.[ServiceId] = T0.[ServiceId]", sql);
            Assert.Contains("ORDER BY T0.[ServiceId]", sql);
            Assert.DoesNotContain("BETWEEN", sql);
        }

        [Theory]
        [InlineData("Name; DROP TABLE [Services]")]
        [InlineData("Name DESC, Created sideways")]
        public void OrderByThatIsNotAColumnIsRejected(string orderBy)
        {
            Assert.Throws<ArgumentException>(() => new QueryBuilder().Select(ConfigItemTypes.Article, null, null, new OrderedPagedResult { OrderBy = orderBy }));
        }

        [Fact]
        public void SetIsDeleteRecordsTheUserAndKeepsTheFilter()
        {
            var builder = new QueryBuilder("DOMAIN\\user");
            builder.SetIsDelete(ConfigItemTypes.Article, new List<IQueryWhere> { new ItemWhere { Type = ConfigItemTypes.Article, Id = 5 } }, true);
            var sql = builder.ToString();

            Assert.Contains("UPDATE T0 SET T0.[IsDeleted] = @p0, T0.[ChangedBy] = @p1", sql);
            Assert.Contains("FROM [Articles] AS T0\r\nWHERE T0.[ArticleId] = @p2", sql);
            Assert.True(builder.Parameters.Get<bool>("@p0"));
            Assert.Equal("DOMAIN\\user", builder.Parameters.Get<string>("@p1"));
        }
    }
}
