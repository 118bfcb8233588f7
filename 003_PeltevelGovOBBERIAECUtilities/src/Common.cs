namespace Peltevel.Gov.OBBERIA.EC.Utilities{
    /// <summary>
    /// Enumeration of Common.
    /// </summary>
    public enum Common
    {
        /// <summary>
        /// Connection and message steps, used as category names when logging.
        /// </summary>
        Connect,
        Disconnect,
        Read,
        ProcessMessage,
        Start,
        Stop,
        Initialized,
        ShutDown,
        Send,
        /// <summary>
        /// Titles the socket agents give their log lines.
        /// </summary>
        Entry,
        Exit,
        Error,
        Information,
        Info
    }
}
