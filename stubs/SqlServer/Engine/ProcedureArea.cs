// Part of the SQL Server stand-in: the extension point. Every non-abstract class deriving from
// ProcedureArea (one file per area in Procedures/) is found by reflection at start and registers
// its procedures, inline statements, column aliases, id columns and joins.
namespace SqlServer.Engine
{
    public abstract class ProcedureArea
    {
        public abstract void Register(Registry registry);
    }
}
