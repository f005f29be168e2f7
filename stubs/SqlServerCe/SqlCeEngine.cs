// Stand-in for System.Data.SqlServerCe.SqlCeEngine (SQL Server Compact): creates, verifies and
// repairs the database file, which here is an SQLite file.
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        public void CreateDatabase()
        {
            string path = SqlCeConnectionString.FilePath(LocalConnectionString);
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists: " + path);

            Run(LocalConnectionString, connection => Execute(connection, "PRAGMA user_version = 0"));
        }

        public bool Verify()
        {
            string path = SqlCeConnectionString.FilePath(LocalConnectionString);
            if (!File.Exists(path))
                throw new SqlCeException("The database file cannot be found: " + path);

            try
            {
                string result = null;
                Run(LocalConnectionString, connection =>
                {
                    using (var command = new SQLiteCommand("PRAGMA integrity_check", connection))
                        result = Convert.ToString(command.ExecuteScalar());
                });
                return result == "ok";
            }
            catch (SqlCeException e) when (e.InnerException is SQLiteException s
                && (s.ResultCode == SQLiteErrorCode.Corrupt || s.ResultCode == SQLiteErrorCode.NotADb))
            {
                return false;
            }
        }

        /// <summary>
        /// Copies every row that can still be read into a new file and puts it in place of the old one;
        /// rows that cannot be read are dropped.
        /// </summary>
        public void Repair(string connectionString, RepairOption options)
        {
            string path = SqlCeConnectionString.FilePath(connectionString ?? LocalConnectionString);
            string repaired = path + ".repair";
            File.Delete(repaired);

            Run(connectionString ?? LocalConnectionString, connection =>
            {
                var tables = new List<string>();
                var schema = new List<string>();
                using (var command = new SQLiteCommand(
                    "SELECT type, name, sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY type = 'index'", connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        schema.Add(reader.GetString(2));
                        if (reader.GetString(0) == "table")
                            tables.Add(reader.GetString(1));
                    }

                using (var command = new SQLiteCommand("ATTACH DATABASE @file AS repaired", connection))
                {
                    command.Parameters.AddWithValue("@file", repaired);
                    command.ExecuteNonQuery();
                }
                Execute(connection, "PRAGMA foreign_keys = OFF");
                foreach (string sql in schema)
                    Execute(connection, sql.Insert(sql.IndexOf(" \"", StringComparison.Ordinal) + 1, "repaired."));
                foreach (string table in tables)
                    CopyRows(connection, table);
                Execute(connection, "DETACH DATABASE repaired");
            });

            SQLiteConnection.ClearAllPools();
            File.Delete(path);
            File.Move(repaired, path);
        }

        private static void CopyRows(SQLiteConnection connection, string table)
        {
            try
            {
                Execute(connection, $"INSERT INTO repaired.\"{table}\" SELECT * FROM main.\"{table}\"");
                return;
            }
            catch (SQLiteException)
            {
                Execute(connection, $"DELETE FROM repaired.\"{table}\"");
            }

            // Row by row, so that one unreadable page loses only its own rows.
            var rowIds = new List<long>();
            try
            {
                using (var command = new SQLiteCommand($"SELECT rowid FROM main.\"{table}\"", connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rowIds.Add(reader.GetInt64(0));
            }
            catch (SQLiteException)
            {
            }

            foreach (long rowId in rowIds)
            {
                try
                {
                    using (var command = new SQLiteCommand(
                        $"INSERT INTO repaired.\"{table}\" SELECT * FROM main.\"{table}\" WHERE rowid = @rowId", connection))
                    {
                        command.Parameters.AddWithValue("@rowId", rowId);
                        command.ExecuteNonQuery();
                    }
                }
                catch (SQLiteException)
                {
                }
            }
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        private static void Run(string connectionString, Action<SQLiteConnection> action)
        {
            try
            {
                using (var connection = new SQLiteConnection(SqlCeConnectionString.ToSQLite(connectionString)))
                {
                    connection.Open();
                    action(connection);
                }
            }
            catch (SQLiteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
