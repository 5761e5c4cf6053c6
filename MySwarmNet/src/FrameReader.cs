/*
 * Turns one socket's TCP byte stream into relay frames. Read decodes bytes already buffered with
 * RelayFrame.TryDecode and calls Receive only when no complete frame is there, appending to a
 * single buffer that grows as needed. A returned frame is given by Type, Offset and Count into
 * Bytes, so it is valid only until the next Read, which may shift or replace that buffer.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace MySwarm.Net
{
    //Découpe les octets reçus en trames. Lecture gourmande afin de limiter les appels système
    internal sealed class FrameReader
    {
        //La trame lue est plafonnée par RelayFrame.MaxLength: ce tampon s'étend au besoin
        private byte[] buffer = new byte[1024];
        /// <summary>
        /// start..end is the undecoded window of buffer; appliedTimeout caches the last
        /// ReceiveTimeout so the socket option is set only when the wait changes.
        /// </summary>
        private int start, end, appliedTimeout = -1;

        public FrameType Type;
        public int Offset, Count, Size;
        public byte[] Bytes { get { return buffer; } }

        //Lit la prochaine trame. Prend la main après idleMs (zéro: indéfiniment)
        //ou dès que deadline est atteinte
        public bool Read(Socket socket, int idleMs, long deadline)
        {
            for (;;)
            {
                int need;
                FrameStatus status = RelayFrame.TryDecode(buffer, start, end - start, out Type, out Offset, out Count, out need);
                if (status == FrameStatus.Invalid) throw new InvalidDataException("Trame invalide");
                if (status == FrameStatus.Ok)
                {
                    Size = need;
                    start += need;
                    return true;
                }

                // On Incomplete, need is the full frame size once the two length bytes are in, and
                // zero before; Reserve then compacts and grows the buffer so the frame fits.
                Reserve(need);

                int wait = idleMs;
                if (deadline != long.MaxValue)
                {
                    long remaining = deadline - NetUtil.NowMs;
                    if (remaining <= 0) throw new TimeoutException();
                    // The wait is the shorter of idleMs and the time left: with idleMs 0 and 3000
                    // ms left, wait becomes 3000.
                    if (wait <= 0 || remaining < wait) wait = (int)remaining;
                }
                if (wait != appliedTimeout)
                {
                    socket.ReceiveTimeout = wait;
                    appliedTimeout = wait;
                }

                int got = socket.Receive(buffer, end, buffer.Length - end, SocketFlags.None);
                // Zero bytes means the peer closed the stream.
                if (got <= 0) return false;
                end += got;
            }
        }

        private void Reserve(int frameSize)
        {
            if (start > 0)
            {
                Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }
            if (frameSize <= buffer.Length) return;

            // Growth at least doubles but never passes the largest legal frame: a 3000-byte frame
            // with a 1024-byte buffer gives max(3000, 2048) = 3000, under the 32770 cap.
            byte[] grown = new byte[Math.Min(Math.Max(frameSize, buffer.Length * 2), RelayFrame.MaxLength + RelayFrame.HeaderSize)];
            Buffer.BlockCopy(buffer, 0, grown, 0, end);
            buffer = grown;
        }
    }
}
