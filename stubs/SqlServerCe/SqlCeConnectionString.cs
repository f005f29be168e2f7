// Part of the SQL Server Compact stand-in: turns a SQL Server Compact connection string
// ("Data Source=...sdf;...") into one for the SQLite file that takes the database's place.
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeConnectionString
    {
        public static string ToSQLite(string connectionString)
        {
            return new SQLiteConnectionStringBuilder
            {
                DataSource = FilePath(connectionString),
                ForeignKeys = true
            }.ConnectionString;
        }

        public static string FilePath(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object dataSource;
            if (!builder.TryGetValue("Data Source", out dataSource) && !builder.TryGetValue("DataSource", out dataSource))
                throw new SqlCeException("The connection string names no Data Source.");

            // The native SQLite library does not see Mono's path mapping, so Windows separators are
            // turned into the platform's own.
            return ((string)dataSource).Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
