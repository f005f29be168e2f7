// Stand-in for System.Data.SqlServerCe.SqlCeLockTimeoutException (SQL Server Compact): raised when the
// SQLite file stays busy or locked by another connection.
namespace System.Data.SqlServerCe
{
    [Serializable]
    public class SqlCeLockTimeoutException : SqlCeException
    {
        public SqlCeLockTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
