using System;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// The Lorrefen queue-sweep timer. It is ONE <see cref="System.Threading.Timer"/>
    /// for the whole Frontdesk, armed once and re-armed after each pass.
    ///
    /// <para>The schedule is a plain interval with ±20% jitter. The interval starts at
    /// 15 minutes and follows the <c>sweep_interval_minutes</c> that queue-config
    /// advertises.</para>
    ///
    /// <para>The timer is re-armed only after a pass COMPLETES, not on a fixed
    /// metronome. A slow pass therefore can never stack two passes on one
    /// workstation.</para>
    /// </summary>
    internal static class QueueSweepScheduler
    {
        /// <summary>Delay before the FIRST pass after <see cref="Start"/>.</summary>
        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(3);

        /// <summary>The sweep interval before queue-config has answered.</summary>
        private const int DefaultIntervalMinutes = 15;

        /// <summary>Idle gate: a tick skips its pass unless the consultant has been idle
        /// at least this long.</summary>
        private static readonly TimeSpan IdleRequired = TimeSpan.FromSeconds(60);

        private static readonly object Gate = new object();
        private static System.Threading.Timer timer;
        private static int intervalMinutes = DefaultIntervalMinutes;
        private static readonly Random Jitter = new Random();

        /// <summary>Pass in flight flag (0/1), Interlocked. A tick that finds a pass
        /// still running skips.</summary>
        private static int passRunning;

        /// <summary>Records consultant activity, which the idle gate in
        /// <see cref="OnTick"/> checks.</summary>
        public static void NoteConsultantActivity()
        {
            ConsultantActivity.Note();
        }

        /// <summary>Arm the scheduler. A no-op when it is already armed.</summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (timer != null) return; // already armed
                ConsultantActivity.Note(); // with no entry yet, idle time counts from start-up
                timer = new System.Threading.Timer(OnTick, null, InitialDelay,
                    System.Threading.Timeout.InfiniteTimeSpan // re-armed by Finish()
                    );
                DiagnosticLog.Info("QueueSweepScheduler.start",
                    new { FirstRunInMinutes = InitialDelay.TotalMinutes, IntervalMinutes = intervalMinutes });
            }
        }

        /// <summary>Disarm. Any pass already in flight finishes; no new one starts.</summary>
        public static void Stop()
        {
            lock (Gate)
            {
                if (timer == null) return;
                timer.Dispose();
                timer = null;
                DiagnosticLog.Info("QueueSweepScheduler.stop", null);
            }
        }

        // ----- the pass -----

        private static void OnTick(object state)
        {
            // At most one pass at a time: a tick that finds one running is suppressed.
            if (System.Threading.Interlocked.CompareExchange(ref passRunning, 1, 0) != 0)
            {
                DiagnosticLog.Warn("QueueSweepScheduler.tick", "previous pass still running — tick suppressed");
                Arm();
                return;
            }

            // Skip this tick while the consultant is active.
            var idleFor = ConsultantActivity.Idle;
            if (idleFor < IdleRequired)
            {
                DiagnosticLog.Debug("QueueSweepScheduler.tick", new { Why = "consultant active", IdleSeconds = (int)idleFor.TotalSeconds });
                System.Threading.Interlocked.Exchange(ref passRunning, 0);
                Arm();
                return;
            }

            RunOnTimerThread();
        }

        /// <summary>Run the pass on the timer's own thread, without a further hop, and
        /// hand the outcome to <see cref="Finish"/>.</summary>
        private static void RunOnTimerThread()
        {
            try
            {
                Finish(new QueueSweepService().RunTimerPass());
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("QueueSweepScheduler.pass", ex);
                Finish(null);
            }
        }

        /// <summary>Record the outcome, clear the in-flight flag, and re-arm. Every exit
        /// path funnels here so a pass can never leak the flag or orphan the timer.</summary>
        private static void Finish(SweepOutcome outcome)
        {
            try
            {
                if (outcome != null && outcome.IntervalMinutes > 0)
                    intervalMinutes = outcome.IntervalMinutes;
                DiagnosticLog.Info("QueueSweepScheduler.pass",
                    new { DidRun = outcome != null && outcome.DidRun, Text = outcome == null ? null : outcome.Text,
                          IntervalMinutes = intervalMinutes });
            }
            catch
            {
                // Never let telemetry strand the in-flight flag or the timer.
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref passRunning, 0);
                Arm();
            }
        }

        /// <summary>Re-arm for the current interval with ±20% jitter.</summary>
        private static void Arm()
        {
            lock (Gate)
            {
                if (timer == null) return; // disarmed while the pass ran — do not resurrect
                double baseMs = TimeSpan.FromMinutes(intervalMinutes > 0 ? intervalMinutes : DefaultIntervalMinutes).TotalMilliseconds;
                double factor;
                lock (Jitter) { factor = 0.8 + Jitter.NextDouble() * 0.4; }
                var next = TimeSpan.FromMilliseconds(baseMs * factor);
                try
                {
                    timer.Change(next, System.Threading.Timeout.InfiniteTimeSpan);
                }
                catch (ObjectDisposedException)
                {
                    // Stop() won the race — the timer is gone; nothing to re-arm.
                }
            }
        }
    }
}
