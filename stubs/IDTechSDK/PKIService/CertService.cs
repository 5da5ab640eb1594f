// Stand-in of the outside IDTechSDK's certificate-signing service client (the service can't be had).
namespace IDTechSDK.PKIService
{
    public class SecuredWebServiceHeader
    {
        public string Username;
        public string Password;
        public string DeviceSerialNumber;
        public string CertSerialNumber;
        public string ProductName;
    }

    public class CertService
    {
        public SecuredWebServiceHeader SecuredWebServiceHeaderValue { get; set; }

        public string AuthenticateUser() => throw new System.NotSupportedException("not written yet");

        public string Signing(string csrHex) => throw new System.NotSupportedException("not written yet");
    }
}
