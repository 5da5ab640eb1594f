/*
 * Covers IDTech_device's single-command calls. Each test queues replies on StandInDevice, calls
 * one method and checks the returned code, the parsed output and the exact frame sent. Framed
 * wraps a command with Common.makeCommand, so most frames are compared whole. WithLrc appends the
 * LRC byte for the AA02 requests. Several tests also check that input and range errors are
 * returned without sending anything, using the count of StandInDevice.Sent.
 */
using System;
using System.Linq;
using System.Text;
using IDTechSDK;
using SpectrumPro_device;
using Xunit;

namespace Tests
{
    public class DeviceTests : DeviceTest
    {
        static string Ascii(string s) => Common.stringToHexString(s);

        static string Framed(string hex) => Common.getHexStringFromBytes(Common.makeCommand(Common.getByteArray(hex)));

        static string WithLrc(string hex) => hex + Common.lrc(Common.getByteArray(hex)).ToString("X2");

        [Fact]
        public void DllVersion()
        {
            // The product name, then v and four dotted numbers.
            Assert.Matches(@"^SpectrumProdevice v\d+\.\d+\.\d+\.\d+$", IDTech_device.DLL_Version());
        }

        [Fact]
        public void VersionsAreReadFromTheReply()
        {
            // The text after the header splits at semicolons into firmware, bootloader and
            // hardware versions, in that order.
            StandInDevice.QueueReply("0101190600" + Ascii("1.02;2.01;HW3"));
            SpectrumInfoExt info = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_getVersions(ref info));
            Assert.Equal(Framed("1906"), StandInDevice.Last.Hex);
            Assert.Equal(new[] { "1.02", "2.01", "HW3" }, new[] { info.firmwareVersion, info.bootloaderVersion, info.hardwareVersion });
        }

