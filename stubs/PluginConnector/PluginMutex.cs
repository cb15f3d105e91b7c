// Stand-in for Welletec.AU.PluginConnector, the API that the host program offers the plug-ins it
// loads (absent here). Only PluginMutex, as the diagnostic plug-in calls it: AddWorkMutex when the
// service starts building a crash report, RemoveWorkMutex with what it returned when that work has
// ended. While a work mutex is held its name exists, which tells the host that a plug-in is busy.
using System.Threading;

namespace Welletec.AU.PluginConnector
{
    public static class PluginMutex
    {
        private const string WorkMutexName = "Welletec.AU.PluginConnector.WorkMutex";

        /// <summary>
        /// Opens the named work mutex (creating it when no one holds it) and returns the handle.
        /// It is not acquired by the calling thread: the plug-in releases it from another thread.
        /// </summary>
        public static Mutex AddWorkMutex() => new Mutex(false, WorkMutexName);

        /// <summary>
        /// Releases the handle that AddWorkMutex returned; the name is gone when the last one is
        /// released. Null (no work was announced) releases nothing.
        /// </summary>
        public static void RemoveWorkMutex(Mutex workMutex) => workMutex?.Dispose();
    }
}
