/*
 * Tests of the contactless configuration, key, transaction and card-block commands of IDTech_ctls.
 * Each test queues the replies that StandInDevice will hand back, in order, with QueueReply (or
 * QueueChunk for follow-up chunks). It then calls one command, checks its return code, checks that
 * the frame sent starts with Frame of the command bytes and data, and checks any data handed back.
 * Several tests also pass bad input and use StandInDevice.Sent to show that a refused call sends
 * nothing to the device.
 */
using System.Linq;
using IDTechSDK;
using SpectrumPro_ctls;
using Xunit;
using static Tests.CtlsTests;

namespace Tests
{
    public class CtlsConfigTests : DeviceTest
    {
        // A reply whose header carries the data length: low byte at [24], high byte at [25].
        static string Sized(string data)
        {
            int n = data.Length / 2;
            // 48 hex zeros fill the 24 header bytes before the length, a zero byte follows it, and
            // the data starts at byte 27; for 300 data bytes, n is 0x012C, giving "2C" then "01".
            return new string('0', 48) + (n & 0xFF).ToString("X2") + (n >> 8).ToString("X2") + "00" + data;
        }

        static string Hex(byte[] b) => Common.getHexStringFromBytes(b);
        static byte[] Bytes(string hex) => Common.getByteArray(hex);
        static string Repeat(string hex, int n) => string.Concat(Enumerable.Repeat(hex, n));

        // ---- configuration groups ----

