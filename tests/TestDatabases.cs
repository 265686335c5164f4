/*
 * Builds SQLite job and history databases for tests: a schema script from the Schema folder next
 * to the test binaries runs first, then the test's SQL, all inside a folder that belongs to one
 * instance. xUnit creates a new instance for each test and disposes it afterwards, so every test
 * starts with an empty folder, and Dispose deletes that folder with everything in it.
 * MakeJobDatabase always puts the template rows before the given SQL, so that SQL can delete, drop
 * or add to them.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Zensaro.WorkflowFramework.Tests
{
    /// <summary>
    /// Job and history databases made from the shipped schemas in a temporary folder.
    /// </summary>
    public class TestDatabases : IDisposable
    {
        #region Members
        /// <summary>
        /// A template of three jobs: 1 leads to 2 on success and to the delete job 3 otherwise.
        /// </summary>
        private const string Template =
            "INSERT INTO Information VALUES ('analysis_type', 'Genotyping'), ('array_type', 'ArrayX'), " +
            "('display_name', 'Genotyping run'), ('schema_version', '3');" +
            "INSERT INTO WorkflowConfiguration VALUES ('C1', 'Genotyping', 5, 1, 0), ('C2', 'CopyNumber', 3, 0, 1);" +
            "INSERT INTO JobConstants VALUES " +
            "('1', 'Analysis', 'APTAnalysis', 'Analysis results', 'apt', 'apt.xml', 1, '2', '3', '3', '3', 10, 2, 0.5), " +
            "('2', 'Report', 'Report', 'Report files', 'report', 'report.xml', 2, '0', '3', '3', '3', 4, 1, 1.5), " +
            "('3', 'Delete', 'DeleteWorkflow', 'Cleanup', 'delete', 'delete.xml', 3, '0', '0', '0', '3', 1, 0, 0);";

        /// <summary>
        /// Each form drops the tables the other form uses; the form is appended after Template,
        /// which writes to none of those tables.
        /// </summary>
        public const string OlderForm = "DROP TABLE DataFiles; DROP TABLE DataSources;";
        public const string CurrentForm = "DROP TABLE SourceFiles; DROP TABLE ResultsFiles; DROP TABLE ResultsFileExtensions;";

        /// <summary>
        /// The GUID keeps the folders of separate tests apart, even when they run in parallel.
        /// </summary>
        private string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        #endregion

        #region Public Methods
        public TestDatabases()
        {
            Directory.CreateDirectory(m_Folder);
        }

        public string Folder
        {
            get { return m_Folder; }
        }

        /// <summary>
        /// A job database with the template rows, then the given SQL.
        /// </summary>
        public string MakeJobDatabase(string name, string sql)
        {
            return Make(name, "WorkflowJob.sql", Template + sql);
        }

        public string MakeHistoryDatabase(string sql)
        {
            return Make("history.db", "WorkflowHistory.sql", sql);
        }

        public static NameValueCollection Parameters(string dbFile)
        {
            NameValueCollection workflowParams = new NameValueCollection();
            workflowParams.Add(DBWorkflowResource.DBNameParamKey, dbFile);
            return workflowParams;
        }

        public static void Execute(string dbFile, string sql)
        {
            // With Pooling=False, closing the connection releases the file so that Dispose can
            // delete the folder; the command text may hold several statements.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }
        #endregion

        #region Private Methods
        private string Make(string name, string schemaFile, string sql)
        {
            string dbFile = Path.Combine(m_Folder, name);
            // The schema text and the SQL run as one command, so an error in either one throws
            // from Execute.
            Execute(dbFile, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", schemaFile)) + sql);
            return dbFile;
        }
        #endregion
    }
}
