// Part of the SQL Server stand-in: the Always On catalog query of VALRITO's MicrosoftSqlServerManager
// (the Logging Service asks which availability group holds the config database). The stand-in is
// one server outside any availability group, so the query lists no group.
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class AvailabilityGroups : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // SELECT ag.name, ar.replica_server_name, ISNULL(ars.role_desc, ''), ar.seeding_mode_desc FROM sys.availability_groups ag JOIN ...
            r.Statement(@"SELECT ag\.name, ar\.replica_server_name, .* FROM sys\.availability_groups ag .*", call =>
            {
                var rs = new ResultSet();
                rs.AddColumn("name", typeof(string));
                rs.AddColumn("replica_server_name", typeof(string));
                rs.AddColumn("role_desc", typeof(string));
                rs.AddColumn("seeding_mode_desc", typeof(string));
                call.Result(rs);
            });
        }
    }
}
