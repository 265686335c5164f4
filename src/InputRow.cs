using System.Collections.Generic;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// One row of data files, a value for each column by the column's name.
    /// </summary>
    public class InputRow
    {
        #region Members
        private Dictionary<string, string> m_Values = new Dictionary<string, string>();
        #endregion

        #region Properties
        /// <summary>
        /// The value of the column, or null when the row holds none for it.
        /// </summary>
        public string this[InputColumn column]
        {
            get
            {
                string value;
                m_Values.TryGetValue(column.ColumnName, out value);
                return value;
            }
            set { m_Values[column.ColumnName] = value; }
        }

        public IEnumerable<string> Values
        {
            get { return m_Values.Values; }
        }
        #endregion
    }
}
