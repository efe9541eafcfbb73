/*
 * Tests the model's comparers, permission checks, expected resource status, artifact storage in a
 * system parameter and service connection rules on small hand-built objects. There are two kinds
 * of comparer: id comparers match on type and id, and data comparers ignore ids and compare the
 * other fields, with list members compared in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Extensions;
using CYNOVIK.Libraries.Model.Config.Permissions;
using CYNOVIK.Libraries.Model.Core;
using Xunit;

namespace CYNOVIK.Libraries.Model.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void IdComparers_MatchTypeAndIdAndKeepTheCallersType()
        {
            // The third role has no id, so it matches nothing.
            var old = new List<Role> { new Role { RoleId = 1 }, new Role { RoleId = 2 }, new Role() };
            // The result is typed List<Role>, so using the comparer keeps the caller's element
            // type.
            List<Role> removed = old.Except(new List<Role> { new Role { RoleId = 2 } }, new Role_Id_Comparer()).ToList();

            // Role 2 is dropped; role 1 and the role without an id stay.
            Assert.Equal(new int?[] { 1, null }, removed.Select(r => r.RoleId));
            // The same id on different types is not equal.
            Assert.False(new Standard_Id_Comparer().Equals(new Role { RoleId = 1 }, new User { UserId = 1 }));
            // GetUniqueItemIds skips the missing id, giving 1 and 2.
            Assert.Equal(new List<int> { 1, 2 }, old.GetUniqueItemIds());
        }

        [Fact]
        public void DataComparers_IgnoreIdsButNotData()
        {
            var a = new User { UserId = 1, Name = "n", MailAddress = "m", Roles = new List<Role> { new Role { Name = "x" }, new Role { Name = "y" } } };
            // Different UserIds and roles in reverse order still compare equal on data.
            var b = new User { UserId = 2, Name = "n", MailAddress = "m", Roles = new List<Role> { new Role { Name = "y" }, new Role { Name = "x" } } };

            Assert.True(new User_DataComparer().Equals(a, b));
            b.Roles.Add(new Role { Name = "z" });
            // An extra role makes the users differ.
            Assert.False(new User_DataComparer().Equals(a, b));

            var code = new LogStatusCode { Name = "c", LogStatus = 1 };
            var x = new LogAgentSource { LogAgentSourceId = 1, Name = "s", LogAgentValueId = 5, LogStatusCodes = new List<LogStatusCode> { code } };
            var y = new LogAgentSource { LogAgentSourceId = 2, Name = "s", LogAgentValueId = 5, LogStatusCodes = new List<LogStatusCode> { new LogStatusCode { Name = "c", LogStatus = 1 } } };
            Assert.True(new LogAgentSource_Data_Comparer().Equals(x, y));
            // Changing a nested LogStatus breaks equality, so status codes are compared by
            // content, not by reference.
            y.LogStatusCodes[0].LogStatus = 2;
            Assert.False(new LogAgentSource_Data_Comparer().Equals(x, y));
        }

        [Fact]
        public void DataComparers_GiveEqualItemsOneHash()
        {
            var a = new User { Name = "n", DomainUserName = @"D\n", Roles = new List<Role> { new Role { Name = "x" }, new Role { Name = "y" } } };
            // a has a DomainUserName and b has a duplicate role x, yet Distinct keeps one, so
            // Equals and the hash both ignore these differences.
            var b = new User { Name = "n", Roles = new List<Role> { new Role { Name = "y" }, new Role { Name = "x" }, new Role { Name = "x" } } };
            Assert.Single(new[] { a, b }.Distinct(new User_DataComparer()));

            var codes = new[] { new LogStatusCode { Name = "c", LogStatus = 1 }, new LogStatusCode { Name = "d", LogStatus = 2 } };
            var x = new LogAgentSource { Name = "s", LogStatusCodes = codes.ToList() };
            // Codes in reverse order must give the same hash, or Distinct would keep both.
            var y = new LogAgentSource { Name = "s", LogStatusCodes = codes.Reverse().ToList() };
            Assert.Single(new[] { x, y }.Distinct(new LogAgentSource_Data_Comparer()));
        }

        [Fact]
        public void Permissions_AnyPermittedMatchInTheTreeGivesAccess()
        {
            // Inbound 3 is denied at the top, and outbound 4 is permitted one level down.
            var permissions = new List<Permission>
            {
                new Permission { ObjectType = PermissionObjectTypes.InboundMessageView, ObjectId = 3, Permitted = false, Permissions = new List<Permission>
                {
                    new Permission { ObjectType = PermissionObjectTypes.OutboundMessageView, ObjectId = 4, Permitted = true }
                } }
            };
            var view = new LogView { UserPermissions = permissions };

            Assert.True(view.IsPermitted(PermissionObjectTypes.OutboundMessageView, 4));
            // Without an id, any permitted match of the type is enough.
            Assert.True(view.IsPermitted(PermissionObjectTypes.OutboundMessageView));
            Assert.False(view.IsPermitted(PermissionObjectTypes.OutboundMessageView, 5));
            // Only the denied node matches inbound 3, so access is refused.
            Assert.False(view.IsPermitted(PermissionObjectTypes.InboundMessageView, 3));
            // A permitted entry with no ObjectId covers every id of its type, which grants inbound
            // 3.
            permissions.Add(new Permission { ObjectType = PermissionObjectTypes.InboundMessageView, Permitted = true });
            Assert.True(view.IsPermitted(PermissionObjectTypes.InboundMessageView, 3));
            // A view with no permissions grants nothing.
            Assert.False(new LogView().IsPermitted(PermissionObjectTypes.InboundMessageView));
        }

        [Fact]
        public void Resource_ExpectedStatusReplacesOnlyTheStatusItNames()
        {
            // The expected code stands in only while the status is ERROR: ERROR reads as OK here,
            // but WARNING stays WARNING.
            var resource = new Resource { StatusCode = MonitorStatusCode.ERROR, ExpectedErrorStatusCode = MonitorStatusCode.OK };

            Assert.Equal(MonitorStatusCode.OK, resource.ExpectedStatusCode);
            Assert.True(resource.UsingExpectedState);
            resource.StatusCode = MonitorStatusCode.WARNING;
            Assert.Equal(MonitorStatusCode.WARNING, resource.ExpectedStatusCode);
        }

        [Fact]
        public void Artifacts_AreReadAndReplacedByNameInTheParameter()
        {
            // Value holds a JSON array of artifacts keyed by Name.
            var parameter = new SystemParameter { Key = "Artifacts", Value = "[{\"Name\":\"WebAPI\",\"Uri\":\"http://a/\",\"XApiKey\":\"1\"}]" };

            // SetArtifact replaces the entry that has the same Name.
            parameter.SetArtifact(new Artifact { Name = "WebAPI", Uri = "http://b/", XApiKey = "2" });

            Assert.Equal("http://b/", parameter.GetArtifact(ArtifactTypes.WebAPI).Uri);
            // A type with no entry gives null.
            Assert.Null(parameter.GetArtifact(ArtifactTypes.LogAPI));
        }

        [Fact]
        public void Service_ConnectsSendToReceiveOrInsideASystemReceiveToSend()
        {
            var send = new Service { Name = "s", Direction = Direction.Send };
            var receive = new Service { Name = "r", Direction = Direction.Receive };

            // Send and Receive connect in both directions, but two Sends do not.
            Assert.True(send.CanConnectTo(receive));
            Assert.True(receive.CanConnectTo(send));
            Assert.False(send.CanConnectTo(send));
            Assert.True(receive.IsOutboundWithinSystem);
            send.ServiceRelationsOutbound = new List<Service> { receive };
            // A valid outbound relation must not throw.
            send.TestServiceRelations();
            send.ServiceRelationsInbound = new List<Service> { new Service { Direction = Direction.Send } };
            // A Send service listed as inbound to a Send service makes the check throw;
            // Assert.Throws requires exactly Exception.
            Assert.Throws<Exception>(() => send.TestServiceRelations());
        }
    }
}
