// Stand-in of the outside IDTechSDK's certificate-signing service client (the service can't be had;
// it is not rebuilt). It signs in the user named in the header it is given, against the one user the
// settings accept, and answers a signing request from the CSR it receives: the certificate it returns
// holds the CSR, the header's serial numbers and product, and a SHA-256 signature over them.
using System;
using System.Security.Cryptography;
using System.Text;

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
        /// <summary>The user and password the service accepts (settings; none by default).</summary>
        public static string AcceptedUser;
        public static string AcceptedPassword;

        string session;

        public SecuredWebServiceHeader SecuredWebServiceHeaderValue { get; set; }

        /// <summary>Signs in the header's user; returns the session password. A refused user throws, as the service's fault does.</summary>
        public string AuthenticateUser()
        {
            SecuredWebServiceHeader h = SecuredWebServiceHeaderValue;
            if (h == null || AcceptedUser == null || h.Username != AcceptedUser || h.Password != AcceptedPassword)
                throw new UnauthorizedAccessException("Authentication failed for user '" + h?.Username + "'");
            session = Guid.NewGuid().ToString("N");
            return session;
        }

        /// <summary>Signs the CSR (hex) for the signed-in user; returns the signed certificate as XML.</summary>
        public string Signing(string csrHex)
        {
            SecuredWebServiceHeader h = SecuredWebServiceHeaderValue;
            if (session == null || h == null || h.Username != AcceptedUser)
                throw new UnauthorizedAccessException("Not signed in");
            byte[] csr = Common.getByteArray(csrHex);
            if (csr.Length == 0) throw new ArgumentException("Empty CSR");
            string body = Common.getHexStringFromBytes(csr) + h.DeviceSerialNumber + h.CertSerialNumber + h.ProductName;
            byte[] signature;
            using (SHA256 sha = SHA256.Create()) signature = sha.ComputeHash(Encoding.ASCII.GetBytes(body));
            return "<SigningResponse><DeviceSerialNumber>" + h.DeviceSerialNumber + "</DeviceSerialNumber><CertSerialNumber>" + h.CertSerialNumber +
                "</CertSerialNumber><ProductName>" + h.ProductName + "</ProductName><CSR>" + Common.getHexStringFromBytes(csr) +
                "</CSR><Signature>" + Common.getHexStringFromBytes(signature) + "</Signature></SigningResponse>";
        }
    }
}
