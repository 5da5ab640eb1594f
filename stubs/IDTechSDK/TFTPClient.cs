// Stand-in of the outside IDTechSDK's TFTP client (the SDK can't be had): a small client of the
// TFTP protocol (RFC 1350) over UDP that sends a file with a write request, in blocks of the size
// set in Settings (asking for it with the blksize option, RFC 2348, when it isn't 512), resending
// each packet on timeout, and reporting progress. Synchronous; throws when the transfer fails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IDTechSDK
{
    public static class TFTPClient
    {
        public class Settings
        {
            public EventHandler<ProgressEventArgs> OnProgress;
            public TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);
            public int BlockSize = 512;
            public bool DontFragment;
            public TimeSpan ResponseTimeout = TimeSpan.FromSeconds(2);
            public int Retries = 3;
            public short Ttl = 64;
        }

        public class ProgressEventArgs : EventArgs
        {
            public long Transferred;
            public long TransferSize;
        }

        const byte WRQ = 2, DATA = 3, ACK = 4, ERROR = 5, OACK = 6;

        /// <summary>Sends the local file to the server under remoteName (write request only).</summary>
        public static void TransferFile(IPEndPoint server, string remoteName, string localPath, bool isDownload, Settings settings)
        {
            if (isDownload) throw new NotSupportedException("TFTP: only write requests (uploads) are supported");
            settings = settings ?? new Settings();
            byte[] file = File.ReadAllBytes(localPath);
            using (UdpClient udp = new UdpClient(server.AddressFamily))
            {
                udp.Client.ReceiveTimeout = (int)settings.ResponseTimeout.TotalMilliseconds;
                udp.Ttl = settings.Ttl;
                if (server.AddressFamily == AddressFamily.InterNetwork) udp.DontFragment = settings.DontFragment;

                List<byte> wrq = new List<byte> { 0, WRQ };
                wrq.AddRange(Encoding.ASCII.GetBytes(remoteName + "\0octet\0"));
                if (settings.BlockSize != 512) wrq.AddRange(Encoding.ASCII.GetBytes("blksize\0" + settings.BlockSize + "\0"));

                // The server answers from its own port (its transfer ID); the rest goes there.
                IPEndPoint peer = server;
                int blockSize = 512;
                byte[] reply = exchange(udp, wrq.ToArray(), ref peer, settings, 0, true);
                if (opcode(reply) == OACK) blockSize = optionBlockSize(reply) ?? 512;

                long sent = 0;
                DateTime nextProgress = DateTime.Now;
                for (ushort block = 1; ; block++)
                {
                    int n = (int)Math.Min(blockSize, file.Length - sent);
                    byte[] data = new byte[4 + n];
                    data[1] = DATA;
                    data[2] = (byte)(block >> 8);
                    data[3] = (byte)block;
                    Array.Copy(file, sent, data, 4, n);
                    exchange(udp, data, ref peer, settings, block, false);
                    sent += n;
                    bool last = n < blockSize;
                    if (last || DateTime.Now >= nextProgress)
                    {
                        settings.OnProgress?.Invoke(null, new ProgressEventArgs { Transferred = sent, TransferSize = file.Length });
                        nextProgress = DateTime.Now + settings.ProgressInterval;
                    }
                    if (last) return;
                }
            }
        }

        static ushort opcode(byte[] p) => (ushort)((p[0] << 8) | p[1]);

        /// <summary>Sends a packet and waits for its acknowledgement (ACK of the block, or OACK to the request), resending on timeout.</summary>
        static byte[] exchange(UdpClient udp, byte[] packet, ref IPEndPoint peer, Settings settings, ushort block, bool request)
        {
            for (int attempt = 0; attempt <= settings.Retries; attempt++)
            {
                udp.Send(packet, packet.Length, peer);
                DateTime deadline = DateTime.Now + settings.ResponseTimeout;
                while (DateTime.Now < deadline)
                {
                    IPEndPoint from = new IPEndPoint(peer.Address, 0);
                    byte[] p;
                    try { p = udp.Receive(ref from); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock) { break; }
                    if (p.Length < 4 || (!request && !from.Equals(peer))) continue;
                    if (opcode(p) == ERROR)
                        throw new IOException(string.Format("TFTP error {0}: {1}", (p[2] << 8) | p[3], Encoding.ASCII.GetString(p, 4, p.Length - 4).TrimEnd('\0')));
                    if ((opcode(p) == ACK && ((p[2] << 8) | p[3]) == block) || (request && opcode(p) == OACK))
                    {
                        peer = from;
                        return p;
                    }
                }
            }
            throw new TimeoutException(string.Format("TFTP: no answer from {0} for block {1}", peer, block));
        }

        /// <summary>The block size an OACK accepts, or null when it names none.</summary>
        static int? optionBlockSize(byte[] oack)
        {
            string[] f = Encoding.ASCII.GetString(oack, 2, oack.Length - 2).Split('\0');
            for (int i = 0; i + 1 < f.Length; i += 2)
                if (f[i].Equals("blksize", StringComparison.OrdinalIgnoreCase) && int.TryParse(f[i + 1], out int n)) return n;
            return null;
        }
    }
}