        [Fact]
        public void FirmwareAndRt1050VersionsAreAddressedByUid()
        {
            string version = "";
            // The UID goes into each AA02 request after AA0207. The finally block restores
            // 00000000 so later tests are unaffected.
            IDT_Device.Spectrum_UID = "0A1B2C3D";
            try
            {
                // Each reply is AA020D, the UID, 00, the ASCII version and one more byte, which is
                // not part of the returned version.
                StandInDevice.QueueReply("AA020D0A1B2C3D00" + Ascii("1.01.010") + "A0", "AA020D0A1B2C3D00" + Ascii("3.03.0001") + "00");
                Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_getFirmwareVersion(ref version));
                Assert.Equal("1.01.010", version);
                // The two requests differ only in their last byte before the LRC, 0F for firmware
                // and 10 for RT1050.
                Assert.Equal(WithLrc("AA02070A1B2C3D680F"), StandInDevice.Last.Hex);
                Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_getRT1050FirmwareVersion(ref version, ""));
                Assert.Equal("3.03.0001", version);
                Assert.Equal(WithLrc("AA02070A1B2C3D6810"), StandInDevice.Last.Hex);
            }
            finally { IDT_Device.Spectrum_UID = "00000000"; }
        }

        [Fact]
        public void BootloaderVersionIsReadFromAPlainReply()
        {
            // The length byte 08 matches the 8 characters of BL 1.2.3.
            StandInDevice.QueueReply("00190008" + Ascii("BL 1.2.3"));
            string version = "";
            Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_getBootloaderVersion(ref version));
            Assert.Equal("BL 1.2.3", version);
            Assert.Equal(Framed("1907"), StandInDevice.Last.Hex);
        }

        [Fact]
        public void DeviceTimeIsReadAsTextAndErrorsStayInsideTheReply()
        {
            // 13 hex is 19, the length of the time text, which is read as UTC. The second reply
            // makes the next call fail.
            StandInDevice.QueueReply("000013" + Ascii("2012-08-11T16:01:41"), "012A00");
            DateTime time = DateTime.MinValue;
            Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_getDeviceTime(ref time, ""));
            Assert.Equal(new DateTime(2012, 8, 11, 16, 1, 41, DateTimeKind.Utc), time);
            Assert.Equal(Common.getHexStringFromBytes(Common.grsiP2Command(2, 2)), StandInDevice.Last.Hex);
            // The bytes 01 2A from that reply turn into the code from Common.getIDGError.
            Assert.Equal(Common.getIDGError(0x01, 0x2A), IDTech_device.device_getDeviceTime(ref time, ""));
        }

        [Fact]
        public void PaeCommandGoesAsTextAndTheAnswerComesBack()
        {
            StandInDevice.QueueReply(Ascii("OK 42"));
            string response = "";
            Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_sendPAE("STATUS", ref response, 1000, ""));
            // The command goes as ASCII with a carriage return 0D appended, and the ASCII reply is
            // returned as it is.
            Assert.Equal(Ascii("STATUS") + "0D", StandInDevice.Last.Hex);
            Assert.Equal("OK 42", response);
        }

        [Fact]
        public void CardNotificationSendsTheOptionOverUsbOnly()
        {
            StandInDevice.QueueReply("010153020000", "010153030000");
            Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_cardNotification(true, 0x05, true));
            // Over USB, 5302 is sent first and then 5303 with the option byte 05.
            Assert.Equal(new[] { Framed("5302"), Framed("530305") }, StandInDevice.Sent.Select(f => f.Hex));
            Assert.True(IDTechComm.currentComm().hasNotifications);

            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, "127.0.0.1");
            // Over IP the call is refused and sends nothing, so Sent still holds two frames.
            Assert.Equal(RETURN_CODE.RETURN_CODE_NOT_SUPPORTED, IDTech_device.device_cardNotification(true, 0x05, false));
            Assert.Equal(2, StandInDevice.Sent.Count);
        }

        [Fact]
        public void PinCaptureCarriesItsInputsAndChecksTheirRanges()
        {
            StandInDevice.QueueReply("0101620100");
            Assert.Equal(RETURN_CODE.RETURN_CODE_OK, IDTech_device.device_capturePINFromLast12(4, 12, 30, "123456789012"));
            // The frame holds the minimum 04, the maximum 0C, the timeout 30 as four little-endian
            // bytes 1E000000, and then the 12 digits as ASCII.
            Assert.Equal(Framed("6201" + "040C" + "1E000000" + Ascii("123456789012")), StandInDevice.Last.Hex);

            Assert.Equal(RETURN_CODE.RETURN_CODE_PARAMETER_OUT_OF_RANGE, IDTech_device.device_capturePINFromLast12(13, 12, 30, "123456789012"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_PARAMETER_OUT_OF_RANGE, IDTech_device.device_capturePINFromLast12(4, -1, 30, "123456789012"));
            Assert.Equal(RETURN_CODE.RETURN_CODE_PARAMETER_OUT_OF_RANGE, IDTech_device.device_capturePINFromLast12(4, 12, 361, "123456789012"));
            // A minimum of 13, a maximum of -1 and a timeout of 361 are out of range, and 11
            // digits are a bad parameter; none of these sends a frame.
            Assert.Equal(RETURN_CODE.RETURN_CODE_BAD_PARAMETER, IDTech_device.device_capturePINFromLast12(4, 12, 30, "12345678901"));
            Assert.Single(StandInDevice.Sent);
        }

        [Fact]
        public void AesKsnIsCopiedAndItsCounterMovedAndADeviceErrorComesBack()
        {
            StandInDevice.QueueReply("0101E300000A" + "FFFF987654321005000000");
            byte[] ksn = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_getSpectrumProKSN((int)SpectrumProTransactionKSNType.ENCRYPT_AES_DUKPT, ref ksn));
            // The AES DUKPT type goes as 01, the same value passed as 1 below.
            Assert.Equal(Framed("01E301"), StandInDevice.Last.Hex);
            // The result is not a plain copy of the reply bytes, so the exact hex fixes how the
            // counter is moved.
            Assert.Equal("FFFF9876540005000000", Common.getHexStringFromBytes(ksn));

            // F0 01 02 after the 12-byte header becomes the return code 0x0102.
            string error = "0101E30001" + "00000000000000" + "F00102";
            StandInDevice.QueueReply(error);
            Assert.Equal((RETURN_CODE)0x0102, IDTech_device.device_getSpectrumProKSN(1, ref ksn));
        }

        [Fact]
        public void MacKsnAndDrsCarryTheirInputsAndReturnTheirData()
        {
            StandInDevice.QueueReply("0101D700000A" + "FFFF0123456789E00001", "0101D8000002" + "0A0B");
            byte[] ksn = null, drs = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_getMAC_KSN(2, 3, ref ksn));
            Assert.Equal("FFFF0123456789E00001", Common.getHexStringFromBytes(ksn));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_getDRS(ref drs));
            Assert.Equal("0A0B", Common.getHexStringFromBytes(drs));
            // The MAC KSN request carries its two arguments as the bytes 02 03.
            Assert.Equal(new[] { Framed("01D70203"), Framed("01D8") }, StandInDevice.Sent.Select(f => f.Hex));
        }

        [Fact]
        public void NonceIsExchanged()
        {
            string deviceNonce = string.Concat(Enumerable.Range(1, 32).Select(i => i.ToString("X2")));
            // The device nonce is taken from after 20 zero bytes of the reply. A reply that ends
            // before it gives DO_FAILURE.
            StandInDevice.QueueReply("0101D600" + new string('0', 40) + deviceNonce);
            byte[] nonce = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_getNonce(Common.getByteArray("1122334455667788"), ref nonce));
            // This request is compared unframed: 01D6 followed by the host nonce.
            Assert.Equal("01D61122334455667788", StandInDevice.Last.Hex);
            Assert.Equal(deviceNonce, Common.getHexStringFromBytes(nonce));

            StandInDevice.QueueReply("0101D600" + new string('0', 40));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILURE, IDTech_device.device_getNonce(Common.getByteArray("1122334455667788"), ref nonce));
        }

        [Fact]
        public void AidListEntriesHoldTheirAids()
        {
            string group = "9F0607A0000000031010" + "9F09020002" + "5F2A020840";
            // Each FFE4 group has a length byte, 14 hex (20) and 0B (11) here, and 0000 ends the
            // list.
            StandInDevice.QueueReply("0101D9000000" + "FFE4" + (group.Length / 2).ToString("X2") + group + "FFE40B9F0605A0000000259F0900" + "0000");
            byte[][] aids = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_retrieveAIDList(ref aids));
            Assert.Equal(Framed("01D9"), StandInDevice.Last.Hex);
            // Each entry starts with 0F and puts 9F06 first. The first group's 9F09 and 5F2A come
            // back in the order 5F2A then 9F09.
            Assert.Equal(new[] { "0F" + "9F0607A0000000031010" + "5F2A020840" + "9F09020002", "0F" + "9F0605A000000025" + "9F0900" }, aids.Select(Common.getHexStringFromBytes));
        }

        [Fact]
        public void SelfCheckAndBackdoorKeyCheckAreSent()
        {
            // One reply is queued for each command, in the order the commands are sent.
            StandInDevice.QueueReply("0101DA00", "0101DB00");
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_selfCheck());
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_verifyBackdoorKey());
            Assert.Equal(new[] { Framed("01DA"), Framed("01DB") }, StandInDevice.Sent.Select(f => f.Hex));
        }
    }
}
