namespace MasterCompileTool.Constants
{
    /// <summary>
    /// Run types that commands are compared against.
    /// </summary>
    internal static class ConstsCommandRun
    {
        internal const RunTypeEnum Sequential = RunTypeEnum.Sequential;
    }
}
