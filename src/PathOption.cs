namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// How the path of a data source column is kept.
    /// </summary>
    public enum PathOption
    {
        FullPath,
        RelativePath
    }
}
