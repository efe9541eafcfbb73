using System;
using System.Linq;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using SqlServer.Engine;
using Xunit;

namespace CYNOVIK.Libraries.Core.Tests
{
    public class ResourceManagerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture _sql;

        public ResourceManagerTests(SqlServerFixture sql)
        {
            _sql = sql;
            // The LEFT JOINs of the cnfg_Resources_* reads, which the stand-in does not know: the
            // agent, category and application, and for SelectByKey also the auto healings.
            var registry = _sql.Server.Registry;
            // xUnit builds a new instance of this class for each test, but the fixture's server,
            // and so its registry, is shared, so the joins are registered only the first time.
            if (registry.JoinsOf("cnfg.Resources") == null)
            {
                Join agent = Join.Reference("MonitorAgentId", "cnfg.MonitorAgents"), category = Join.Reference("CategoryId", "cnfg.Categories"), application = Join.Reference("ApplicationId", "cnfg.Applications");
                registry.Joins("cnfg.Resources", agent, category, application);
                registry.Joins("cnfg_Resources_SelectByKey", agent, category, application, Join.Children("cnfg.AutoHealings", "ResourceId"));
            }
        }

        [Fact]
        public void Restoring_a_resource_keeps_its_auto_healings()
        {
            var manager = new ResourceManager(_sql.ConnectionString(), "tester");
            var resource = manager.Insert(new Resource { Name = "orders", MonitorAgent = new MonitorAgent { MonitorAgentId = 1 } });
            var healing = new AutoHealings(_sql.ConnectionString(), "tester").Insert(new AutoHealing { ResourceId = resource.ResourceId, Action = Guid.NewGuid(), Attempts = 3, IsActive = true }, Guid.NewGuid());

            manager.Delete(resource);
            manager.Restore(resource.ResourceId.Value);

            // Reads the row straight from the Gallerel catalog and not through a manager, so no
            // manager cache can answer.
            var stored = _sql.Server.Read(c => c.Get("Gallerel").Table("cnfg.AutoHealings").Find("AutoHealingId", healing.AutoHealingId));
            // This holds only if Restore clears IsDeleted on the healing. The test does not check
            // whether Delete set it.
            Assert.Equal(false, stored.Get("IsDeleted"));
        }
    }
}
