/*
 * Opens SQLite connections from the configured connection string and runs parameterised SQL over
 * them. Every Open call runs the schema script before returning, so statements can rely on the
 * tables existing. The one-shot Execute and Query overloads each open, use and dispose their own
 * connection. The connection-taking Execute lets a caller run several statements on one open
 * connection and transaction. Values bind by position: the first becomes @p0, the second @p1, and
 * so on.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;

namespace Rio.Domain
{
    /// <summary>
    /// SQLite数据库，连接字符串为配置中的"Rio"；表不存在时先建表
    /// </summary>
    internal static class Database
    {
        /// <summary>
        /// Each CREATE uses IF NOT EXISTS, so running this script on every open leaves existing
        /// tables and their rows untouched.
        /// </summary>
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS User (UserId INTEGER PRIMARY KEY, UserName TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS LocationCode (LocationCodeId INTEGER PRIMARY KEY, LoactionCodeContent TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS GPSLocation (GPSLocationId INTEGER PRIMARY KEY, LocationCodeId INTEGER NOT NULL REFERENCES LocationCode, " +
            "LocationX REAL NOT NULL, LocationY REAL NOT NULL);";

        public static SqliteConnection Open()
        {
            var connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["Rio"].ConnectionString);
            connection.Open();
            // Runs on every open, not just the first, so a deleted database file is rebuilt the
            // next time any query or command runs.
            Execute(connection, Schema);
            return connection;
        }

        /// <summary>
        /// 执行SQL，参数依次为@p0、@p1……
        /// </summary>
        public static int Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static int Execute(string sql, params object[] values)
        {
            using (var connection = Open())
            {
                return Execute(connection, sql, values);
            }
        }

        /// <summary>
        /// Maps each row through read while the reader is positioned on it, in the order returned.
        /// The list is filled before the connection closes, so read must copy values out and not
        /// keep the record. No rows gives an empty list.
        /// </summary>
        public static List<T> Query<T>(string sql, Func<IDataRecord, T> read, params object[] values)
        {
            var result = new List<T>();
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(read(reader));
                }
            }
            return result;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            // For example, values ("A1", 2.5) bind @p0 = "A1" and @p1 = 2.5, to match the @pN
            // names the SQL text uses.
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }
}
