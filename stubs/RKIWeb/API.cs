// Stand-in of the outside RKIWeb library, the client of the key injection registration service (which
// can't be had). It answers from what it is given, as the service would: a certificate that isn't
// DER-encoded gives "Error"; a certificate that doesn't name the device's serial number gives "Abort";
// otherwise the device is registered ("Success"), and the response data names the serial number and
// the certificate's SHA-256.
using System.Security.Cryptography;
using System.Text;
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
            var der = Common.parseTLV(certificate);
            if (der == null || der.Count != 1 || der[0].Tag != "30")
            {
                regType = "Error";
                responseData = "Certificate is not DER encoded";
            }
            else if (string.IsNullOrEmpty(serialNumber) || !Encoding.ASCII.GetString(certificate).Contains(serialNumber))
            {
                regType = "Abort";
                responseData = "Certificate does not belong to device " + serialNumber;
            }
            else
            {
                regType = "Success";
                using (SHA256 sha = SHA256.Create())
                    responseData = "Registered " + serialNumber + ", certificate SHA-256 " + Common.getHexStringFromBytes(sha.ComputeHash(certificate));
            }
        }
    }
}