        [Fact]
        public void SetConfigurationGroupSendsTheTlv()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_setConfigurationGroup(Bytes("FFF8020003")));
            Assert.StartsWith(Frame("D201FFF8020003"), StandInDevice.Last.Hex);
        }

        [Fact]
        public void GetConfigurationGroupSendsTheGroupAndReadsATwoByteLength()
        {
            string group = Repeat("AB", 300);
            // 300 bytes is more than one byte can count, so the high length byte matters. The
            // trailing EEEE lies past the stated length, and the check on tlv shows it is left
            // out.
            StandInDevice.QueueReply(Sized(group) + "EEEE");
            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_getConfigurationGroup(3, ref tlv));
            Assert.StartsWith(Frame("D2020003"), StandInDevice.Last.Hex);
            Assert.Equal(group, Hex(tlv));
        }

        [Fact]
        public void GetAllConfigurationGroupsJoinsTheChunksReadAndNoMore()
        {
            // The second group spans the reply and two follow-up chunks, each with its header; a
            // record that is no group ends the last chunk.
            StandInDevice.QueueReply(Reply("DFEF2713DFEE2D0200019C01009F0602A0655F2A020840" + "DFEF2709"));
            StandInDevice.QueueChunk(Reply("DFEE2D020002"));
            StandInDevice.QueueChunk(Reply("9C0120" + "DFEF2800"));
            byte[][] groups = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_getAllConfigurationGroups(ref groups));
            Assert.StartsWith(Frame("D203"), StandInDevice.Last.Hex);
            // The first group's length 0x13 is 19 bytes, all in the first reply. The second
            // group's length 9 is split as 6 bytes in the first chunk and 3 in the second. Only
            // the values after each DFEF27 header are handed back, and the zero-length DFEF28
            // record contributes nothing.
            Assert.Equal(new[] { "DFEE2D0200019C01009F0602A0655F2A020840", "DFEE2D0200029C0120" }, groups.Select(Hex));
        }

        [Fact]
        public void RemoveResetAndDefaultConfigurationSendTheirCommands()
        {
            // The three replies are served in call order, so Sent[0] to Sent[2] match the three
            // commands.
            StandInDevice.QueueReply(Reply(), Reply(), Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_removeConfigurationGroup(0x12));
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_resetConfigurationGroup(0x12));
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_setDefaultConfiguration());
            var sent = StandInDevice.Sent;
            Assert.StartsWith(Frame("D2040012"), sent[0].Hex);
            Assert.StartsWith(Frame("D2050012"), sent[1].Hex);
            Assert.StartsWith(Frame("D206"), sent[2].Hex);
        }

        // ---- terminal data ----

        [Fact]
        public void TerminalDataIsSentAndReadBackWithItsLength()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_setTerminalData(Bytes("9F1A020840")));
            Assert.StartsWith(Frame("D3019F1A020840"), StandInDevice.Last.Hex);

            string data = "9F1A020840" + "5F2A020840" + "9F3501" + Repeat("22", 258);
            // 5 + 5 + 3 + 258 = 271 bytes, or 0x010F, so Sized writes "0F01" and the read must use
            // both length bytes.
            StandInDevice.QueueReply(Sized(data) + "EEEE");
            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
            Assert.StartsWith(Frame("D302"), StandInDevice.Last.Hex);
            Assert.Equal(data, Hex(tlv));

            StandInDevice.QueueReply(Reply(status: "08", error: "0A01"));
            // A reply with status 08 gives the return code Common.getIDGError builds from the two
            // error bytes, not EXEC_SUCCESS.
            Assert.Equal(Common.getIDGError(0x0A, 0x01), IDTech_ctls.ctls_retrieveTerminalData(ref tlv));
        }

        // ---- CA public keys ----

        const string Rid = "A000000003";

        [Fact]
        public void SetCapkSendsTheKeyAndRefusesAShortOne()
        {
            // 5 RID bytes, 1 index byte and 30 key bytes make a 36-byte key that is sent as given
            // after D401.
            string key = Rid + "99" + Repeat("11", 30);
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_setCAPK(Bytes(key)));
            Assert.StartsWith(Frame("D401" + key), StandInDevice.Last.Hex);

            Assert.Equal(RETURN_CODE.INVALID_LENGTH_RETURN, IDTech_ctls.ctls_setCAPK(new byte[20]));
            Assert.Equal(RETURN_CODE.INVALID_DATA_RETURN, IDTech_ctls.ctls_setCAPK(null));
            // The 20-byte and null keys are refused before sending, so only the first call reached
            // the device.
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void RetrieveCapkTakesRidAndIndexAndReturnsTheKeyUnaltered()
        {
            // 38 bytes (RID, index, 26 bytes, then six more) come back byte for byte as the device
            // stored them.
            string stored = Rid + "99" + Repeat("11", 26) + "0102" + "33333333";
            StandInDevice.QueueReply(Reply(stored));
            byte[] key = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_retrieveCAPK(Bytes(Rid + "99"), ref key));
            Assert.StartsWith(Frame("D402" + Rid + "99"), StandInDevice.Last.Hex);
            Assert.Equal(stored, Hex(key));

            // The RID alone, without its index byte, is refused and not sent.
            Assert.Equal(RETURN_CODE.INVALID_LENGTH_RETURN, IDTech_ctls.ctls_retrieveCAPK(Bytes(Rid), ref key));
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void CapkListGivesEachRidWithEachOfItsIndexes()
        {
            StandInDevice.QueueReply(Reply(Rid + "A000000004"), Sized(Rid + "0102"), Sized("A000000004" + "03"));
            byte[] keys = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_retrieveCAPKList(ref keys));
            // The first reply lists the RIDs, then one D404 request per RID lists its indexes. The
            // result is one 6-byte entry per index: RID then index.
            Assert.Equal(Rid + "01" + Rid + "02" + "A000000004" + "03", Hex(keys));
            var sent = StandInDevice.Sent;
            Assert.StartsWith(Frame("D403"), sent[0].Hex);
            Assert.StartsWith(Frame("D404" + Rid), sent[1].Hex);
            Assert.StartsWith(Frame("D404A000000004"), sent[2].Hex);
        }

        [Fact]
        public void RemoveCapkSendsRidAndIndexAndReportsADeviceError()
        {
            StandInDevice.QueueReply(Reply(), Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_removeCAPK(Bytes(Rid + "01")));
            Assert.StartsWith(Frame("D405" + Rid + "01"), StandInDevice.Last.Hex);
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_removeAllCAPK());
            Assert.StartsWith(Frame("D406"), StandInDevice.Last.Hex);

            StandInDevice.QueueReply(Reply(status: "08", error: "0C03"));
            Assert.Equal(Common.getIDGError(0x0C, 0x03), IDTech_ctls.ctls_removeCAPK(Bytes(Rid + "01")));
            Assert.Equal(RETURN_CODE.INVALID_LENGTH_RETURN, IDTech_ctls.ctls_removeCAPK(Bytes(Rid)));
            // The refused 5-byte call is not sent, so only the two successful removals and the one
            // answered with an error count.
            Assert.Equal(3, StandInDevice.Sent.Count);
        }

        // ---- transactions ----

        [Fact]
        public void StartTransactionSendsTimeoutTagsAmountsTypeAndForceOnline()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_startTransaction(12.34, 1.5, 2, 9, 30, Bytes("9F1A020840"), true));
            // The timeout of 30 goes as four bytes little-endian (1E000000). The amounts 12.34 and
            // 1.5 go as six-byte digit strings under DF31 and DF0B, and type 9 goes as 9C0109.
            // With force-online true the frame ends in DF23020000.
            Assert.StartsWith(Frame("D501" + "1E000000" + "9F1A020840" + "DF3106000000001234" + "DF0B06000000000150" + "9C0109" + "DF23020000"), StandInDevice.Last.Hex);
            // The start also marks the current connection as awaiting EMV events.
            Assert.True(IDTechComm.currentComm().emvEvent);
        }

        [Fact]
        public void TransactionsRefuseAmountsAndTimeoutsOutOfRange()
        {
            Assert.Equal(RETURN_CODE.INVALID_PARAM_VALUE_RETURN, IDTech_ctls.ctls_startTransaction(-0.01, 0, 2, 0, 30, null, false));
            Assert.Equal(RETURN_CODE.INVALID_PARAM_VALUE_RETURN, IDTech_ctls.ctls_startTransaction(1, 1000000000, 2, 0, 30, null, false));
            Assert.Equal(RETURN_CODE.INVALID_PARAM_VALUE_RETURN, IDTech_ctls.ctls_startTransaction(1, 0, 2, 0, 1000, null, false));
            Assert.Equal(RETURN_CODE.INVALID_PARAM_VALUE_RETURN, IDTech_ctls.ctls_activateTransaction(0, null, false));
            // Each call has one value out of range: a negative amount, an other amount of
            // 1000000000, a timeout of 1000, or an activate timeout of 0. None of them sends
            // anything.
            Assert.Empty(StandInDevice.Sent);
        }

        [Fact]
        public void ActivateTransactionSendsTimeoutAndTagsAndKeepsTheCallersDf23()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_activateTransaction(999, Bytes("DF230100" + "9F1A020840"), true));
            // 999 goes as E7030000. Because the caller's tags already hold DF23, no DF23020000 is
            // added although force-online is true.
            Assert.StartsWith(Frame("D502" + "E7030000" + "DF230100" + "9F1A020840"), StandInDevice.Last.Hex);
        }

        [Fact]
        public void KiiiFormsSendTimeout999TakeNoAnswerAsSuccessAndReturnAShortError()
        {
            // No reply is queued, yet the call succeeds. The frame carries timeout 999 (E7030000)
            // instead of the 30 passed.
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_startTransactionKIII(1, 0, 2, 0, 30, null, false));
            Assert.Equal("sendCommandKIII", StandInDevice.Last.Route);
            Assert.StartsWith(Frame("D501" + "E7030000" + "DF3106000000000100" + "DF0B06000000000000" + "9C0100" + "DF230100"), StandInDevice.Last.Hex);

            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_activateTransactionKIII(30, null, true));
            Assert.StartsWith(Frame("D502" + "E7030000" + "DF23020000"), StandInDevice.Last.Hex);

            // A short error reply gives the reader's error.
            StandInDevice.QueueReply(new string('0', 42) + "080A01", new string('0', 42) + "080A01");
            Assert.Equal(Common.getIDGError(0x0A, 0x01), IDTech_ctls.ctls_startTransactionKIII(1, 0, 2, 0, 30, null, false));
            Assert.Equal(Common.getIDGError(0x0A, 0x01), IDTech_ctls.ctls_activateTransactionKIII(30, null, false));
        }

        // ---- after online authorisation, L2 application ----

        [Fact]
        public void DisplayOnlineAuthResultSendsTheOutcomeAndTlv()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_displayOnlineAuthResult(true, Bytes("8A023030")));
            Assert.StartsWith(Frame("D503" + "01" + "8A023030"), StandInDevice.Last.Hex);
        }

        [Fact]
        public void UpdateBalanceSendsItsFieldsAndRefusesAWrongLength()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_updateBalance(0x00, Bytes("31323334"), Bytes("323430313031"), null));
            // The first field is preceded by 01 and the second by 02; the null third field adds
            // nothing to the frame.
            Assert.StartsWith(Frame("D504" + "00" + "0131323334" + "02323430313031"), StandInDevice.Last.Hex);

            // A 5-byte third field is refused before sending.
            Assert.Equal(RETURN_CODE.INVALID_LENGTH_RETURN, IDTech_ctls.ctls_updateBalance(0x00, null, null, new byte[5]));
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void EnableL2ApplicationSendsTheSwitch()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.ctls_enableL2Application(true));
            Assert.StartsWith(Frame("D60101"), StandInDevice.Last.Hex);
        }

        // ---- card blocks ----

        [Fact]
        public void FlsAuthenticationSendsASixByteKeyOnly()
        {
            StandInDevice.QueueReply(Reply());
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.fls_authentication(Bytes("FFFFFFFFFFFF")));
            Assert.StartsWith(Frame("D701FFFFFFFFFFFF"), StandInDevice.Last.Hex);

            Assert.Equal(RETURN_CODE.INVALID_DATA_RETURN, IDTech_ctls.fls_authentication(new byte[5]));
            Assert.Equal(RETURN_CODE.INVALID_DATA_RETURN, IDTech_ctls.fls_authentication(null));
            // Only six bytes make a key; 5 bytes and null both give INVALID_DATA_RETURN and send
            // nothing.
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void FlsReadsHandBackTheBlocks()
        {
            string blocks = Repeat("5A", 16) + Repeat("A5", 16);
            // The second reply is the same 32 bytes of blocks with four more bytes after them,
            // handed back whole by fls_readWithMac.
            StandInDevice.QueueReply(Reply(blocks), Reply(blocks + "01020304"));
            byte[] read = null, withMac = null;
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.fls_read(Bytes("0405"), ref read));
            Assert.StartsWith(Frame("D7020405"), StandInDevice.Last.Hex);
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.fls_readWithMac(Bytes("0405"), ref withMac));
            Assert.StartsWith(Frame("D7040405"), StandInDevice.Last.Hex);
            Assert.Equal(blocks, Hex(read));
            Assert.Equal(blocks + "01020304", Hex(withMac));
        }

        [Fact]
        public void FlsWritesSendTheBlocksAndTheMacWriteHandsBackItsAnswer()
        {
            string block = Repeat("5A", 16);
            StandInDevice.QueueReply(Reply(), Reply("01020304"));
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.fls_write(Bytes("04"), Bytes(block)));
            Assert.StartsWith(Frame("D70304" + block), StandInDevice.Last.Hex);
            byte[] response = new byte[4];
            // The caller allocates response, and fls_writeWithMac fills it with the four bytes of
            // the reply.
            Assert.Equal(RETURN_CODE.EXEC_SUCCESS, IDTech_ctls.fls_writeWithMac(0x04, Bytes(block), response));
            Assert.StartsWith(Frame("D70504" + block), StandInDevice.Last.Hex);
            Assert.Equal("01020304", Hex(response));
        }
    }
}
