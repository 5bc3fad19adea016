namespace BrareLor.Viewer
{
    /// <summary>
    /// The weight of a diagnostic line. Declared here because mscorlib's internal System.LogLevel
    /// would otherwise be found first and be inaccessible.
    /// </summary>
    public enum LogLevel
    {
        Information,
        Warning,
        Error,
    }
}
