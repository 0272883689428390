/*
 * Holds one process-wide logger. getLogger returns null until Initialize has run, and each
 * Initialize replaces the logger.
 */
using ManagedLogging;

namespace DM2WebLib.Utils
{
    public static class LogUtil
    {
        static EvDebugDM2Wrapper logger;

        public static void Initialize(string processName, string instance, bool appendToFile)
        {
            logger = new EvDebugDM2Wrapper(processName, instance);
        }

        public static EvDebugDM2Wrapper getLogger()
        {
            return logger;
        }
    }
}
