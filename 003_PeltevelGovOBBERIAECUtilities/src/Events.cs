namespace Peltevel.Gov.OBBERIA.EC.Utilities{
    /// <summary>
    /// Enumeration of Events.
    /// </summary>
    public enum Events
    {
        /// <summary>
        /// Events raised by a device during or after a capture.
        /// </summary>
        CaptureComplete,
        Detection,
        UserFeedBack
    }
}
