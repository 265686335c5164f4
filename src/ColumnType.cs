namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Whether a data source column holds input or output files.
    /// </summary>
    public enum ColumnType
    {
        Invalid,
        Input,
        Output
    }
}
