/*
 * Checks the EMV configuration calls of IDTech_emv against scripted device replies. Each test
 * queues replies on StandInDevice, makes its calls in order, then compares the outputs and the
 * frames recorded in StandInDevice.Sent. Replies are consumed one per waiting call in the order
 * queued, so reordering calls or replies breaks the assertions. Reply and Idg build the two reply
 * layouts the calls read, and Framed wraps an expected command body the way the library frames it.
 * The last two tests pin that bad input is refused before any send and how device status becomes
 * the return code.
 */
using IDTechSDK;
using SpectrumPro_emv;
using Xunit;

namespace Tests
{
    public class EmvTests : DeviceTest
    {
        /// <summary>
        /// Two seven-byte AIDs; the list test expects each back from emv_retrieveAIDList as its own
        /// array.
        /// </summary>
        const string Aid1 = "A0000000031010", Aid2 = "A0000000041010";
        const RETURN_CODE Success = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        /// <summary>A reply in the form the part reads: status at [4], data length at [5..6] (little-endian), data from [7].</summary>
        internal static string Reply(string data = "", string status = "00") =>
            "7E00017C" + status + (data.Length / 2 & 0xFF).ToString("X2") + (data.Length / 2 >> 8).ToString("X2") + data + "7E";

        /// <summary>An IDG-style reply: 4-byte header, status at [6], second status at [8], error bytes at [9..10], data from [11].</summary>
        static string Idg(string data = "", string status = "00") => "000000000000" + status + "00000000" + data;

        /// <summary>
        /// Wraps a command body with Common.makeCommand and renders it as hex, so an expected frame
        /// need not be written out by hand.
        /// </summary>
        internal static string Framed(string body) => Common.getHexStringFromBytes(Common.makeCommand(Common.getByteArray(body)));

        static string Hex(byte[] b) => Common.getHexStringFromBytes(b);

        /// <summary>
        /// The i-th frame recorded as sent, in hex; the index counts every frame of the test,
        /// including frames the test does not check.
        /// </summary>
        static string Sent(int i) => StandInDevice.Sent[i].Hex;

        [Fact]
        public void DllVersionNamesTheProductAndVersion()
        {
            // Expects a name with no spaces, one space, then a dotted number such as 1.2.3.
            Assert.Matches(@"^\S+ \d+(\.\d+)+$", IDTech_emv.DLL_Version());
        }

        [Fact]
        public void KernelVersionAndCheckValues()
        {
            // Reply("A1B2C3D4") gives 7E00017C, status 00, length 04 00 (four bytes, low byte
            // first), the data and 7E; the version is queued as ASCII hex so the plain string
            // should come back.
            StandInDevice.QueueReply(Reply(Common.stringToHexString("EMV L2 4.3")), Reply("A1B2C3D4"), Reply("0102"));
            string version = "", kernelCheck = "", configCheck = "";
            Assert.Equal(Success, IDTech_emv.emv_getEMVKernelVersion(ref version));
            Assert.Equal(Success, IDTech_emv.emv_getEMVKernelCheckValue(ref kernelCheck));
            Assert.Equal(Success, IDTech_emv.emv_getEMVConfigurationCheckValue(ref configCheck));
            Assert.Equal("EMV L2 4.3", version);
            Assert.Equal("A1B2C3D4", kernelCheck);
            Assert.Equal("0102", configCheck);
            // Only the second frame, for the kernel check value, is pinned byte for byte.
            Assert.Equal("7E000200E1010067217E", Sent(1));
        }

        [Fact]
        public void TerminalIdIsSetAndRead()
        {
            // The set call needs only an empty success reply; the get reply carries the ID as
            // ASCII hex.
            StandInDevice.QueueReply(Reply(), Reply(Common.stringToHexString("TERM0001")));
            string id = "";
            Assert.Equal(Success, IDTech_emv.emv_setTerminalID("TERM0001"));
            Assert.Equal(Success, IDTech_emv.emv_getTerminalID(ref id));
            Assert.Equal("TERM0001", id);
            Assert.Equal(Framed("E306" + Common.stringToHexString("TERM0001")), Sent(0));
            Assert.Equal("7E00017C7E", Sent(1));
        }

