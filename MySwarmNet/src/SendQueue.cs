using System.Collections.Generic;
using System.Threading;

namespace MySwarm.Net
{
    /// Outbound frames of one connection, drained by its own writer thread so
    /// nothing ever blocks inside a reliability decision. Whole frames only,
    /// capped in bytes: a peer that stops reading is dropped rather than
    /// allowed to hold unbounded memory, which would be a remote availability
    /// crash.
    internal sealed class SendQueue
    {
        public enum Result : byte { Frame, Idle, Finished, Aborted }

        private readonly object gate = new object();
        private readonly Queue<byte[]> frames = new Queue<byte[]>();
        private readonly int maxBytes;
        /// <summary>
        /// Sum of the queued frame sizes. Add keeps it within maxBytes, but the frame from Finish
        /// is counted even past the cap.
        /// </summary>
        private int bytes;
        private bool finishing;
        private bool aborted;

        public SendQueue(int maxBytes)
        {
            this.maxBytes = maxBytes;
        }

        public bool Add(byte[] frame)
        {
            lock (gate)
            {
                // After Abort or Finish, frames are dropped yet reported as accepted, so the
                // caller does not treat them as an overflow.
                if (aborted || finishing) return true;
                // A frame larger than maxBytes is refused even on an empty queue. With a 65536 cap
                // and 60000 bytes queued, an 8000-byte frame is refused.
                if (bytes + frame.Length > maxBytes) return false;
                frames.Enqueue(frame);
                bytes += frame.Length;
                Monitor.Pulse(gate);
                return true;
            }
        }

        /// Writes `last` and then closes: the way a connection ends when it is
        /// refused or its peer is dismissed, so the reason arrives as a frame
        /// rather than as a torn connection.
        public void Finish(byte[] last)
        {
            lock (gate)
            {
                // Only the first Finish counts, so the first reason given is the one sent.
                if (aborted || finishing) return;
                frames.Enqueue(last);
                bytes += last.Length;
                finishing = true;
                Monitor.PulseAll(gate);
            }
        }

        public void Abort()
        {
            lock (gate)
            {
                // Abort wins over Finish: the queued frames, the final one included, are discarded
                // and Take reports Aborted.
                aborted = true;
                frames.Clear();
                bytes = 0;
                Monitor.PulseAll(gate);
            }
        }

        /// Waits at most `waitMs` for something to write; `Idle` is how the
        /// writer checks its socket is still there while the stream is quiet.
        public Result Take(int waitMs, out byte[] frame)
        {
            frame = null;
            lock (gate)
            {
                // A single wait, not a loop: a timeout or a wakeup with nothing queued returns
                // Idle.
                if (frames.Count == 0 && !finishing && !aborted) Monitor.Wait(gate, waitMs);
                if (aborted) return Result.Aborted;
                if (frames.Count > 0)
                {
                    frame = frames.Dequeue();
                    bytes -= frame.Length;
                    return Result.Frame;
                }
                // Finished is returned only once the queue is empty, so the last frame is written
                // before it.
                return finishing ? Result.Finished : Result.Idle;
            }
        }
    }
}
