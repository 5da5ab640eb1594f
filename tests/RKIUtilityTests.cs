using RKIUtility;
using Xunit;

namespace Tests
{
    // Packets worked out by hand from CommandHelper's rules. Framed form: 05, outer length low/high,
    // then PCB, 76, function, data length low/high, data, then LRC (XOR) and CS (sum mod 256) of those
    // inner items, then 76. Each data field carries its own length in front, high byte first.
    public class RKIUtilityTests
    {
        readonly CommandHelper helper = new CommandHelper();
        string packet = "";

        [Fact]
        public void R1_RequestPackets()
        {
            // Nonce 01 02: field 00 02 01 02; inner 21 76 27 04 00 00 02 01 02 (9); LRC 75, CS C7.
            Assert.True(helper.getCMDGetNonce("0102", ref packet));
            Assert.Equal("05090021762704000002010275C776", packet);
            // No data: header with zero length.
            Assert.True(helper.cmdGetCertificates(ref packet));
            Assert.Equal("2176320000" + "65C9", packet);
            Assert.True(helper.getCMDGetKeyVerificationWithFunctionID("0102", "0x22", ref packet));
            Assert.Equal("227644040000020102", packet);
            Assert.True(helper.getCMD_UMFG_FWVersion1(ref packet));
            Assert.Equal("7f,21,02,10,51", packet);
        }

        [Fact]
        public void R2_KeyLoadingPacket()
        {
            // Segments: keys remaining 000101, success code 00029000, default SKT 000100, ASN 00010A,
            // RD 00010C, signature 00025152 (20 items); LRC E1, CS 33.
            Assert.True(helper.getCMDSetKeys("01", "", "0A", "5152", "0C", "9000", ref packet));
            Assert.Equal("0519002176361400" + "000101" + "00029000" + "000100" + "00010A" + "00010C" + "00025152" + "E13376", packet);
            Assert.False(helper.getCMDSetKeys("01", "", "0A", "5152", "", "9000", ref packet));
            // Caller's PCB, no outer frame or checksums.
            Assert.True(helper.getCMDSetKeysWithFunctionID("0x22", "01", "", "0A", "5152", "0C", "9000", ref packet));
            Assert.Equal("2276361400" + "000101" + "00029000" + "000100" + "00010A" + "00010C" + "00025152", packet);
        }

        [Fact]
        public void R3_CertificatesPacket()
        {
            // Signing cert first, then encryption cert; inner 21 76 2F 07 00 00020A0B 00010C; LRC 71, CS F1.
            Assert.True(helper.getCMDSendCertificates("0A0B", "0C", ref packet));
            Assert.Equal("050C0021762F070000020A0B00010C71F176", packet);
            Assert.False(helper.getCMDSendCertificates("0A0B", "", ref packet));
        }

        [Fact]
        public void R4_CommandStringsByFunctionID()
        {
            // UID: inner 21 76 21 01 00 21; LRC 56, CS DA.
            Assert.True(helper.getCMDString(ref packet, "0x21"));
            Assert.Equal("05060021762101002156DA76", packet);
            // Key request: data 34 (GET_KEYREQUEST) as field 00 01 34; LRC 54, CS 04.
            Assert.True(helper.getCMDString(ref packet, "0x35"));
            Assert.Equal("0508002176350300000134540476", packet);
            Assert.False(helper.getCMDString(ref packet, "0x99"));
        }

        [Fact]
        public void CreateCmdStringTaskForms()
        {
            string[] one = { "0102" };
            Assert.True(helper.createCMDString_2017_12_22(one, "0x21", "0x35", ref packet));
            Assert.Equal("21763500020102" + "63D1", packet);
            Assert.True(helper.createCMDString_2017_12_22(new[] { "01", "0203" }, "0x21", "0x27", ref packet));
            Assert.Equal("050C00217627070000010100020203" + "74CE76", packet);
            Assert.False(helper.createCMDString_2017_12_22(new string[0], "0x21", "0x32", ref packet));
            Assert.Equal("2176320000" + "65C9", packet);
            // Signing forms: length is the item count plus 3, then AD; with a signature, framed.
            Assert.True(helper.createCMDStringForSigning_2017_12_22(one, "0x21", "0x35", ref packet));
            Assert.Equal("217635070000020102AD", packet);
            Assert.False(helper.createCMDStringForSigning_2017_12_22(null, "0x21", "0x35", ref packet));
            Assert.Equal("217635AD", packet);
            Assert.True(helper.createCMDStringWithSignData_2017_12_22(one, "0x21", "0x35", ref packet, "5152"));
            Assert.Equal("050C00" + "217635070000020102AD5152" + "CA2876", packet);
            Assert.False(helper.createCMDStringWithSignData_2017_12_22(null, "0x21", "0x35", ref packet, "5152"));
            Assert.Equal("050600" + "217635AD5152" + "CC1C76", packet);
        }

        [Fact]
        public void LegacyAndDataForms()
        {
            Assert.True(helper.createLegacyCommand("0x02,0x10,0x51", ref packet));
            Assert.Equal("0300021051" + "4066", packet);
            Assert.True(helper.createLegacyCommand("021051", ref packet));
            Assert.Equal("0300021051" + "4066", packet);
            Assert.False(helper.createLegacyCommand("", ref packet));
            string[] items = null;
            Assert.True(helper.getDataCommand(new[] { "0x01", "0x02" }, ref items));
            Assert.Equal(new[] { "0x00", "0x02", "0x01", "0x02" }, items);
        }

        [Fact]
        public void IdgForms()
        {
            string log = "";
            Assert.True(helper.create_IDGCommandString(new[] { "0102", "03" }, ref packet, ref log));
            Assert.Equal("00020102000103", packet);
            Assert.True(helper.getCMDSetKeysIDG("01", "", "0A", "5152", "0C", "9000", ref packet, ref log));
            Assert.Equal("000101" + "00029000" + "000100" + "00010A" + "00010C" + "00025152", packet);
            Assert.True(helper.getCMDGetKeyVerificationIDG("0102", ref packet, ref log));
            Assert.Equal("00020102", packet);
            Assert.Equal("", log);
        }
    }
}
