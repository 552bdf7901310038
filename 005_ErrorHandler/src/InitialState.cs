namespace ErrorHandler
{
    /// <summary>
    /// Result of StartEventing: Error when an initialisation or configuration error was recorded
    /// before, so the app runs with communication disabled.
    /// </summary>
    public enum InitialState
    {
        Ok,
        Error
    }
}
