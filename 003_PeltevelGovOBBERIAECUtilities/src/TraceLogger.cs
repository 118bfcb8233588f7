using log4net;


namespace Peltevel.Gov.OBBERIA.EC.Utilities
{
    /// <summary>
    /// This class will log the message through log4net.
    /// </summary>
    public class TraceLogger
    {
        #region Public Member Function
        /// <summary>
        /// This method will log the message through log4net.
        /// </summary>
        /// <param name="message">LoggedMessage</param>
        /// <param name="categoryName">CategoryName</param>
        /// <param name="title">Title</param>
        public static void Log(string message, string categoryName, string title)
        {
            // Any failure while logging is swallowed so a logging problem never stops the caller.
            try
            {
                // All messages go through one logger named after this type, whatever the category.
                ILog _log = LogManager.GetLogger(typeof(TraceLogger));
                // A title of "Capture", category "Start" and message "ok" give "Capture - Start:
                // ok".
                _log.Info(string.Format("{0} - {1}: {2}",
                    title, categoryName, message));
            }
            catch
            { }
        }
        #endregion

    }
}
