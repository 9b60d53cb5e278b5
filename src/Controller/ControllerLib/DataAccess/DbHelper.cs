/*
 * Runs one parameterized SQL statement against SQLite, opening a fresh connection for each call
 * and first creating both tables if they are missing, so a new or empty database file needs no
 * setup.
 */
using Microsoft.Data.Sqlite;

namespace ControllerLib.DataAccess
{
    public static class DbHelper
    {
        /// <summary>
        /// The tests point this at a temporary file.
        /// </summary>
        public static string ConnectionString { get; set; } = "Data Source=Controller.db";

        private const string Schema =
            "CREATE TABLE IF NOT EXISTS WorkOrderSchedule (WorkOrderNo TEXT PRIMARY KEY, CurrentBatch INTEGER, Batch INTEGER);" +
            "CREATE TABLE IF NOT EXISTS DischargeCompleteRecord (WorkOrderNo TEXT, OrderBatchNum INTEGER, Section INTEGER, ScaleType INTEGER, IsMiddleBucket INTEGER, DischargeTotalTime NUMERIC, DischargeZeroReading NUMERIC);";

        public static int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = Schema;
                command.ExecuteNonQuery();
                command.CommandText = sql;
                // Values bind by position as @p0, @p1 and so on, so the SQL must name its
                // parameters that way. The method returns the statement's affected row count.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteNonQuery();
            }
        }
    }
}
