/*
 * Drives firmware updates through IDTech_device, using StandInDevice for command replies and
 * StandInTftpReceiver for TFTP transfers. Each test checks the return codes, the frames sent, the
 * bytes received and the order of callbacks. Callback records each callback's code and hex data
 * into calls under a lock, because the callbacks arrive while the test thread is polling. WaitFor
 * polls that list every 20 ms for up to 20 seconds. UpdateOverTftp repeats the RT1050 handshake
 * that the TFTP tests share, and WriteFile records temporary files so that Dispose deletes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IDTechSDK;
using SpectrumPro_device;
using Xunit;

namespace Tests
{
    public class DeviceFirmwareTests : DeviceTest, IDisposable
    {
        /// <summary>
        /// The reply each block-update step accepts as success in these tests.
        /// </summary>
        const string Ok = "01010000000000000000000000";
        readonly List<(RETURN_CODE rc, string data)> calls = new List<(RETURN_CODE, string)>();
        readonly List<string> files = new List<string>();
        /// <summary>
        /// Milliseconds that Callback sleeps on each progress report carrying data, used to slow a
        /// transfer down.
        /// </summary>
        int progressDelay;

        void Callback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE rc, string ip)
        {
            // Only progress reports with data are delayed; the initial progress callback has null
            // data and returns at once.
            if (rc == RETURN_CODE.RETURN_CODE_PROGRESS_STATUS && data != null) Thread.Sleep(progressDelay);
            lock (calls) calls.Add((rc, data == null ? null : Common.getHexStringFromBytes(data)));
        }

        List<(RETURN_CODE rc, string data)> WaitFor(Func<List<(RETURN_CODE rc, string data)>, bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(20))
                lock (calls) if (done(calls)) return calls.ToList();
            // On timeout, the message lists every callback seen so far, to show where the update
            // stalled.
            throw new TimeoutException("callbacks so far: " + string.Join(", ", calls));
        }

        /// <summary>
        /// Adding i / 256 shifts each 256-byte run: byte 0 is 0 but byte 256 is (1792 + 1) mod 256
        /// = 1, so a block sent to the wrong place changes the data.
        /// </summary>
        static byte[] Firmware(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + i / 256)).ToArray();

        string WriteFile(byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, data);
            files.Add(path);
            return path;
        }

        public void Dispose() => files.ForEach(File.Delete);

        /// <summary>
        /// A version reply in the AA02 form, with the version as ASCII followed by a 00 byte.
        /// </summary>
        static string Rt1050(string version) => "AA020D0102030400" + Common.stringToHexString(version) + "00";

        /// <summary>
        /// Appends the LRC byte from Common.lrc as two hex digits.
        /// </summary>
        static string WithLrc(string hex) => hex + Common.lrc(Common.getByteArray(hex)).ToString("X2");

        /// <summary>
        /// The TFTP tests need the device selected over IP with the IDG protocol, at the receiver's
        /// address.
        /// </summary>
        static void SelectIp(string ip) => IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, ip);

        /// <summary>Starts an RT1050 update over TFTP; once the file is sent the device reports status 01.</summary>
        List<(RETURN_CODE rc, string data)> UpdateOverTftp(StandInTftpReceiver device, string path)
        {
            // Marks where this update's callbacks begin, so two updates in one test each see only
            // their own.
            int before = calls.Count;
            // Version 3.03.0001 is above 3.02.0001, which selects TFTP. The second reply answers
            // the framed 01E1 command that the test checks afterwards.
            StandInDevice.QueueReply(Rt1050("FW v3.03.0001"), "0101E100");
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.FWUT_RT1050_FW, Callback, ""));
            // One STATUS comes at the start and one after the file is sent.
            WaitFor(c => c.Skip(before).Count(x => x.rc == RETURN_CODE.RETURN_CODE_STATUS) == 2);
            Thread.Sleep(700);
            // After 700 ms the last callback is still STATUS, so the update has not ended on its
            // own.
            lock (calls) Assert.Equal(RETURN_CODE.RETURN_CODE_STATUS, calls.Last().rc);   // waits for the device's own status
            // An unasked 01 from the device's address is what ends the update with an OK callback
            // carrying 01.
            StandInDevice.SendUnasked("01", device.Address);
            return WaitFor(c => c.Last().rc == RETURN_CODE.RETURN_CODE_OK).Skip(before).ToList();
        }

        [Fact]
        public void Rt1050FirmwareArrivesWholeOverTftpWithItsCallbacks()
        {
            using (StandInTftpReceiver device = new StandInTftpReceiver(0))
            {
                SelectIp(device.Address);
                byte[] firmware = Firmware(3000);
                string path = WriteFile(firmware);
                List<(RETURN_CODE rc, string data)> c = UpdateOverTftp(device, path);

                Assert.Equal(firmware, device.Received(Path.GetFileName(path)));
                Assert.Equal(Common.getHexStringFromBytes(Common.makeCommand(Common.getByteArray("01E1"))), StandInDevice.Last.Hex);
                Assert.Equal(device.Address, StandInDevice.Last.Ip);
                // The first two callbacks are a progress report with no data and then a STATUS.
                Assert.Equal(new (RETURN_CODE, string)[] { (RETURN_CODE.RETURN_CODE_PROGRESS_STATUS, null), (RETURN_CODE.RETURN_CODE_STATUS, null) }, c.Take(2));
                // Everything between those and the final three callbacks is a progress report.
                Assert.All(c.Skip(2).Take(c.Count - 4), x => Assert.Equal(RETURN_CODE.RETURN_CODE_PROGRESS_STATUS, x.rc));
                // The update ends with a last progress report, the STATUS after sending, and OK
                // with the device's 01.
                Assert.Equal(new (RETURN_CODE, string)[] { (RETURN_CODE.RETURN_CODE_PROGRESS_STATUS, "00030003"), (RETURN_CODE.RETURN_CODE_STATUS, null), (RETURN_CODE.RETURN_CODE_OK, "01") }, c.Skip(c.Count - 3));

                // A transfer whose progress report holds it past ten seconds still waits for the device's status.
                progressDelay = 10500;
                Assert.Equal((RETURN_CODE.RETURN_CODE_OK, "01"), UpdateOverTftp(device, WriteFile(Firmware(700))).Last());
            }
        }

        [Fact]
        public void FailedTransferReportsItsErrorAndTheNextStarts()
        {
            using (StandInTftpReceiver device = new StandInTftpReceiver(0))
            {
                SelectIp(device.Address);
                byte[] firmware = Firmware(700);
                string path = WriteFile(firmware);
                // With Refuse set, the receiver rejects the transfer with this text. The error
                // comes back as a CONTACTLESS_ERROR callback whose data holds the text as ASCII.
                device.Refuse = "No room for the file";
                // A version without the FW v prefix still takes the TFTP path.
                StandInDevice.QueueReply(Rt1050("3.03.0001"), "0101E100");
                Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.FWUT_RT1050_FW, Callback, ""));
                string error = WaitFor(c => c.Any(x => x.rc == RETURN_CODE.RETURN_CODE_CONTACTLESS_ERROR)).Last().data;
                Assert.Contains("No room for the file", Encoding.ASCII.GetString(Common.getByteArray(error)));

                device.Refuse = null;
                // The same file then transfers whole, so the refused transfer does not block the
                // next one.
                UpdateOverTftp(device, path);
                Assert.Equal(firmware, device.Received(Path.GetFileName(path)));
            }
        }

        [Fact]
        public void UpdateByTypeChecksItsInputsAndTheVersionChoosesThePath()
        {
            string path = WriteFile(Firmware(300));
            // An empty path and a null callback are each rejected before any reply is used.
            Assert.Equal(RETURN_CODE.RETURN_CODE_BAD_FILE_PATH, IDTech_device.device_updateFirmwareType("", FIRMWARE_TYPE.FWUT_RT1050_FW, Callback, ""));
            Assert.Equal(RETURN_CODE.RETURN_CODE_NO_CALLBACK, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.FWUT_RT1050_FW, null, ""));

            using (StandInTftpReceiver device = new StandInTftpReceiver(0))
            {
                // Below 2.16 (as above 3.02.0001) goes over TFTP, to an address where the device must answer.
                SelectIp(device.Address);
                // The two queued versions answer the two calls below in order.
                StandInDevice.QueueReply(Rt1050("2.10"), Rt1050("2.16"));
                // The address argument points one port past the receiver, and the TFTP path
                // reports that it could not reach the device.
                Assert.Equal(RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONTACTED_BUT_REQUIRED, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.FWUT_RT1050_FW, Callback, "127.0.0.1:" + (device.Port + 1)));
                // From 2.16 to 3.02.0001 the firmware goes by blocks.
                Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmwareType(path, FIRMWARE_TYPE.FWUT_RT1050_FW, Callback, ""));
                // No reply is queued for the first block command, so the only callback is
                // DO_TIMEOUT.
                Assert.Equal(RETURN_CODE.RETURN_CODE_DO_TIMEOUT, WaitFor(c => c.Count == 1)[0].rc);
                Assert.StartsWith("0101E2", StandInDevice.Last.Hex);
                // The block path sent nothing over TFTP.
                Assert.Null(device.Received(Path.GetFileName(path)));
            }
        }

        [Fact]
        public void FirmwareOfOtherTypesAndFromBytesGoesByBlocks()
        {
            byte[] firmware = Firmware(300);
            // The expected frames are E2 with bytes 0 to 24, then E4 with flag 01 and length 00FA
            // for bytes 50 to 299, since 300 - 50 = 250. E5 closes, and every frame ends with its
            // LRC; bytes 25 to 49 are not sent.
            string[] frames = { WithLrc("0101E2" + Common.getHexStringFromBytes(firmware.Take(25).ToArray())), WithLrc("0101E40100FA" + Common.getHexStringFromBytes(firmware.Skip(50).ToArray())), WithLrc("0101E5") };
            StandInDevice.QueueReply(Ok, Ok, Ok);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmwareType(WriteFile(firmware), FIRMWARE_TYPE.FWUT_DEVICE_FW, Callback, ""));
            // The three steps raise four DO_SUCCESS callbacks here.
            Assert.Equal(4, WaitFor(c => c.Count == 4).Count(x => x.rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS));
            Assert.Equal(frames, StandInDevice.Sent.Select(f => f.Hex));

            // A 6-byte image is refused before anything is sent, which keeps Sent at three frames
            // for the next check.
            Assert.Equal(RETURN_CODE.RETURN_CODE_INCOMPLETE_CERTIFICATE_ERROR, IDTech_device.device_updateDeviceFirmware(new byte[6], ""));
            StandInDevice.QueueReply(Ok, Ok, Ok);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateDeviceFirmware(firmware, ""));
            Assert.Equal(8, WaitFor(c => c.Count == 8).Count(x => x.rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS));
            // Updating from bytes sends exactly the frames that updating from the file did.
            Assert.Equal(frames.Concat(frames), StandInDevice.Sent.Select(f => f.Hex));
        }

        [Fact]
        public void BlockUpdateFramesCarryTheWholeFile()
        {
            // 50 bytes come before the blocks, then 256 full blocks of 496 bytes and a final
            // 58-byte block, 127054 bytes in all.
            byte[] firmware = Firmware(50 + 256 * 496 + 58);
            IDT_Device.setFWUpdateCallback(Callback, "");
            // 260 replies cover the header, E2, 257 E4 blocks and E5.
            for (int i = 0; i < 260; i++) StandInDevice.QueueReply(Ok);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmware(firmware, "1T1234567", 0, null, ""));
            Assert.All(WaitFor(c => c.Count == 260), x => Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, x.rc));

            List<SentFrame> sent = StandInDevice.Sent;
            // The header carries the 9-byte name as ASCII and the firmware length as the bytes
            // BitConverter gives.
            Assert.Equal("0111E00B000900" + Common.stringToHexString("1T1234567") + "DF2E00000004F2" + Common.getHexStringFromBytes(BitConverter.GetBytes(firmware.Length)), sent[0].Hex);
            List<SentFrame> blocks = sent.Skip(2).Take(257).ToList();
            // Each block's data starts after its 6-byte header and stops before its last byte, the
            // LRC. Joined together, the blocks equal the file after its first 50 bytes.
            Assert.Equal(firmware.Skip(50), blocks.SelectMany(f => f.Data.Skip(6).Take(f.Data.Length - 7)));
            // A full block has flag 00 and length 01F0 (496).
            Assert.StartsWith("0101E40001F0", blocks[255].Hex);
            // The final block has flag 01 and length 003A (58).
            Assert.StartsWith("0101E401003A", blocks[256].Hex);
            Assert.Equal(WithLrc("0101E5"), sent.Last().Hex);
        }

        [Fact]
        public void BlockUpdateRefusesABadNameAndStopsAtARejectedVersion()
        {
            // A name starting 2T is refused without sending anything.
            Assert.Equal(RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID, IDTech_device.device_updateFirmware(Firmware(300), "2T1234567", 0, null, ""));
            Assert.Empty(StandInDevice.Sent);

            IDT_Device.setFWUpdateCallback(Callback, "");
            // The E2 reply carries F0 01 02, which becomes the callback code 0x0102.
            StandInDevice.QueueReply(Ok, "0101E20001" + "00000000000000" + "F0010200");
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmware(Firmware(300), "1TE12345678", 0, Common.getByteArray("AABB"), ""));
            Assert.Equal((RETURN_CODE)0x0102, WaitFor(c => c.Count == 1)[0].rc);
            // With the AABB argument, both sent frames begin with 08 instead of 01, and nothing
            // follows the rejected step.
            Assert.Equal(new[] { "08", "08" }, StandInDevice.Sent.Select(f => f.Hex.Substring(0, 2)));

            // A 12-byte error reply, to the header or to a step, is a failure.
            StandInDevice.QueueReply("0111E00001" + "00000000000000", Ok, "0101E20001" + "00000000000000");
            // A 12-byte error reply to the header is returned at once as DO_FAILURE.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILURE, IDTech_device.device_updateFirmware(Firmware(300), "1T1234567", 0, null, ""));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDTech_device.device_updateFirmware(Firmware(300), "1T1234567", 0, null, ""));
            // An error reply to the E2 step comes back through the callback instead, as the second
            // entry after the earlier 0x0102.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILURE, WaitFor(c => c.Count == 2)[1].rc);
        }
    }
}
