/*
 * Shared helpers for the network threads: a monotonic millisecond clock, thread start, complete
 * sends and quiet socket closing.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace MySwarm.Net
{
    //Les fils du réseau partent en arrière-plan avec une pile réduite
    internal static class NetUtil
    {
        private const int StackBytes = 262144;
        private static readonly Stopwatch Watch = Stopwatch.StartNew();

        /// <summary>
        /// Milliseconds since this type was first used; only differences between readings mean
        /// anything, and they ignore wall-clock changes.
        /// </summary>
        public static long NowMs { get { return Watch.ElapsedMilliseconds; } }

        public static Thread StartThread(string name, ThreadStart body)
        {
            Thread thread = new Thread(body, StackBytes);
            // Background threads do not keep the process alive once the foreground threads end.
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
            return thread;
        }

        public static void SendAll(Socket socket, byte[] data)
        {
            // Send on a stream socket may accept fewer bytes than asked, so it repeats until all
            // are out; errors and send timeouts propagate.
            for (int sent = 0; sent < data.Length; ) sent += socket.Send(data, sent, data.Length - sent, SocketFlags.None);
        }

        //Ferme sans laisser passer d'exception
        public static void Close(Socket socket)
        {
            // Accepts null and an already closed socket, so several close paths can reach the same
            // socket.
            if (socket == null) return;
            try { socket.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            try { socket.Close(); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
