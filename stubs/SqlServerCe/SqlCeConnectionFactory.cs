// Part of the SQL Server Compact stand-in (SqlCeConnectionFactory): opens a context's SQL Server
// Compact connection string as the SQLite file that takes the database's place.
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new SQLiteConnection(SqlCeConnectionString.ToSQLite(nameOrConnectionString));
        }
    }
}
