/*
 * Drives EMV transactions through IDTech_emv and checks both the command bytes sent and what the
 * device's answers pass to the app. The constructor registers a callback that records each state
 * and card data in received. DeviceAnswers queues an acknowledgement for the next command plus
 * transaction frames delivered unasked, and the tests expect those frames in received as soon as
 * the call returns. The callback, processingEMV and the IDT_Device flags are reached through their
 * types, and the thread culture outlives a test, so Dispose, which xUnit calls after each test,
 * puts them back. Some tests set processingEMV to route callback answers through injectEMVCommand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using IDTechSDK;
using SpectrumPro_emv;
using Xunit;

namespace Tests
{
    public class EmvTransactionTests : DeviceTest, IDisposable
    {
        const RETURN_CODE Success = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        /// <summary>
        /// A 10-byte KSN and an 8-byte PIN block; the PIN test expects them sent after their
        /// lengths 0A and 08.
        /// </summary>
        const string Ksn = "FFFF9876543210E00001", PinBlock = "0123456789ABCDEF";
        readonly List<KeyValuePair<DeviceState, IDTTransactionData>> received = new List<KeyValuePair<DeviceState, IDTTransactionData>>();
        /// <summary>
        /// Captured before a test changes it, so Dispose can restore it.
        /// </summary>
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public EmvTransactionTests()
        {
            // Only the state and card data are kept; the other callback arguments are ignored.
            IDT_Device.setCallback((type, state, data, card, ip) => received.Add(new KeyValuePair<DeviceState, IDTTransactionData>(state, card)));
        }

        /// <summary>Leaves no transaction, setting or culture behind for the next test.</summary>
        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
            // Without this, a test that sets processingEMV would leave later callback answers on
            // the injectEMVCommand route.
            IDTechComm.currentComm().processingEMV = false;
            IDTechComm.cancelWaitForAdditionalData();
            IDT_Device.setCallback(null);
            // DeviceTimeoutsFallbackAndForcedOnlineShapeTheCommands sets these; _bypassCompletion
            // is reset inside its own test instead.
            IDT_Device._allowFallback = IDT_Device._autoAuthenticate = IDT_Device._forceOnline = false;
            IDT_Device.insertTimeout = IDT_Device.transactionTimeout = 0;
        }

        static string Sent(int i) => StandInDevice.Sent[i].Hex;

        /// <summary>The device acknowledges the next command, then sends these transaction frames unasked.</summary>
        static void DeviceAnswers(params string[] tlvFrames)
        {
            // The first reply acknowledges the command; each unasked frame is wrapped with
            // EmvTests.Reply.
            StandInDevice.QueueReply(EmvTests.Reply());
            foreach (string tlv in tlvFrames) StandInDevice.QueueUnasked(EmvTests.Reply(tlv));
        }

        [Fact]
        public void StartSendsTheAmountsAndTheDevicesResultReachesTheApp()
        {
            // de-DE writes 12.34 with a comma; DF31 is still expected to carry the digits
            // 000000001234.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            DeviceAnswers("9F2701405F2A020978");
            Assert.Equal(Success, IDTech_emv.emv_startTransaction(12.34, 0, 2, 0, 30, null, false));
            // 30 appears twice as 1E000000 (low byte first), and 1500 is 21, the byte count of the
            // three TLVs (9 + 9 + 3). The field after E200 is that count plus 2 (0x17 = 23), and
            // 9C0100 follows the two amounts.
            Assert.Equal("E2001700" + "1E000000" + "1E000000" + "1500" + "DF3106000000001234" + "DF0B06000000000000" + "9C0100", Sent(0));
            Assert.Equal(DeviceState.TransactionData, received[0].Key);
            Assert.Equal("40", received[0].Value.Tags["9F27"]);
            Assert.Equal("0978", received[0].Value.Tags["5F2A"]);
        }

        [Fact]
        public void ActivateSendsOnlyTheCallersTags()
        {
            DeviceAnswers("9F270180");
            Assert.Equal(Success, IDTech_emv.emv_activateTransaction(60, Common.getByteArray("9F0206000000000500"), false));
            // Unlike start, no amount or 9C tag is added: 60 becomes 3C000000, 0900 counts the
            // nine tag bytes, and 0B00 is that count plus 2.
            Assert.Equal("E2030B00" + "3C000000" + "3C000000" + "0900" + "9F0206000000000500", Sent(0));
            Assert.Equal("80", received[0].Value.Tags["9F27"]);
        }

        [Fact]
        public void AuthenticateAndCompleteGoOnFromTheStart()
        {
            DeviceAnswers("9F270180");
            Assert.Equal(Success, IDTech_emv.emv_startTransaction(1.5, 0, 2, 0, 30, null, false));
            Assert.Contains("DF3106000000000150", Sent(0));
            // Each step's unasked frame is expected in received as soon as its call returns, so
            // the list grows by one per step.
            Assert.Equal(new[] { "80" }, received.ConvertAll(r => r.Value.Tags["9F27"]));
            DeviceAnswers("9F2701408A023030");
            Assert.Equal(Success, IDTech_emv.emv_authenticateTransaction(Common.getByteArray("8A023030")));
            // Authentication sends one timeout, not two, ahead of the 4-byte TLV, and 0600 is that
            // count plus 2.
            Assert.Equal("E2020600" + "1E000000" + "0400" + "8A023030", Sent(1));
            Assert.Equal(new[] { "80", "40" }, received.ConvertAll(r => r.Value.Tags["9F27"]));
            DeviceAnswers("9F270140DF5B0101");
            Assert.Equal(Success, IDTech_emv.emv_completeTransaction(false, Common.getByteArray("3030"), null, null, null));
            // With false first, the expected frame carries 00 and then 3030 under tag 9F54.
            Assert.Equal("E2010B00" + "00" + "9F54023030", Sent(2));
            Assert.Equal(new[] { "80", "40", "40" }, received.ConvertAll(r => r.Value.Tags["9F27"]));
            Assert.Equal("01", received[2].Value.Tags["DF5B"]);
        }

        [Fact]
        public void CancelHandsBackTheDevicesAnswer()
        {
            DeviceAnswers();
            // Only the activation is acknowledged, so the first cancel finds no reply and is
            // expected to time out; the second cancel has a reply queued.
            IDTech_emv.emv_activateTransaction(30, null, false);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_TIMEOUT, IDTech_emv.emv_cancelTransaction());
            StandInDevice.QueueReply(EmvTests.Reply());
            Assert.Equal(Success, IDTech_emv.emv_cancelTransaction());
        }

        [Fact]
        public void TransactionResultHandsBackTheTagsRead()
        {
            StandInDevice.QueueReply(EmvTests.Reply("9F2608AABBCCDDEEFF00119F270180"));
            IDTTransactionData result = null;
            Assert.Equal(Success, IDTech_emv.emv_retrieveTransactionResult(Common.getByteArray("9F269F27"), ref result));
            // The four tag bytes 9F269F27 go out after their count 04.
            Assert.Equal(EmvTests.Framed("E80207049F269F27"), Sent(0));
            Assert.Equal("AABBCCDDEEFF0011", result.Tags["9F26"]);
            Assert.Equal("80", result.Tags["9F27"]);
        }

        [Fact]
        public void LcdAnswerReachesTheDeviceInEachMode()
        {
            // No replies are queued, and these answers are expected to succeed without one. With
            // processingEMV false, hybrid MSR mode goes out on writeARResponsePacket and mode none
            // on usb_com_Write; once processingEMV is true the answer goes through
            // injectEMVCommand.
            Assert.Equal(Success, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.LCD_MODE_HYBRID_MSR, 1));
            Assert.Equal(Success, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.LCD_MODE_NONE, 1));
            IDTechComm.currentComm().processingEMV = true;
            Assert.Equal(Success, IDTech_emv.emv_callbackResponseLCD((EMV_LCD_DISPLAY_MODE)1, 3));
            Assert.Equal(new[] { "writeARResponsePacket 7E7E7E060101017E7E", "usb_com_Write " + EmvTests.Framed("E2010DDF7E020100"),
                "injectEMVCommand " + EmvTests.Framed("E2010DDF7E020201DF7E020103") }, StandInDevice.Sent.ConvertAll(f => f.Route + " " + f.Hex));
        }

        [Fact]
        public void PinAnswerReachesTheDeviceInEachMode()
        {
            Assert.Equal(Success, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.PIN_MODE_CLEARED, null, null));
            // Mode 0x81 is not a named member; its PIN bytes are expected after 0881 and DF75 04.
            Assert.Equal(Success, IDTech_emv.emv_callbackResponsePIN((EMV_PIN_MODE)0x81, null, Common.getByteArray("31323334")));
            Assert.Equal(Success, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.PIN_MODE_ONLINE_PIN_DUKPT, Common.getByteArray(Ksn), Common.getByteArray(PinBlock)));
            // Offline PIN with no PIN bytes is refused, and the three-frame list below shows it
            // sent nothing.
            Assert.Equal(RETURN_CODE.RETURN_CODE_NG_EMPTY, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.PIN_MODE_OFFLINE_PIN, null, null));
            Assert.Equal(new[] { EmvTests.Framed("E20179DF76020101"), EmvTests.Framed("E201790881DF750431323334"), EmvTests.Framed("E201791501" + "0A" + Ksn + "08" + PinBlock) },
                StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void MsrAnswerReachesTheDeviceAndTheKernelCallbackTheApp()
        {
            StandInDevice.QueueReply(EmvTests.Reply());
            // The reply acknowledges the frame, which is sent unframed with its length 0500 (5,
            // low byte first). An EMVCallback state carrying DF7B 0202 is also expected in
            // received.
            Assert.Equal(Success, IDTech_emv.emv_callbackResponseMSR(Common.getByteArray("3B31323334")));
            Assert.Equal("E2017B05003B31323334", Sent(0));
            Assert.Equal("0202", received.Find(r => r.Key == DeviceState.EMVCallback).Value.Tags["DF7B"]);
            IDTechComm.currentComm().processingEMV = true;
            // With processingEMV set, no reply is queued and the answer is expected on the
            // injectEMVCommand route.
            Assert.Equal(Success, IDTech_emv.emv_callbackResponseMSR(Common.getByteArray("3B")));
            Assert.Equal("injectEMVCommand E2017B01003B", StandInDevice.Last.Route + " " + StandInDevice.Last.Hex);
        }

        [Fact]
        public void ContinueForCardholderVerificationSendsTheResultAndPinBlock()
        {
            StandInDevice.QueueReply(EmvTests.Reply(), EmvTests.Reply());
            // Results 0 and 2 are accepted and 5 is refused. A null PIN block is sent as eight
            // zero bytes, a 7-byte block is refused, and neither refused call sends anything.
            Assert.Equal(Success, IDTech_emv.emv_continueTransactionForCV(0, Common.getByteArray(PinBlock)));
            Assert.Equal(Success, IDTech_emv.emv_continueTransactionForCV(2, null));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT, IDTech_emv.emv_continueTransactionForCV(5, null));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAIL_PINBLOCK, IDTech_emv.emv_continueTransactionForCV(0, new byte[7]));
            Assert.Equal(new[] { "E2040000" + PinBlock, "E204020000000000000000" }, StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void StartRefusesAmountsOutOfRangeAndAFailedSendEndsTheTransaction()
        {
            // A negative first amount and a second amount of 100000000000.01 are both refused
            // before sending.
            Assert.Equal(RETURN_CODE.RETURN_CODE_INCORRECT_AMOUNT, IDTech_emv.emv_startTransaction(-0.01, 0, 2, 0, 30, null, false));
            Assert.Equal(RETURN_CODE.RETURN_CODE_INCORRECT_AMOUNT, IDTech_emv.emv_startTransaction(10, 100000000000.01, 2, 0, 30, null, false));
            Assert.Empty(StandInDevice.Sent);
            // No reply is queued, so the send times out, and processingEMV is expected cleared
            // afterwards.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_TIMEOUT, IDTech_emv.emv_startTransaction(10, 0, 2, 0, 30, null, false));
            Assert.False(IDTechComm.currentComm().processingEMV);
        }

        [Fact]
        public void DeviceTimeoutsFallbackAndForcedOnlineShapeTheCommands()
        {
            IDT_Device._allowFallback = IDT_Device._autoAuthenticate = true;
            IDT_Device.insertTimeout = 20;
            IDT_Device.transactionTimeout = 60;
            DeviceAnswers();
            DeviceAnswers();
            DeviceAnswers();
            // The device timeouts 20 and 60 replace the 30 passed in (14000000 and 3C000000), and
            // the caller's 9C0109 comes first in place of the default 9C0100. DF23020000 follows
            // the amounts. 1A00 is the 26 tag bytes and 1C00 is that count plus 2.
            Assert.Equal(Success, IDTech_emv.emv_startTransaction(10, 0, 2, 0, 30, Common.getByteArray("9C0109"), true));
            Assert.Equal(Success, IDTech_emv.emv_authenticateTransaction(Common.getByteArray("8A023030")));
            IDT_Device._allowFallback = false;
            Assert.Equal(Success, IDTech_emv.emv_authenticateTransaction(null));
            Assert.Equal("E2001C00" + "00" + "14000000" + "3C000000" + "1A00" + "9C0109" + "DF3106000000001000" + "DF0B06000000000000" + "DF23020000", Sent(0));
            // While _allowFallback is true, an extra 00 follows the four-byte header and is not
            // counted in its length. The third frame, sent after the flag is cleared, has no 00
            // and no tags.
            Assert.Equal("E2020600" + "00" + "1E000000" + "0400" + "8A023030", Sent(1));
            Assert.Equal("E2020200" + "1E000000" + "0000", Sent(2));
        }

        [Fact]
        public void CompleteWithoutTheHostSendsNoAuthorisationData()
        {
            StandInDevice.QueueReply(EmvTests.Reply());
            // With true first, only the header E2010600 goes out, without the code or tags passed,
            // and _bypassCompletion is expected set; the test clears it because Dispose does not.
            Assert.Equal(Success, IDTech_emv.emv_completeTransaction(true, Common.getByteArray("3030"), null, null, Common.getByteArray("DF5601")));
            Assert.Equal("E2010600", Sent(0));
            Assert.True(IDT_Device._bypassCompletion);
            IDT_Device._bypassCompletion = false;
        }
    }
}
