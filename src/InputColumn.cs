/*
 * Holds the name of one data source column, which ColumnName returns and InputRow uses as the key
 * for a row's value.
 */
namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// A data source column of a workflow.
    /// </summary>
    public class InputColumn
    {
        #region Members
        private string m_ColumnName;
        #endregion

        #region Constructors
        public InputColumn(string columnName, string[] extensions, string displayName, PathOption pathOption,
            ColumnType columnType, bool optional, int displayIndex, bool primarySource, bool primaryResults,
            string relatedColumnName, bool displayPath, string localColumn, string lockColumn, string analysis)
        {
            // The name is set only here and has no setter, so a key that an InputRow already holds
            // stays valid.
            m_ColumnName = columnName;
        }
        #endregion

        #region Properties
        public string ColumnName
        {
            get { return m_ColumnName; }
        }
        #endregion
    }
}
