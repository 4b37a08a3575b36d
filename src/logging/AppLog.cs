using log4net;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Holds the log4net logger of the integration clients; the calling program configures log4net.
    /// </summary>
    public static class AppLog
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(AppLog));
    }
}
