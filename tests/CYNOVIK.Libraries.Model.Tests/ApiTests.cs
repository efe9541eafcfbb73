/*
 * Wraps plain objects in an ApiCollection and checks that ToObject reads them back as a list or as
 * one item, with pagination, and that ApiConnection parses and rebuilds its connection string.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Model.Config;
using Xunit;

namespace CYNOVIK.Libraries.Model.Tests
{
    /// <summary>
    /// The v2 API envelope every agent and service answers with, and the connection string the
    /// callers reach them by.
    /// </summary>
    public class ApiTests
    {
        private static ApiCollection Collection(params object[] data)
        {
            var items = new List<Item>();
            foreach (var d in data) items.Add(new Item { Data = d });
            // The first Pagination argument is what the test later reads back as
            // TotalNumberOfItemsAvailable.
            return new ApiCollection { Collection = new Collection { Items = items, Pagination = new Pagination(7, 2, 3) } };
        }

        [Fact]
        public void ToObject_ReadsAListOrExactlyOneItem()
        {
            Pagination pagination;
            var roles = Collection(new Role { RoleId = 1, Name = "a" }, new Role { RoleId = 2, Name = "b" }).ToObject<List<Role>>(out pagination);

            Assert.Equal(new int?[] { 1, 2 }, roles.ConvertAll(r => r.RoleId));
            Assert.Equal(7, pagination.TotalNumberOfItemsAvailable);
            Assert.Equal("a", Collection(new Role { RoleId = 1, Name = "a" }).ToObject<Role>().Name);
            // Two items where one is asked for gives null rather than an exception.
            Assert.Null(Collection(new Role(), new Role()).ToObject<Role>());
            Assert.True(Collection(true).ToBolean());
        }

        [Fact]
        public void ConnectionString_IsParsedInAnyCaseAndNeedsBothParts()
        {
            // Spaces around parts and lower-case keys must still parse.
            var connection = new ApiConnection(" uri=http://host:8080/api ; x-apikey=AuthenticationKey123");

            // The parsed Uri gains a trailing slash.
            Assert.Equal("http://host:8080/api/", connection.Uri);
            Assert.Equal(ConnectionType.ServiceBusRelay, connection.ConnectionType);
            // ToString must give a string that parses back to the same Uri.
            Assert.Equal("http://host:8080/api/", new ApiConnection(connection.ToString()).Uri);
            // A string without the key part is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ApiConnection("URI=http://host/"));
        }
    }
}
