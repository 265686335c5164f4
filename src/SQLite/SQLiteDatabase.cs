using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Zensaro.Data.SQLite
{
    /// <summary>
    /// The connection, transactions, queries and value reading that the workflow job database and
    /// the history database share.
    /// </summary>
    public class SQLiteDatabase
    {
        #region Members
        // Members
        private SqliteConnection m_Connection;
        private SqliteTransaction m_Transaction;
        #endregion

        #region Public Methods
        /// <summary>
        /// Opens an existing database file with its foreign keys enforced.
        /// </summary>
        public void Open(string fileName)
        {
            Open(fileName, true);
        }

        /// <summary>
        /// Opens an existing database file; a database still open is closed first.
        /// </summary>
        public void Open(string fileName, bool enforceConstraints)
        {
            Close();

            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = fileName;
            builder.Mode = SqliteOpenMode.ReadWrite;
            builder.ForeignKeys = enforceConstraints;
            builder.Pooling = false;

            m_Connection = new SqliteConnection(builder.ToString());
            m_Connection.Open();
        }

        /// <summary>
        /// Closes the database; closing one already closed does nothing.
        /// </summary>
        public void Close()
        {
            m_Transaction = null;

            if (m_Connection != null)
            {
                m_Connection.Dispose();
                m_Connection = null;
            }
        }

        public void BeginTransaction()
        {
            m_Transaction = m_Connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            m_Transaction.Commit();
            m_Transaction = null;
        }

        /// <summary>
        /// Rolls back the open transaction, if there is one.
        /// </summary>
        public void RollBack()
        {
            if (m_Transaction != null)
            {
                m_Transaction.Rollback();
                m_Transaction = null;
            }
        }

        public bool TableExists(string tableName)
        {
            return Convert.ToInt32(ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0",
                tableName)) > 0;
        }

        /// <summary>
        /// The Get methods below set the target from a database value and leave it unchanged for a
        /// null value.
        /// </summary>
        public void GetDbString(object value, ref string target)
        {
            if (HasValue(value))
            {
                target = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public void GetDbBool(object value, ref bool target)
        {
            if (HasValue(value))
            {
                target = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
        }

        public void GetDbInt32(object value, ref int target)
        {
            if (HasValue(value))
            {
                target = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        public void GetDbDateTime(object value, ref DateTime target)
        {
            if (HasValue(value))
            {
                target = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Runs a query whose parameters @p0, @p1, ... take the given values in order.
        /// </summary>
        protected DataTable GetDataTable(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                DataTable dt = new DataTable();
                dt.Load(reader);
                return dt;
            }
        }

        protected int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        protected object ExecuteScalar(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteScalar();
            }
        }
        #endregion

        #region Private Methods
        private SqliteCommand CreateCommand(string sql, object[] values)
        {
            SqliteCommand command = m_Connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = m_Transaction;

            for (int ctr = 0; ctr < values.Length; ctr++)
            {
                command.Parameters.AddWithValue("@p" + ctr, values[ctr] ?? DBNull.Value);
            }

            return command;
        }

        private static bool HasValue(object value)
        {
            return value != null && value != DBNull.Value;
        }
        #endregion
    }
}
