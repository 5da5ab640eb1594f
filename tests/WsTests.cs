using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using IDTechSDK;
using IDTechSDK.PKIService;
using SpectrumPro_ws;
using Xunit;

namespace Tests
{
    public class WsTests : DeviceTest
    {
        /// <summary>
        /// Plain success reply queued for commands whose reply data isn't read.
        /// </summary>
        const string OK = "0000000000000000";

        static string Sent(int i) => StandInDevice.Sent[i].Hex;
        /// <summary>
        /// Hex to bytes, through makeCommand, and back to hex, to match a whole sent frame.
        /// </summary>
        static string Framed(string hex) => Common.getHexStringFromBytes(Common.makeCommand(Common.getByteArray(hex)));

        [Fact]
        public void DllVersionNamesTheProductAndVersion()
        {
            Assert.Matches(@"^SpectrumProws v\d+(\.\d+)+$", IDTech_ws.DLL_Version());
        }

        [Fact]
        public void InitializeAndValidateSendTheDateAndTime()
        {
            // Only the date is fixed; the patterns accept any six time digits and any final byte.
            string today = DateTime.Now.ToString("yyyyMMdd");
            StandInDevice.QueueReply(OK, OK);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_initializeDevice());
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_ValidateCertificateTree());
            Assert.Matches(@"^7E0006128031\d{6}[0-9A-F]{2}7E0*$", Sent(0));
            Assert.Matches("^0380008B8400" + today + @"\d{6}[0-9A-F]{2}$", Sent(1));
        }

        [Fact]
        public void DeviceErrorStatusAndShortRepliesAreReadInsideTheReply()
        {
            // Consumed in order by the three calls: the first reply ends in 0123, which comes back
            // as the return code; the second gives RESP_BAD.
            StandInDevice.QueueReply("00000010010123", "000000100101", "00000010");
            Assert.Equal((RETURN_CODE)0x0123, IDTech_ws.ws_initializeDevice());
            Assert.Equal(RETURN_CODE.RETURN_CODE_RESP_BAD, IDTech_ws.ws_initializeDevice());
            // Too short to hold the status byte.
            Assert.Equal(RETURN_CODE.RETURN_CODE_RESP_BAD, IDTech_ws.ws_initializeDevice());
        }

        [Fact]
        public void SetSerialNumberSendsSixteenCharacters()
        {
            StandInDevice.QueueReply(OK);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_setSerialNumber("ABCDEFGH12345678"));
            // The serial number follows the command bytes as its ASCII hex.
            Assert.StartsWith("068341424344454647483132333435363738", Sent(0));
            // A short serial number is refused before sending, so Sent still holds one frame.
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_setSerialNumber("SHORT"));
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void SslCertificatesCarryNameAndCertificate()
        {
            // One reply for each of the three calls; each sent frame carries the name tls as
            // 746C73.
            StandInDevice.QueueReply(OK, OK, OK);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_loadSSLCert("tls", "3082"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_deleteSSLCert("tls"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_revokeSSLCert("tls"));
            Assert.StartsWith("7B8A820A000300746C7302003082", Sent(0));
            Assert.StartsWith("7D8A8206000300746C73", Sent(1));
            Assert.StartsWith("7F8A8206000300746C73", Sent(2));
        }

        [Fact]
        public void EmptyNamesAndCertificatesAreRefusedUnsent()
        {
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_loadSSLCert("", "3082"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_deleteSSLCert(""));
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_updateRootCertificate("root", "", "AB"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_sendCertificate(new byte[0]));
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_sendCertificates(new byte[] { 1 }, new byte[0]));
            // Each call above returns BADPARAM and none reaches the device.
            Assert.Empty(StandInDevice.Sent);
        }

        [Fact]
        public void CertChainTypeComesFromTheReplyAndRootCertificateIsSent()
        {
            // The chain type, 2, is read from this reply.
            StandInDevice.QueueReply("5D8A820000020000", OK);
            int type = -1;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_getCertChainType(ref type));
            Assert.Equal(2, type);
            Assert.Equal(Framed("5D8A82"), Sent(0));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_updateRootCertificate("root", "3082", "AB"));
            // The frame carries the name root, then the certificate 3082, then AB.
            Assert.StartsWith("798A820E000400726F6F74020030820100AB", Sent(1));
        }

        [Fact]
        public void CsrIsRequestedAndReadFromWhereItsDataStarts()
        {
            // The first reply answers ws_requestCSR; the second is read by ws_getCSR, giving AABB
            // and CC.
            StandInDevice.QueueReply(OK, "06810000000200AABB0100CC");
            RequestCSR csr = new RequestCSR();
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_requestCSR(ref csr));
            byte[] enc = null, sign = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_getCSR(ref enc, ref sign));
            Assert.Equal("AABB", Common.getHexStringFromBytes(enc));
            Assert.Equal("CC", Common.getHexStringFromBytes(sign));
            Assert.Equal(Framed("5B8A82"), Sent(0));
            Assert.Equal(Framed("0681"), Sent(1));
        }

        [Fact]
        public void CertificatesAreFetchedAndSentWithTheirLengths()
        {
            // The certificate 112233 is read from this reply.
            StandInDevice.QueueReply("1A86000100030011223300", OK, OK);
            byte[] cert = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_getCertificate(ref cert));
            Assert.Equal("112233", Common.getHexStringFromBytes(cert));
            Assert.Equal(Framed("1A86000102"), Sent(0));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_sendCertificate(new byte[] { 0xAA, 0xBB }));
            Assert.StartsWith("7A8A8206000200AABB00", Sent(1));
            // 9 + 250 + 1 = 260 bytes: the length 256 needs its high byte.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_sendCertificates(new byte[250], new byte[] { 0xCC }));
            // Lengths go low byte first here: 0001 is 256 and FA00 is the first certificate's 250.
            Assert.StartsWith("7A8A820001FA00", Sent(2));
            // Each byte is two hex characters; byte 257 = 3 command bytes + 2 length bytes + 2
            // first-length bytes + 250 certificate bytes, where 01 00 then CC follows.
            Assert.Equal("0100CC", Sent(2).Substring(2 * 257, 6));
        }

        [Fact]
        public void SignCsrSignsForTheAcceptedUserAndRefusesOthers()
        {
            CertService.AcceptedUser = "kiosk";
            CertService.AcceptedPassword = "pw";
            SigningRequest sign = new SigningRequest { CSR = new byte[] { 1, 2, 3 }, userName = "kiosk", userPassword = "pw", deviceSN = "SN1", certSN = "C1", productName = "P" };
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_signCSR(ref sign));
            Assert.Contains("<CSR>010203</CSR>", sign.responseXML);
            Assert.NotEqual("pw", sign.userPassword);

            // A wrong password fails with an error message and no response XML.
            sign = new SigningRequest { CSR = new byte[] { 1 }, userName = "kiosk", userPassword = "wrong" };
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILURE, IDTech_ws.ws_signCSR(ref sign));
            Assert.Contains("Authentication failed", sign.errorMessage);
            Assert.Null(sign.responseXML);

            // An empty CSR is refused as a bad parameter.
            sign = new SigningRequest { CSR = new byte[0] };
            Assert.Equal(RETURN_CODE.RETURN_CODE_BADPARAM_ERR, IDTech_ws.ws_signCSR(ref sign));
        }

        [Fact]
        public void KeyRequestReadsKeysNonceAndSignature()
        {
            // From this reply the call reads 3 keys, nonce AABBCCDD and signature 1122.
            StandInDevice.QueueReply("7C8E820000030400AABBCCDD0002001122");
            int keys = 0;
            byte[] sign1 = null, nonceD = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_keyRequest(new byte[] { 1, 2, 3, 4 }, ref keys, ref sign1, ref nonceD));
            Assert.Equal(3, keys);
            Assert.Equal("AABBCCDD", Common.getHexStringFromBytes(nonceD));
            Assert.Equal("1122", Common.getHexStringFromBytes(sign1));
            Assert.StartsWith("7C8E8204000102030400", Sent(0));
        }

        [Fact]
        public void KeyLoadingSendsItsFieldsWithALongLength()
        {
            StandInDevice.QueueReply(OK);
            // 20 + 237 + 1 + 1 + 1 = 260 bytes: the length 256 needs its high byte.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_keyLoading(2, true, new byte[237], new byte[] { 0x61 }, new byte[] { 0x71 }, new byte[] { 0x81 }));
            Assert.StartsWith("7E8E82000100000200000001ED00", Sent(0));
            // From byte 251 the three one-byte fields follow, each as 01 00 and then its byte.
            Assert.Equal("010061010071010081", Sent(0).Substring(2 * 251, 18));
        }

        [Fact]
        public void VerifyKeysReadsKvsSignatureAndNonce()
        {
            // kvs, SIGN3 and nonce are read in that order, each after its two length bytes.
            StandInDevice.QueueReply("788E8200" + "00000000000000000000" + "0200C1C2000200D1D2000200E1E2");
            byte[] kvs = null, nonceD = null, sign3 = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_verifyKeys(new byte[] { 1 }, ref kvs, ref nonceD, ref sign3));
            Assert.Equal("C1C2", Common.getHexStringFromBytes(kvs));
            Assert.Equal("D1D2", Common.getHexStringFromBytes(sign3));
            Assert.Equal("E1E2", Common.getHexStringFromBytes(nonceD));
            Assert.StartsWith("788E82010001", Sent(0));
        }

        [Fact]
        public void InitiateKeyLoadingPicksTheCommandByKind()
        {
            StandInDevice.QueueReply(OK, OK);
            // false sends 0682 and true sends 5A8E8200, both framed.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_initiateKeyLoading(false));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_ws.ws_initiateKeyLoading(true));
            Assert.Equal(Framed("0682"), Sent(0));
            Assert.Equal(Framed("5A8E8200"), Sent(1));
        }

        [Fact]
        public void LocalIPv4IsTheEthernetAddressFirst()
        {
            string ip = IDTech_ws.myIP(), ethernet = IDTech_ws.GetLocalIPv4(NetworkInterfaceType.Ethernet);
            // myIP gives an empty string or an IPv4 address, and the Ethernet address when there
            // is one.
            Assert.True(ip == "" || IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetwork, ip);
            if (ethernet != "") Assert.Equal(ethernet, ip);
        }
    }
}
