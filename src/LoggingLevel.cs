namespace com.cydalix.authprovider
{
    /// <summary>
    /// The levels of logging, from none to the most detailed.
    /// </summary>
    public enum LoggingLevel
    {
        None,
        Error,
        Info,
        Debug
    }
}
