// Stand-in for Mirror's kcp2k transport: plain TCP on this machine's loopback, frames of int32 length + payload.
// Reader threads queue what arrives; the main thread handles it in the frame loop. Sends are buffered and
// written once per frame.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace kcp2k
{
    public class KcpTransport : MonoBehaviour
    {
        public ushort Port = 7777;
    }
}

namespace Mirror
{
    internal enum NetEvent { Connected, Data, Disconnected }

    internal sealed class Link
    {
        readonly TcpClient client;
        readonly ConcurrentQueue<(Link, NetEvent, byte[])> queue;
        readonly MemoryStream outgoing = new MemoryStream();
        NetworkStream stream;
        volatile bool closed;
        int ended;
        public NetworkConnectionToClient Connection; // server side
        public string Error;

        Link(TcpClient client, ConcurrentQueue<(Link, NetEvent, byte[])> queue) { this.client = client; this.queue = queue; }

        // Accepted on the server, or connected by a client: announce it, then read frames until it ends.
        void Begin()
        {
            client.NoDelay = true;
            stream = client.GetStream();
            queue.Enqueue((this, NetEvent.Connected, null));
            new Thread(ReadLoop) { IsBackground = true, Name = "network read" }.Start();
        }

        void ReadLoop()
        {
            try
            {
                var header = new byte[4];
                while (!closed && ReadExactly(header))
                {
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 0 || length > (64 << 20)) { Error = "bad frame"; break; }
                    var data = new byte[length];
                    if (!ReadExactly(data)) break;
                    queue.Enqueue((this, NetEvent.Data, data));
                }
            }
            catch (Exception e) { if (!closed) Error = e.Message; }
            End();
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        void End()
        {
            if (Interlocked.Exchange(ref ended, 1) == 0) queue.Enqueue((this, NetEvent.Disconnected, null));
        }

        public void Send(byte[] payload)
        {
            if (closed) return;
            outgoing.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            outgoing.Write(payload, 0, payload.Length);
        }

        public void Flush()
        {
            if (closed || stream == null || outgoing.Length == 0) return;
            try { stream.Write(outgoing.GetBuffer(), 0, (int)outgoing.Length); }
            catch (Exception e) { Error = e.Message; Close(); }
            outgoing.SetLength(0);
        }

        public void Close()
        {
            if (closed) return;
            Flush();
            closed = true;
            try { client.Close(); } catch { }
            End();
        }

        // Client: resolve and connect in the background; only addresses of this machine are accepted.
        public static Link Connect(string address, int port, ConcurrentQueue<(Link, NetEvent, byte[])> queue)
        {
            var link = new Link(new TcpClient(AddressFamily.InterNetwork), queue);
            Task.Run(async () =>
            {
                try
                {
                    var addresses = await Dns.GetHostAddressesAsync(address);
                    if (!addresses.Any(IPAddress.IsLoopback))
                        throw new InvalidOperationException($"{address} is not an address of this machine");
                    await link.client.ConnectAsync(IPAddress.Loopback, port);
                    if (link.closed) { link.client.Close(); return; }
                    link.Begin();
                }
                catch (Exception e) { link.Error = e.Message; link.End(); }
            });
            return link;
        }

        public sealed class Listener
        {
            readonly TcpListener listener;

            public Listener(int port, ConcurrentQueue<(Link, NetEvent, byte[])> queue)
            {
                // The listener binds the loopback address alone, while kcp2k's server listens on
                // every interface, so no other machine can reach this one.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var client = listener.AcceptTcpClient();
                            try { new Link(client, queue).Begin(); } catch { client.Close(); }
                        }
                    }
                    catch { } // stopped
                }) { IsBackground = true, Name = "network accept" }.Start();
            }

            public void Stop() => listener.Stop();
        }
    }
}
