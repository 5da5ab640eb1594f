// Stand-in of the card reader's TFTP side (the device is not here; it is not rebuilt): it takes
// TFTP write requests (RFC 1350, with the blksize option of RFC 2348) on 127.0.0.1 at the port the
// caller picks (0: a free port chosen now), so the device is reached as "127.0.0.1:<port>". It keeps
// each file it receives, by name, for the caller to compare with what was sent. With Refuse set it
// answers write requests with a TFTP error carrying that text, as a device that won't take the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IDTechSDK
{
    public sealed class StandInTftpReceiver : IDisposable
    {
        readonly UdpClient listener;
        readonly Dictionary<string, byte[]> received = new Dictionary<string, byte[]>();

        public int Port { get; }

        /// <summary>The device's address for the TFTP transfer: "127.0.0.1:port".</summary>
        public string Address => "127.0.0.1:" + Port;

        /// <summary>When set, write requests are answered with a TFTP error carrying this text.</summary>
        public volatile string Refuse;

        public StandInTftpReceiver(int port)
        {
            listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            new Thread(run) { IsBackground = true }.Start();
        }

        /// <summary>The file received under this name, or null.</summary>
        public byte[] Received(string name) { lock (received) return received.TryGetValue(name, out byte[] f) ? f : null; }

        public void Dispose() => listener.Close();

        void run()
        {
            try
            {
                while (true)
                {
                    IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    byte[] p = listener.Receive(ref client);
                    if (p.Length > 4 && p[0] == 0 && p[1] == 2) receive(client, Encoding.ASCII.GetString(p, 2, p.Length - 2).Split('\0'));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>One write request: name, mode, then option and value pairs. Answers from a port of its own.</summary>
        void receive(IPEndPoint client, string[] request)
        {
            using (UdpClient transfer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                transfer.Client.ReceiveTimeout = 5000;
                string refuse = Refuse;
                if (refuse != null)
                {
                    send(transfer, client, new byte[] { 0, 5, 0, 2 }, refuse + "\0");
                    return;
                }
                int blockSize = 512;
                string options = "";
                for (int i = 2; i + 1 < request.Length; i += 2)
                    if (request[i].Equals("blksize", StringComparison.OrdinalIgnoreCase) && int.TryParse(request[i + 1], out int size))
                    {
                        blockSize = size;
                        options = "blksize\0" + size + "\0";
                    }
                if (options.Length > 0) send(transfer, client, new byte[] { 0, 6 }, options);
                else send(transfer, client, new byte[] { 0, 4, 0, 0 }, "");

                MemoryStream file = new MemoryStream();
                ushort expected = 1;
                try
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] p = transfer.Receive(ref from);
                        if (!from.Equals(client) || p.Length < 4 || p[1] != 3) continue;
                        ushort block = (ushort)((p[2] << 8) | p[3]);
                        if (block == expected)
                        {
                            file.Write(p, 4, p.Length - 4);
                            expected++;
                            if (p.Length - 4 < blockSize) lock (received) received[request[0]] = file.ToArray();
                        }
                        send(transfer, client, new byte[] { 0, 4, p[2], p[3] }, "");
                        if (block == (ushort)(expected - 1) && p.Length - 4 < blockSize) return;
                    }
                }
                catch (SocketException) { }
            }
        }

        static void send(UdpClient udp, IPEndPoint to, byte[] head, string text)
        {
            byte[] t = Encoding.ASCII.GetBytes(text), p = new byte[head.Length + t.Length];
            head.CopyTo(p, 0);
            t.CopyTo(p, head.Length);
            udp.Send(p, p.Length, to);
        }
    }
}
