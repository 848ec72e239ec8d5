namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// Data that clients keep on disk and ask each other to refresh or to clear on exit.
    /// </summary>
    public enum PersistedDataType
    {
        NONE,
        TRACE,
        CACHE_LOCAL,
        CACHE_CHROMIUM,
        CACHE_EDGE
    }

    public enum RefreshDataState
    {
        NONE,
        START,
        END
    }

    /// <summary>
    /// What the argument of a shortcut is; sent as its number.
    /// </summary>
    public enum ArgumentType
    {
        URL,
        FILE
    }
}
