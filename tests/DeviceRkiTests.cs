/*
 * Runs the remote key injection task against queued replies and compares the callbacks it raises,
 * with their data decoded as ASCII, to an expected list. The constructor registers the RKI
 * callback for each test instance. Run expects the list to start with NOT_READY and empty text,
 * followed by the results given. Certificate and Der build the reply and a small certificate whose
 * only content is a subject string, so that serial mismatches and non-DER data can be tested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IDTechSDK;
using SpectrumPro_device;
using Xunit;

namespace Tests
{
    public class DeviceRkiTests : DeviceTest
    {
        readonly List<(RETURN_CODE rc, string data)> calls = new List<(RETURN_CODE, string)>();

        public DeviceRkiTests()
        {
            IDT_Device.setRKICallback((type, data, rc, ip) => calls.Add((rc, data == null ? null : Encoding.ASCII.GetString(data))));
        }

        static string Serial(string sn) => Common.stringToHexString(sn);

        /// <summary>The device's certificate reply: status 00, length little-endian, the certificate.</summary>
        static string Certificate(byte[] cert) => "0101860000" + (cert.Length & 0xFF).ToString("X2") + (cert.Length >> 8).ToString("X2") + Common.getHexStringFromBytes(cert);

        /// <summary>A small DER certificate whose subject is the serial number.</summary>
        static byte[] Der(string sn) => Common.getByteArray("30" + (sn.Length + 2).ToString("X2") + "13" + sn.Length.ToString("X2") + Common.stringToHexString(sn));

        void Run(params (RETURN_CODE, string)[] expected)
        {
            IDTech_device.device_startRKI_PKI_Task();
            Assert.Equal(new[] { (RETURN_CODE.RETURN_CODE_NOT_READY, "") }.Concat(expected), calls);
        }

        [Fact]
        public void RegistrationDataReachesTheApp()
        {
            byte[] cert = Der("SN0012345");
            StandInDevice.QueueReply(Serial("SN0012345"), Certificate(cert));
            // The success text names the serial and the SHA-256 of the certificate bytes, in hex.
            string sha = Common.getHexStringFromBytes(SHA256.Create().ComputeHash(cert));
            Run((RETURN_CODE.RETURN_CODE_DO_SUCCESS, "Registered SN0012345, certificate SHA-256 " + sha));
            // The serial request goes framed, while the certificate request 1A86000102 goes as
            // plain bytes.
            Assert.Equal(new[] { Common.getHexStringFromBytes(Common.makeCommand(Common.getByteArray("1201"))), "1A86000102" }, StandInDevice.Sent.Select(f => f.Hex));
        }

        [Fact]
        public void MissingSerialAfterTheRetry()
        {
            // Two empty replies, since the serial is asked for a second time before the task gives
            // up.
            StandInDevice.QueueReply("", "");
            Run((RETURN_CODE.RETURN_CODE_ERR_REGISTRATION_MISSING_RESPONSE_DATA, null));
            Assert.Equal(2, StandInDevice.Sent.Count);
        }

        [Fact]
        public void DeviceWithoutCertificate()
        {
            StandInDevice.QueueReply(Serial("SN0012345"), Certificate(new byte[0]));
            Run((RETURN_CODE.RETURN_CODE_ERR_RKI_UNKNOWN, null));
        }

        [Fact]
        public void CertificateOfAnotherDeviceAborts()
        {
            StandInDevice.QueueReply(Serial("SN0012345"), Certificate(Der("SN0099999")));
            Run((RETURN_CODE.RETURN_CODE_ERR_REGISTRATION_GENERAL_FAILURE, "Certificate does not belong to device SN0012345"));
        }

        [Fact]
        public void MalformedCertificateIsAnError()
        {
            // Plain ASCII with no DER header is reported as not DER encoded.
            StandInDevice.QueueReply(Serial("SN0012345"), Certificate(Encoding.ASCII.GetBytes("SN0012345")));
            Run((RETURN_CODE.RETURN_CODE_ERR_RKI_UNKNOWN, "Certificate is not DER encoded"));
        }
    }
}
