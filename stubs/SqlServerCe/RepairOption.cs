// Stand-in for System.Data.SqlServerCe.RepairOption (SQL Server Compact), over SQLite.
namespace System.Data.SqlServerCe
{
    public enum RepairOption
    {
        DeleteCorruptedRows
    }
}
