/*
 * Checks the contactless calls of IDTech_ctls by queueing canned replies on StandInDevice, then
 * comparing the returned code and the frame the call sent, read back through StandInDevice.Last or
 * Sent. Reply builds the device's answer around a status, two error bytes and data. Frame builds
 * only the start of the expected outgoing frame, so the assertions use StartsWith. The four record
 * constants feed the retrieve tests, and their DFDF23 values 01 to 04 show which records the AID
 * list keeps.
 */
using IDTechSDK;
using SpectrumPro_ctls;
using Xunit;

namespace Tests
{
    public class CtlsTests : DeviceTest
    {
        // A contactless reply: 21 header bytes, the status at [21], two error bytes, 3 more header
        // bytes, then the data from [27].
        internal static string Reply(string data = "", string status = "00", string error = "0000") =>
            new string('0', 42) + status + error + "000000" + data;

        // The frame that carries a command: 7E, length, command, data, LRC, 7E, zero padding.
        internal static string Frame(string body) => "7E00" + (body.Length / 2).ToString("X2") + body;

        /// <summary>
        /// Each record is a DFEF27 container whose length byte counts the bytes after it: here 13
        /// hex is 19, the 9 bytes of 4F plus 5 of DFEF26 plus 5 of DFDF23.
        /// </summary>
        const string Enabled = "DFEF2713" + "4F07A0000000031010" + "DFEF260100" + "DFDF230101";
        /// <summary>
        /// This is the only record with CA set to 08; 9 + 3 + 5 + 5 bytes give length 16 hex, and
        /// the AID list test expects it to be left out.
        /// </summary>
        const string Disabled = "DFEF2716" + "4F07A0000000041010" + "CA0108" + "DFEF260100" + "DFDF230102";
        /// <summary>
        /// This record has no DFEF26 tag; 9 + 5 + 3 + 5 + 5 bytes give 1B hex.
        /// </summary>
        const string NoStatus = "DFEF271B" + "4F07A0000000651010" + "DFDF230103" + "CA0100" + "9F0602A065" + "5F2A020840";
        const string Bare = "DFEF270E" + "4F07A0000000991010" + "DFDF230104";

        [Fact]
        public void DllVersionNamesTheProductAndVersion()
        {
            // The version must be product text, a colon, two spaces, then v and a dotted number.
            Assert.Matches(@"^.+:  v\d+(\.\d+)+$", IDTech_ctls.DLL_Version());
        }

        [Fact]
        public void SetApplicationDataSendsTheTlv()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_setApplicationData(Common.getByteArray("9F0607A0000000031010")));
            Assert.StartsWith(Frame("D1019F0607A0000000031010"), StandInDevice.Last.Hex);
        }

        [Fact]
        public void RetrieveApplicationDataAsksForTheAidAndReturnsItsRecord()
        {
            StandInDevice.QueueReply(Reply(Enabled + NoStatus));
            byte[] tlv = null;
            // The reply lists Enabled first, so the call has to find the record whose 4F value
            // matches the requested AID.
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_retrieveApplicationData(Common.getByteArray("A0000000651010"), ref tlv));
            Assert.StartsWith(Frame("D102A0000000651010"), StandInDevice.Last.Hex);
            // The returned TLV is that record's body without its DFEF27 header.
            Assert.Equal("4F07A0000000651010DFDF230103CA01009F0602A0655F2A020840", Common.getHexStringFromBytes(tlv));
        }

        [Fact]
        public void RetrieveAidListSkipsDisabledAidsAndKeepsTheAidLength()
        {
            StandInDevice.QueueReply(Reply(Enabled + Disabled + NoStatus + Bare));
            byte[][] list = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_retrieveAIDList(ref list));
            Assert.StartsWith(Frame("D103"), StandInDevice.Last.Hex);
            // Each kept entry is DFEE2C holding the record's one DFDF23 byte, then the 4F AID
            // retagged as 9F06 with its length. For example, Enabled gives DFEE2C01 followed by
            // 9F0607A0000000031010.
            Assert.Equal(new[] { "DFEE2C019F0607A0000000031010", "DFEE2C039F0607A0000000651010", "DFEE2C049F0607A0000000991010" },
                System.Array.ConvertAll(list, Common.getHexStringFromBytes));
        }

        [Fact]
        public void RemoveApplicationDataSendsTheAidAndRefusesNoAid()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_removeApplicationData(Common.getByteArray("A0000000031010")));
            Assert.StartsWith(Frame("D104A0000000031010"), StandInDevice.Last.Hex);

            // A null AID and an empty AID give different codes, and neither sends a frame, so Sent
            // still holds only the first one.
            Assert.Equal(RETURN_CODE.INVALID_DATA_RETURN, IDTech_ctls.ctls_removeApplicationData(null));
            Assert.Equal(RETURN_CODE.INVALID_LENGTH_RETURN, IDTech_ctls.ctls_removeApplicationData(new byte[0]));
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void DeviceErrorsAndSilenceComeBackAsCodes()
        {
            byte[] aid = Common.getByteArray("A0000000031010");
            StandInDevice.QueueReply(Reply(status: "08", error: "0A01"));
            // Status 08 turns the two error bytes 0A 01 into the code from Common.getIDGError.
            Assert.Equal(Common.getIDGError(0x0A, 0x01), IDTech_ctls.ctls_removeApplicationData(aid));

            // The longer form carries 4 more bytes in front: every offset moves by 4.
            StandInDevice.QueueReply("0000FFFF" + Reply(status: "08", error: "0B02"));
            Assert.Equal(Common.getIDGError(0x0B, 0x02), IDTech_ctls.ctls_removeApplicationData(aid));

            StandInDevice.QueueReply("0001");
            // A two-byte reply is too short to reach the status byte.
            Assert.Equal(RETURN_CODE.INVALID_RESPONSE_RETURN, IDTech_ctls.ctls_removeApplicationData(aid));

            byte[][] list = null;
            // No reply is queued, so the call times out and leaves the list null.
            Assert.Equal(RETURN_CODE.RSP_TIMEOUT_RETURN, IDTech_ctls.ctls_retrieveAIDList(ref list));
            Assert.Null(list);
        }
    }
}