        [Fact]
        public void TerminalMajorConfigurationIsSetAndRead()
        {
            StandInDevice.QueueReply(Reply(), Reply("33"));
            int configuration = 0;
            // 5 is expected to go out as 35, its ASCII digit, and the reply byte 33 (ASCII '3') to
            // read back as the number 3.
            Assert.Equal(Success, IDTech_emv.emv_setTerminalMajorConfiguration(5));
            Assert.Equal(Success, IDTech_emv.emv_getTerminalMajorConfiguration(ref configuration));
            Assert.Equal(3, configuration);
            Assert.Equal(Framed("E6010135"), Sent(0));
            Assert.Equal("7E000200E60001618D7E", Sent(1));
        }

        [Fact]
        public void TerminalDataIsSetRetrievedAndRemoved()
        {
            // Two TLVs; retrieve is expected to hand back exactly these bytes from the reply.
            const string tlv = "9F1A0208405F2A020840";
            StandInDevice.QueueReply(Reply(), Reply(tlv), Reply());
            byte[] got = null;
            Assert.Equal(Success, IDTech_emv.emv_setTerminalData(Common.getByteArray(tlv)));
            Assert.Equal(Success, IDTech_emv.emv_retrieveTerminalData(ref got));
            Assert.Equal(Success, IDTech_emv.emv_removeTerminalData());
            Assert.Equal(tlv, Hex(got));
            // The stored TLVs are sent framed after E30A02, while the retrieve command is expected
            // unframed as the two bytes E40E.
            Assert.Equal(Framed("E30A02" + tlv), Sent(0));
            Assert.Equal("E40E", Sent(1));
            Assert.Equal("7E0002E30E000881FE7E", Sent(2));
        }

        [Fact]
        public void AidsAreSetRetrievedListedAndRemoved()
        {
            const string tlv = "9F0607" + Aid1 + "9F09020002";
            // The AID list reply is built by hand: the two bytes after its status read 02 00
            // although 16 data bytes follow, and each AID is preceded by its length 07. The other
            // four replies use Reply.
            StandInDevice.QueueReply(Reply(), Reply(tlv), "7E00017C000200" + "07" + Aid1 + "07" + Aid2 + "7E", Reply(), Reply());
            byte[] got = null;
            byte[][] aids = null;
            Assert.Equal(Success, IDTech_emv.emv_setApplicationData(Common.getByteArray("41505031"), Common.getByteArray(tlv)));
            Assert.Equal(Success, IDTech_emv.emv_retrieveApplicationData(Common.getByteArray(Aid1), ref got));
            Assert.Equal(Success, IDTech_emv.emv_retrieveAIDList(ref aids));
            Assert.Equal(Success, IDTech_emv.emv_removeApplicationData(Common.getByteArray(Aid1)));
            Assert.Equal(Success, IDTech_emv.emv_removeAllApplicationData());
            Assert.Equal(tlv, Hex(got));
            Assert.Equal(new[] { Aid1, Aid2 }, System.Array.ConvertAll(aids, Hex));
            // The 4-byte name goes out after 0004 and before 02 and the TLVs. The retrieve command
            // is unframed and ends with 07 and the AID. The list command at Sent(2) is not
            // checked.
            Assert.Equal(Framed("E30300000441505031" + "02" + tlv), Sent(0));
            Assert.Equal("E4040907" + Aid1, Sent(1));
            Assert.Equal(Framed("E30507" + Aid1), Sent(3));
        }

