/*
 * Serves as the base of read-only, non-seekable streams that close themselves after sitting idle.
 * A subclass calls StartTimer to arm a one-shot timer and StopTimer to cancel it; calling
 * StartTimer again cancels the old timer and starts the full countdown anew. When the timer fires
 * it logs and calls Close, and disposing always stops the timer first. Seeking, length, position
 * and writing all throw NotSupportedException.
 */
using System;
using System.IO;
using System.Threading;

namespace DM2WebLib.Utils
{
    /// <summary>
    /// Read-only stream that closes itself when nobody reads it for the StreamIdleTimeout setting (seconds, 0: never).
    /// </summary>
    public abstract class CVStream : Stream
    {
        private readonly string name;
        private Timer idleTimer;

        protected CVStream(string name)
        {
            this.name = name;
        }

        protected void StartTimer()
        {
            // Defaults to 600 seconds; zero or less arms no timer.
            int idleSeconds = dmConf.Get("StreamIdleTimeout", 600);
            if (idleSeconds > 0)
            {
                // Cancels any earlier timer, so at most one is armed.
                StopTimer();
                idleTimer = new Timer(state =>
                {
                    LogUtil.getLogger().DebugLvl("CVStream:Idle", 2, "{0} not read for {1} s. Closing it", name, idleSeconds);
                    // Close goes through Dispose, which disposes this same timer from inside its
                    // own callback.
                    Close();
                }, null, idleSeconds * 1000, Timeout.Infinite);
            }
        }

        protected void StopTimer()
        {
            // Exchange takes the timer and nulls the field in one step, so only one caller gets a
            // timer to dispose when a stop and the idle callback race.
            Interlocked.Exchange(ref idleTimer, null)?.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the timer before the base dispose, so it cannot fire on a stream that is
            // already closed.
            StopTimer();
            base.Dispose(disposing);
        }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return false; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        /// <summary>
        /// Flush does nothing, because nothing is ever written.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
