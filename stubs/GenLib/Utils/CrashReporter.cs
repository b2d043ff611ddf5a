// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
namespace GenLib.Utils
{
    /// <summary>
    /// Plain stand-in for the crash/analytics service: tracked events are written to the log.
    /// </summary>
    public static class CrashReporter
    {
        private const string LogSource = "CrashReporter";

        public static void TrackEvent(string name)
        {
            Logger.Info(LogSource, string.Format("Event: {0}", name));
        }
    }
}