        [Fact]
        public void CaKeysAreSetRetrievedListedAndRemoved()
        {
            const string key = "A00000000399" + "0101" + "B0C1D2E3F4", list = "A00000000399A00000000492";
            // Only removeCAPKIDG is answered in the IDG layout; every other call gets the Reply
            // layout.
            StandInDevice.QueueReply(Reply(), Reply(key), Reply(list), Reply(), Idg(), Reply());
            byte[] got = null, keys = null;
            Assert.Equal(Success, IDTech_emv.emv_setCAPK(Common.getByteArray(key)));
            // Retrieve takes the two-byte 0399 here; the six-byte form is refused without sending
            // in BadInputIsRefusedBeforeAnythingIsSent.
            Assert.Equal(Success, IDTech_emv.emv_retrieveCAPK(Common.getByteArray("0399"), ref got));
            Assert.Equal(Success, IDTech_emv.emv_retrieveCAPKList(ref keys));
            Assert.Equal(Success, IDTech_emv.emv_removeCAPK(Common.getByteArray("A00000000399")));
            Assert.Equal(Success, IDTech_emv.emv_removeCAPKIDG(Common.getByteArray("A00000000399")));
            Assert.Equal(Success, IDTech_emv.emv_removeAllCAPK());
            Assert.Equal(key, Hex(got));
            Assert.Equal(list, Hex(keys));
            // ConvertAll over all of Sent pins both the count and the order of the six frames;
            // removeAllCAPK is expected as an exact unframed frame.
            Assert.Equal(new[] { Framed("E342" + key), Framed("E4400399"), Framed("E441"), Framed("E341A00000000399"), Framed("E343A00000000399"), "7E0002E34000C2607E" },
                StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void CrlsAreSetListedRemovedAndTheirStatusRead()
        {
            const string crl = "A00000000399123456";
            // Only getCRLStatus is answered in the IDG layout, and its data 0105 is expected back
            // unchanged.
            StandInDevice.QueueReply(Reply(), Reply(crl), Reply(), Reply(), Idg("0105"));
            byte[] list = null, status = null;
            Assert.Equal(Success, IDTech_emv.emv_setCRL(Common.getByteArray(crl)));
            Assert.Equal(Success, IDTech_emv.emv_retrieveCRLList(ref list));
            Assert.Equal(Success, IDTech_emv.emv_removeCRL(Common.getByteArray(crl)));
            Assert.Equal(Success, IDTech_emv.emv_removeAllCRL());
            Assert.Equal(Success, IDTech_emv.emv_getCRLStatus(ref status));
            Assert.Equal(crl, Hex(list));
            Assert.Equal("0105", Hex(status));
            // setCRL puts 0900 before the entry and removeCRL puts 09 before it.
            Assert.Equal(new[] { Framed("E3090900" + crl), Framed("E307"), Framed("E30209" + crl), "7E0002E30800061C7E", Framed("E30B") },
                StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void ExceptionsAreSetListedAndRemoved()
        {
            const string entry = "00112233445566778899AABBCCDDEEFF";
            // Every exception call is answered in the IDG layout. The 16-byte entry is accepted,
            // while a 15-byte one is refused in the bad-input test.
            StandInDevice.QueueReply(Idg(), Idg(entry), Idg(), Idg());
            byte[] list = null;
            Assert.Equal(Success, IDTech_emv.emv_setException(Common.getByteArray(entry)));
            Assert.Equal(Success, IDTech_emv.emv_retrieveExceptionList(ref list));
            Assert.Equal(Success, IDTech_emv.emv_removeException(Common.getByteArray(entry)));
            Assert.Equal(Success, IDTech_emv.emv_removeAllExceptions());
            Assert.Equal(entry, Hex(list));
            Assert.Equal(new[] { Framed("E350" + entry), Framed("E353"), Framed("E351" + entry), Framed("E352") },
                StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void LogsAreReadClearedAndRemoved()
        {
            // The record's leading bytes 05 00 00 00 are expected to give remaining 5, while the
            // record keeps the whole data including those bytes. Only clearTransactionLog is
            // answered in the Reply layout.
            StandInDevice.QueueReply(Idg("050000009F02060000000012349A03240101"), Idg("0A00"), Idg("01"), Reply(), Idg());
            byte[] record = null, logStatus = null, exemptionStatus = null;
            int remaining = -1;
            Assert.Equal(Success, IDTech_emv.emv_getTransactionLogRecord(ref record, ref remaining));
            Assert.Equal(Success, IDTech_emv.emv_getTransactionLogStatus(ref logStatus));
            Assert.Equal(Success, IDTech_emv.emv_getExemptionLogStatus(ref exemptionStatus));
            Assert.Equal(Success, IDTech_emv.emv_clearTransactionLog());
            Assert.Equal(Success, IDTech_emv.emv_removeTransactionAmountLog());
            Assert.Equal(5, remaining);
            Assert.Equal("050000009F02060000000012349A03240101", Hex(record));
            Assert.Equal("0A00", Hex(logStatus));
            Assert.Equal("01", Hex(exemptionStatus));
            // removeTransactionAmountLog is expected to add 0000 after its command; the clear call
            // goes out as an exact unframed frame.
            Assert.Equal(new[] { Framed("1112"), Framed("1113"), Framed("1114"), "7E00021111000274EB7E", Framed("11150000") },
                StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void BadInputIsRefusedBeforeAnythingIsSent()
        {
            // Each refused call must return before writing a frame, which the empty Sent at the
            // end checks.
            byte[] key = null;
            // A four-character ID is refused, while the eight-character one in
            // TerminalIdIsSetAndRead is accepted; null gets a separate code.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT, IDTech_emv.emv_setTerminalID("1234"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_NG_EMPTY, IDTech_emv.emv_setTerminalID(null));
            // 10 is refused where 5 was accepted.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT, IDTech_emv.emv_setTerminalMajorConfiguration(10));
            // The TLV claims a 05-byte value for tag 9F1A, but no value bytes follow.
            Assert.Equal(RETURN_CODE.RETURN_CODE_INCORRECT_TLV, IDTech_emv.emv_setTerminalData(Common.getByteArray("9F1A05")));
            Assert.Equal(RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT, IDTech_emv.emv_setApplicationData(new byte[0], Common.getByteArray("9C0100")));
            // The six-byte index is refused here, as are a five-byte RID for removal, a 15-byte
            // exception and an empty CRL, each with RETURN_CODE_DO.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO, IDTech_emv.emv_retrieveCAPK(Common.getByteArray("A00000000399"), ref key));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO, IDTech_emv.emv_removeCAPKIDG(Common.getByteArray("A000000003")));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO, IDTech_emv.emv_setException(new byte[15]));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO, IDTech_emv.emv_removeCRL(new byte[0]));
            Assert.Empty(StandInDevice.Sent);
        }

        [Fact]
        public void DeviceErrorsReachTheCaller()
        {
            // A 1034-byte reply whose bytes [3] and [4] are 01 and 23; the expected code 0x0123 is
            // those two bytes read high byte first.
            byte[] longReply = new byte[1034];
            longReply[2] = 0xFF; longReply[3] = 0x01; longReply[4] = 0x23;
            // Replies are consumed in this order: status 0A for getTerminalID, the long reply for
            // removeAllCAPK, then the two IDG replies. Nothing is left for the fifth call.
            StandInDevice.QueueReply(Reply("", "0A"));
            StandInDevice.QueueReply(longReply);
            // The first IDG reply has 08 at [6] and 31 at [9]; the second has 0A at [8] with 31
            // and 32 at [9..10]. Each is expected to map to getIDGError with the bytes shown
            // below.
            StandInDevice.QueueReply("0000000000000800003100", "00000000000000000A3132");
            string id = "";
            byte[] list = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_NOT_READY, IDTech_emv.emv_getTerminalID(ref id));
            Assert.Equal((RETURN_CODE)0x0123, IDTech_emv.emv_removeAllCAPK());
            Assert.Equal(Common.getIDGError(0x00, 0x31), IDTech_emv.emv_removeAllExceptions());
            Assert.Equal(Common.getIDGError(0x31, 0x32), IDTech_emv.emv_retrieveExceptionList(ref list));
            // No reply remains, so the call is expected to time out and leave list null, as the
            // failed exception-list call also did.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_TIMEOUT, IDTech_emv.emv_retrieveCRLList(ref list));
            Assert.Null(list);
        }
    }
}
