// Stand-in of the outside RKIWeb library, the client of the key injection registration service (which can't be had).
using IDTechSDK;

namespace RKIWeb
{
    public class XML
    {
    }

    public static class API
    {
        public static void ProcessRKIPKI(DEVICE_PROTOCOL_Types protocol, string serialNumber, byte[] certificate, ref string regType, ref string responseData)
        {
            throw new System.NotSupportedException("not written yet");
        }
    }
}
