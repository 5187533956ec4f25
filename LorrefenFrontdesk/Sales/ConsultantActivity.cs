using System;
using System.Threading;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// When the consultant last made a terminal entry. Noted on the UI thread, read on
    /// the sweep timer's thread; before the first entry the idle time counts from start-up.
    /// </summary>
    internal static class ConsultantActivity
    {
        private static long lastTicks = DateTime.UtcNow.Ticks;

        /// <summary>Records a terminal entry now.</summary>
        public static void Note()
        {
            Interlocked.Exchange(ref lastTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>Time since the last terminal entry.</summary>
        public static TimeSpan Idle
        {
            get { return DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastTicks), DateTimeKind.Utc); }
        }
    }
}
