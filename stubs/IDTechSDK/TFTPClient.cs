// Stand-in of the outside IDTechSDK's TFTP client (the SDK can't be had).
using System;
using System.Net;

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

        public static void TransferFile(IPEndPoint server, string remoteName, string localPath, bool isDownload, Settings settings)
        {
            throw new NotSupportedException("TFTP client: not written yet");
        }
    }
}
