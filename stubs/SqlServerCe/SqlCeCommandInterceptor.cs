// Part of the SQL Server Compact stand-in: SQLite errors reach Entity Framework's callers as the
// SqlCeException (or, for a busy or locked file, SqlCeLockTimeoutException) SQL Server Compact raises.
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public class SqlCeCommandInterceptor : IDbCommandInterceptor
    {
        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
        }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            Translate(interceptionContext);
        }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            Translate(interceptionContext);
        }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
            Translate(interceptionContext);
        }

        private static void Translate<T>(DbCommandInterceptionContext<T> interceptionContext)
        {
            if (!(interceptionContext.Exception is SQLiteException e))
                return;

            var code = (SQLiteErrorCode)((int)e.ResultCode & 0xff);
            if (code == SQLiteErrorCode.Busy || code == SQLiteErrorCode.Locked)
                interceptionContext.Exception = new SqlCeLockTimeoutException(e.Message, e);
            else
                interceptionContext.Exception = new SqlCeException(e.Message, e);
        }
    }
}
