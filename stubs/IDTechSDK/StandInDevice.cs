// Stand-in of the card reader itself (the device is not here; it is not rebuilt). Every route the
// parts use to talk to the device ends here. It records each frame it is sent, in order, and answers
// each with the next reply the caller queued (the example or a test plays the device's side); with
// nothing queued it stays silent, as a device that doesn't answer. Frames the device sends unasked
// are queued too and delivered through the connection's listener to the app's callbacks.
using System.Collections.Generic;

namespace IDTechSDK
{
    /// <summary>One frame as it reached the device: its bytes, the connection it went to and the route.</summary>
    public class SentFrame
    {
        public byte[] Data;
        public string Ip;
        public string Route;
        public string Hex => Common.getHexStringFromBytes(Data);
    }

    public static class StandInDevice
    {
        static readonly object sync = new object();
        static readonly List<SentFrame> sent = new List<SentFrame>();
        static readonly Queue<byte[]> replies = new Queue<byte[]>();
        static readonly Queue<byte[]> chunks = new Queue<byte[]>();
        static readonly Queue<byte[]> unasked = new Queue<byte[]>();

        /// <summary>Every frame sent so far, in order.</summary>
        public static List<SentFrame> Sent { get { lock (sync) return new List<SentFrame>(sent); } }

        /// <summary>The last frame sent, or null.</summary>
        public static SentFrame Last { get { lock (sync) return sent.Count == 0 ? null : sent[sent.Count - 1]; } }

        /// <summary>Queues the device's answers, one per frame it will be sent, as hex.</summary>
        public static void QueueReply(params string[] hex) { foreach (string h in hex) QueueReply(Common.getByteArray(h)); }

        public static void QueueReply(byte[] reply) { lock (sync) replies.Enqueue(reply); }

        /// <summary>Queues a follow-up chunk that readAdditionalData hands out.</summary>
        public static void QueueChunk(string hex) { lock (sync) chunks.Enqueue(Common.getByteArray(hex)); }

        /// <summary>
        /// Queues a frame the device sends unasked (transaction data, an event). It is delivered
        /// through the listener of the connection that sends the next command, after that command's reply.
        /// </summary>
        public static void QueueUnasked(string hex) { lock (sync) unasked.Enqueue(Common.getByteArray(hex)); }

        /// <summary>The device sends a frame unasked now, on the selected connection (or the one named).</summary>
        public static void SendUnasked(string hex, string ip = "")
        {
            IDTechComm comm = IDTechComm.currentComm(ip);
            if (comm != null) comm.parseData(Common.getByteArray(hex));
        }

        /// <summary>True when the device answers at this address: the selected device's.</summary>
        public static bool Answers(string ip)
        {
            return (string.IsNullOrEmpty(ip) || ip == IDT_Device._ip) && IDT_Device.getDeviceType() != IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN;
        }

        /// <summary>Forgets every frame, reply, chunk, unasked frame and connection.</summary>
        public static void Reset()
        {
            lock (sync) { sent.Clear(); replies.Clear(); chunks.Clear(); unasked.Clear(); }
            Profile.clear();
        }

        /// <summary>Records a frame that expects no answer.</summary>
        internal static void Record(byte[] frame, string ip, string route)
        {
            lock (sync) sent.Add(new SentFrame { Data = frame == null ? new byte[0] : (byte[])frame.Clone(), Ip = ip ?? "", Route = route });
        }

        /// <summary>
        /// Records a frame and answers it: the reply replaces the caller's buffer with exactly the
        /// queued bytes. With no reply queued the device is silent: an empty reply and the timeout code.
        /// </summary>
        internal static RETURN_CODE Exchange(byte[] frame, ref byte[] reply, IDTechComm comm, string route)
        {
            byte[] answer = null;
            List<byte[]> deliver = new List<byte[]>();
            lock (sync)
            {
                sent.Add(new SentFrame { Data = frame == null ? new byte[0] : (byte[])frame.Clone(), Ip = comm?.IP ?? "", Route = route });
                if (replies.Count > 0)
                {
                    answer = replies.Dequeue();
                    while (unasked.Count > 0) deliver.Add(unasked.Dequeue());
                }
            }
            if (answer == null)
            {
                reply = new byte[0];
                return RETURN_CODE.RETURN_CODE_DO_TIMEOUT;
            }
            reply = (byte[])answer.Clone();
            foreach (byte[] f in deliver) comm?.parseData(f);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>The next follow-up chunk, or an empty array when none is left.</summary>
        internal static byte[] NextChunk()
        {
            lock (sync) return chunks.Count > 0 ? chunks.Dequeue() : new byte[0];
        }
    }
}
