/*
 * Runs the SpectrumPro device's firmware update, key and certificate reads, and remote key
 * injection. The public static entry points resolve a connection for an address and pass it to a
 * per-address instance. That instance validates the input, stores the firmware bytes, the command
 * prefix (deviceType) and the connection (fwComm) in shared fields, and then starts updateFirmware
 * on a long-running task. updateFirmware reads those fields, sends a version check, fixed-size
 * blocks, a short last block and an end command, and reports each step through the firmware-update
 * callback keyed by the connection's address. The other methods send one framed command each and
 * unpack the status byte, length byte and payload of the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Net;
using System.Text;
using IDTechSDK;
using RKIUtility;
using RKIWeb;

namespace SpectrumPro_device
{
    partial class IDTech_device
    {
        /// <summary>
        /// Runs on a background task after deviceType, firmwareFile and fwComm have been set. The
        /// firmware file begins with a 50-byte header, and only the data after it is split into
        /// blocks. Every exit reports a code through the firmware callback, and every return path
        /// clears fwComm.firmwareUpdate again.
        /// </summary>
        private void updateFirmware()
        {
            if (fwComm != null)
            {
                // Marks the connection as busy with a firmware update. Each of the early returns
                // below and the normal end reset it to false.
                fwComm.firmwareUpdate = true;
            }
            // The callbacks name the updated connection's address, under which the app registered.
            string fwIp = fwComm != null ? fwComm.IP : "";
            byte[] response = new byte[260];
            byte[] command = new byte[512];

            /* split firmware to command data
             * the max command size is 512, header size is 16.
             * the max app data is 512-16 = 496.
             * so each block has 496 bytes
             */
            int total_block = (firmwareFile.Length - 50) / 496;
            byte[] cmd_header = new byte[8];
            // The header passed to every callback holds the low byte of the block count at index
            // 2, a 1 at index 3 when a short last block follows, the current block number at index
            // 6 and that same flag at index 7. The other bytes stay zero. Example: a 1050-byte
            // file leaves 1000 data bytes, which gives 2 full blocks (992 bytes) and a remainder
            // of 8, so index 2 is 2 and index 3 is 1.
            cmd_header[2] = (byte)(total_block & 0xff);
            int remain = (firmwareFile.Length - 50) % 496;
            if (remain > 0)
                cmd_header[3]++;
            byte cmd_continue = cmd_header[3];

            /* 0xFFE2 check firmware version */
            byte[] firmware_ver = new byte[25];
            // The version check carries the first 25 bytes of the file. Bytes 25 to 49 are never
            // sent, because block data starts at offset 50.
            Array.Copy(firmwareFile, firmware_ver, 25);

            command = Common.getByteArray(deviceType + "01E2" + Common.getHexStringFromBytes(firmware_ver));

            // The reply is checked in two stages: first the send result, then the status byte at
            // index 4 together with a minimum reply length of 13.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header, rt, fwIp);
                if (fwComm != null)
                {
                    fwComm.firmwareUpdate = false;
                }
                return; 
            }
            /* successfully got version. Firmware can be update if response[4] == 0 */
            if (response[4] != (byte)0x00 || response.Length < 13)
            {
                // Error decoding used after every command here: a reply of 15 or 16 bytes with F0
                // at index 12 carries the device's code big-endian in bytes 13 and 14. For
                // example, bytes 01 and 02 give code 0x0102. Any other failed reply becomes
                // DO_FAILURE.
                if (response.Length == 15 || response.Length == 16)
                {
                    if (response[12] == (byte)0xF0)
                    {
                        rt = (RETURN_CODE)((response[13] << 8) + response[14]);
                    }
                    else
                    {
                        rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                    }
                }
                else
                {
                    rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                }
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header, rt, fwIp);
                if (fwComm != null)
                {
                    fwComm.firmwareUpdate = false;
                }
                return;
            }
            else
            {
                // Reports that the version was accepted, before any block has been sent. Index 6
                // of the header is still 0 here.
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header, 
                    RETURN_CODE.RETURN_CODE_DO_SUCCESS, fwIp);
            }
            
            // Counts the blocks sent. After the loop it equals total_block, which both locates the
            // remainder and numbers the last block.
            int i = 0;
            byte[] cmd_data = new byte[496];

            while (i < total_block)
            {
                // Block i (counting from 0) starts at offset 50 + i*496. Block 0 starts at 50 and
                // block 1 at 546.
                System.Array.Copy(firmwareFile, 0x32 + (i * 496), cmd_data, 0, 0x1F0);
                i = i + 1;
                // The block number is 1-based. It is written to header index 6 for the callback
                // and, as its low byte in hex, into the command.
                cmd_header[6] = (byte)i;
                cmd_header[7] = cmd_continue;
                /*try send continue 4 times if time out */
                command = Common.getByteArray(deviceType + "01E4" + (i & 0xFF).ToString("X2") + "01F0" + Common.getHexStringFromBytes(cmd_data));
                // Only the first try passes 0x3e8 (1000) as the extra argument. The timeout
                // retries below call without it, and a success or a non-timeout error stops the
                // retries.
                rt = IDTechComm.sendCommand(command, ref response, true, 0x3e8);
                if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                    rt = IDTechComm.sendCommand(command, ref response, true);
                if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                    rt = IDTechComm.sendCommand(command, ref response, true);
                if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                    rt = IDTechComm.sendCommand(command, ref response, true);
            
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header,rt, fwIp);
                    if (fwComm != null)
                    {
                        fwComm.firmwareUpdate = false;
                    }
                    return;
                }
                if (response[4] != (byte)0x00 || response.Length < 13)
                {
                    if (response.Length == 15 || response.Length == 16)
                    {
                        if (response[12] == (byte)0xF0)
                        {
                            rt = (RETURN_CODE)((response[13] << 8) + response[14]);
                        }
                        else
                        {
                            rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                        }
                    }
                    else
                    {
                        rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                    }
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header, rt, fwIp);
                    if (fwComm != null)
                    {
                        fwComm.firmwareUpdate = false;
                    }
                    return;
                }
                else
                {
                    // A success callback follows each accepted block, so the caller can follow
                    // progress through header index 6 against the count at index 2.
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header,
                        RETURN_CODE.RETURN_CODE_DO_SUCCESS, fwIp);
                }
            }

            /* send last */

            if (remain > 0)
            {
                // The last block is sized to the remainder, not padded to 496 bytes.
                cmd_data = new byte[remain];
                System.Array.Copy(firmwareFile, 0x32 + i * 0x1F0, cmd_data, 0, remain);

                i = i + 1;
                cmd_header[6] = (byte)i;
                cmd_header[7] = cmd_continue;
                // The length field carries the remaining byte count, e.g. 58 gives 003A.
                command = Common.getByteArray(deviceType + "01E4" + (i & 0xFF).ToString("X2") + remain.ToString("X4") +
                        Common.getHexStringFromBytes(cmd_data));
                
                rt = IDTechComm.sendCommand(command, ref response, true, 0x3e8);
                if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                    rt = IDTechComm.sendCommand(command, ref response, true);
                if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                    rt = IDTechComm.sendCommand(command, ref response, true);
                if (rt == RETURN_CODE.RETURN_CODE_DO_TIMEOUT)
                    rt = IDTechComm.sendCommand(command, ref response, true);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header,rt, fwIp);
                    if (fwComm != null)
                    {
                        fwComm.firmwareUpdate = false;
                    }
                    return;
                }
                if (response[4] != (byte)0x00 || response.Length < 13)
                {
                    if (response.Length == 15 || response.Length == 16)
                    {
                        if (response[12] == (byte)0xF0)
                        {
                            rt = (RETURN_CODE)((response[13] << 8) + response[14]);
                        }
                        else
                        {
                            rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                        }
                    }
                    else
                    {
                        rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                    }
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header, rt, fwIp);
                    if (fwComm != null)
                    {
                        fwComm.firmwareUpdate = false;
                    }
                    return;
                }
                else
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header,
                        RETURN_CODE.RETURN_CODE_DO_SUCCESS, fwIp);
                }
            }
            // Sent whether or not a short last block went out. When one did, this repeats that
            // block's success report, with index 6 still holding the last block number.
            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header,
                                RETURN_CODE.RETURN_CODE_DO_SUCCESS, fwIp);
            /* finally send FFE5 */
            command = Common.getByteArray(deviceType + "01E5");
            // FFE5 closes the update. Unlike the blocks, it is sent only once, with no retry on
            // timeout.
            rt = IDTechComm.sendCommand(command, ref response, true, 0x3e8);
            // The reply is decoded only when the send succeeded; the callback below reports the
            // resulting code in either case.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && (response[4] != (byte)0x00 || response.Length < 13))
            {
                if (response.Length == 15 || response.Length == 16)
                {
                    if (response[12] == (byte)0xF0)
                    {
                        rt = (RETURN_CODE)((response[13] << 8) + response[14]);
                    }
                    else
                    {
                        rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                    }
                }
                else
                {
                    rt = RETURN_CODE.RETURN_CODE_DO_FAILURE;
                }
            }
            // The final callback carries the end command's result: the send error, the decoded
            // device code, or success.
            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, cmd_header, rt, fwIp);
            if (fwComm != null)
            {
                fwComm.firmwareUpdate = false;
            }
        }

        /// <summary>
        /// The update itself runs in the background and its outcome arrives through the firmware
        /// callback. The code returned here covers only the connection lookup and the input check.
        /// </summary>
        public static RETURN_CODE device_updateDeviceFirmware(byte[] firmwareData, string ip)
        {
            if (ip != null)
            {
                // A null address is passed on unchanged, while an empty one is replaced by the
                // selected device's address.
                if (ip.Length == 0) { ip = IDT_Device._ip; }
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTED; }

            // The update runs on the instance that classDict returns for the address, so the
            // shared fields are kept per address.
            return classDict(ip)._device_updateDeviceFirmware(firmwareData, ip, comm);
        }
        private RETURN_CODE _device_updateDeviceFirmware(byte[] firmwareData, string ip, IDTechComm comm)
        {
            // Data under 7 bytes is rejected. Any longer array goes to the device in blocks on a
            // background task (version check, blocks, end), as in _device_updateFirmware.
            if (firmwareData == null || firmwareData.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_INCOMPLETE_CERTIFICATE_ERROR;
            }

            // Every command updateFirmware builds begins with this prefix.
            deviceType = "01";
            // The task works on its own copy, so later changes to the caller's array do not reach
            // the blocks being sent.
            firmwareFile = (byte[])firmwareData.Clone();
            fwComm = comm;
            // Returns success as soon as the task is started, without waiting for the device.
            Task.Factory.StartNew(() => { updateFirmware(); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        }
        /// <summary>
        /// Applies the same length check and then starts the same block update. The firmware type
        /// argument is not used in the method body.
        /// </summary>
        private RETURN_CODE _device_updateFirmwareType2(FIRMWARE_TYPE type, byte[] firmwareData, string ip, IDTechComm comm)
        {
            if (firmwareData == null || firmwareData.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_INCOMPLETE_CERTIFICATE_ERROR;
            }
 

            return _device_updateDeviceFirmware(firmwareData, ip, comm);

        }

        /// <summary>
        /// Announces the firmware (name, key blob, data length) to the device and, if the device
        /// accepts, starts the block update. The address is resolved as in
        /// device_updateDeviceFirmware.
        /// </summary>
        public static RETURN_CODE device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0) { ip = IDT_Device._ip; }
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTED; }

            return classDict (ip)._device_updateFirmware(firmwareData, firmwareName, encryptionType, keyBlob, ip, comm);
        }
        private RETURN_CODE _device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob, string ip, IDTechComm comm)
        {
            byte[] response = new byte[4];
            byte[] command = new byte[0];

            // A valid name starts with "1T" and has 9 or 11 characters, and the data must be at
            // least 256 bytes. Anything else is rejected before a command is sent.
            if (firmwareName == null || !firmwareName.StartsWith("1T") || firmwareData == null ||
                firmwareData.Length < 0x100 || (firmwareName.Length != 9 && firmwareName.Length != 11))
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            deviceType = "01";
            // Names beginning "1TE" switch the command prefix to 08, and every later block command
            // then uses that prefix.
            if (firmwareName.StartsWith("1TE"))
            {
                deviceType = "08";
            }
            byte[] firmwareNameBytes = System.Text.Encoding.ASCII.GetBytes(firmwareName);

            // The outer length counts 2 plus the name bytes plus the key blob bytes. For example,
            // a 9-character name with no key blob gives 11, written as 0B 00.
            int tlvLen = 2 + firmwareNameBytes.Length;

            if (keyBlob != null)
            {
                tlvLen = tlvLen + keyBlob.Length;
            }

            // All lengths in this command are written low byte first: two bytes for the outer,
            // name and key lengths, and four bytes for the data length.
            int intLowByte = tlvLen & 0xff;
            int intHighByte = (tlvLen >> 8) & 0xff;

            int intNameLen = firmwareNameBytes.Length & 0xff;
            int intNameLenHigh = (firmwareNameBytes.Length >> 8) & 0xff;

            // The same variable is reused for the key blob length, which is 0 when there is no
            // blob and then written as 00 00.
            tlvLen = 0;
            if (keyBlob != null)
            {
                tlvLen = keyBlob.Length;
            }
            int intKeyLenLow = tlvLen & 0xff;
            int intKeyLenHigh = (tlvLen >> 8) & 0xff;

            String strKeyBlobHex = "";
            if (keyBlob != null)
            {
                strKeyBlobHex = Common.getHexStringFromBytes(keyBlob);
            }

            // For example, 131072 bytes of data are written as 00 00 02 00.
            tlvLen = firmwareData.Length;
            int intDataLenLow = tlvLen & 0xff;
            int intDataLenHigh = (tlvLen >> 8) & 0xff;
            int intDataLenLow2 = (tlvLen >> 16) & 0xff;
            int intDataLenHigh2 = (tlvLen >> 24) & 0xff;

            // Layout: prefix, 11E0, outer length, name length, name bytes, DF2E with the
            // encryption type, the key length and key blob, then 04F2 with the four-byte data
            // length. The firmware data itself is not part of this command.
            command = Common.getByteArray(deviceType + "11E0" + intLowByte.ToString("X2") + intHighByte.ToString("X2") + intNameLen.ToString("X2") + intNameLenHigh.ToString("X2") + Common.getHexStringFromBytes(firmwareNameBytes) + "DF2E" + encryptionType.ToString("X2") + intKeyLenLow.ToString("X2") + intKeyLenHigh.ToString("X2") + strKeyBlobHex + "04F2" + intDataLenLow.ToString("X2") + intDataLenHigh.ToString("X2") + intDataLenLow2.ToString("X2") + intDataLenHigh2.ToString("X2"));
            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }
            // This goes through the connection's executeCommand, unlike the static sendCommand
            // used for the blocks.
            RETURN_CODE result = comm.executeCommand(command, ref response, IDT_Device.debug, IDT_Device.debugOption);
             if ( result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
             {
                 return result;
             }
             else if (response[4] != (byte)0x00 || response.Length < 13)
             {
                 if (response.Length == 15 || response.Length == 16)
                 {
                     if (response[12] == (byte)0xF0)
                     {
                         return (RETURN_CODE)((response[13] << 8) + response[14]);
                     }
                     else
                     {
                         return RETURN_CODE.RETURN_CODE_DO_FAILURE;
                     }
                 }
                 else
                 {
                     return RETURN_CODE.RETURN_CODE_DO_FAILURE;
                 }

             }

            // The block update starts only once the announcement has been accepted. On a rejected
            // announcement the method returns before the shared fields change.
            firmwareFile = new byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);
            fwComm = comm;
            Task.Factory.StartNew(() => { updateFirmware(); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            
            return result;
        }

        public static RETURN_CODE device_getSpectrumProKSN(int type, ref byte[] KSN)
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];

            // The type byte selects which KSN the device returns, for example 01 for AES DUKPT.
            command = Common.getByteArray ("01E3" + type.ToString("X2") );
            command = Common.makeCommand(command);
            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            RETURN_CODE result = IDTechComm.sendCommand( command, ref response, IDT_Device.debug);
            if ( result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return result;
            }
            else if (response[4] != (byte)0x00 || response.Length < 13)
            {
                if (response.Length == 15 || response.Length == 16)
                {
                    if (response[12] == (byte)0xF0)
                    {
                        // A decoded device code is returned through result. KSN keeps the caller's
                        // value.
                        result = (RETURN_CODE)((response[13] << 8) + response[14]);
                    }
                    else
                    {
                        return RETURN_CODE.RETURN_CODE_DO_FAILURE;
                    }
                }
                else
                {
                    return RETURN_CODE.RETURN_CODE_DO_FAILURE;
                }

            }
            else
            {
                // Byte 5 gives the KSN length and the KSN is copied from byte 6. A length of 0
                // leaves an empty array.
                KSN = new byte[response[5]];
                if (KSN.Length != 0)
                {
                    Array.Copy(response, 6, KSN, 0, KSN.Length);

                    if (type == (int)SpectrumProTransactionKSNType.ENCRYPT_AES_DUKPT)
                    {
                        // The transaction counter is made from KSN[7], KSN[8] and the low 5 bits
                        // of KSN[9], then moved into bytes 4 to 6. Example: 34, 12, 23 give the
                        // counter 0x031234. KSN[7] becomes 0x20, KSN[4] gains 0x03, KSN[5] becomes
                        // 0x12 and KSN[6] becomes 0x34, while KSN[8] and KSN[9] stay as they are.
                        int ksnCounter = KSN[7] | KSN[8] << 8 | (KSN[9] & 0x1F) << 16;
                        KSN[7] = (byte)(0xE0 & KSN[7]);
                        KSN[4] = (byte)(KSN[4] | ((byte)(ksnCounter >> 16) & 0x1F));
                        KSN[5] = (byte)((ksnCounter >> 8) & 0xFF);
                        KSN[6] = (byte)(ksnCounter & 0xFF);
                    }
                }
            }

            return result;
        }

        public static RETURN_CODE device_getMAC_KSN(int type, int slot, ref byte[] KSN)
        {
            bool debug = false;
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // Command 01D7 with the type and slot as one byte each. Debug output is always off for
            // this call.
            command = Common.makeCommand(Common.getByteArray("01D7" + type.ToString("X2") + slot.ToString("X2")));

            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            RETURN_CODE result = IDTechComm.sendCommand ( command, ref response, debug);
            // As for the KSN above: status at byte 4, length at byte 5, the KSN from byte 6.
            if (result == RETURN_CODE.RETURN_CODE_DO_SUCCESS && response[4] == 0x00)
            {
                // KSN is replaced only when the send succeeds and the status is 00. Otherwise it
                // keeps the caller's value and the send result is returned as it is.
                KSN = new byte[response[5]];
                Array.Copy(response, 6, KSN, 0, KSN.Length);
            }

            return result;
        }

        public static RETURN_CODE device_getDRS(ref byte[] codeDRS)
        {
            bool debug = false;
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // Works like device_getMAC_KSN with command 01D8: codeDRS changes only on a reply with
            // status 00.
            command = Common.makeCommand(Common.getByteArray("01D8"));

            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, debug);
            // Status at byte 4, length at byte 5, the DRS code from byte 6.
            if (result == RETURN_CODE.RETURN_CODE_DO_SUCCESS && response[4] == 0x00)
            {
                codeDRS = new byte[response[5]];
                Array.Copy(response, 6, codeDRS, 0, codeDRS.Length);
            }

            return result;
        }

        /// <summary>
        /// Returns one byte array per AID entry the device reports. response is replaced only when
        /// the reply holds at least one TLV group, and only groups that contain an AID with a
        /// version make it in.
        /// </summary>
        public static RETURN_CODE device_retrieveAIDList(ref byte[][] response)
        {
            byte[] resp = new byte[0];
            byte[] command = new byte[0];
            command = Common.makeCommand(Common.getByteArray("01D9"));
            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            RETURN_CODE result = IDTechComm.sendCommand(command, 
                ref resp, IDT_Device.debug, IDT_Device.debugOption);
            if (result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return (result);
            }
            // A reply of a single zero byte counts as an application failure.
            if (resp.Length == 1 && resp[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_APP_IS_FAILURE;
            }
            // When either of the first two bytes is zero, the reply is taken as shifted by one
            // byte, and every index below is offset by 1.
            int tlvOffset = 0;
            if (resp.Length > 1)
                if (resp[0] == 0 || resp[1] == 0)
                    tlvOffset = 1;

            if (resp != null && resp.Length > (4 + tlvOffset) && resp[4 + tlvOffset] != 0)
            {

                // A nonzero status byte is mapped to an error code from the two bytes that follow
                // it.
                return Common.getIDGError(resp[5 + tlvOffset], resp[6 + tlvOffset]);
            }

            // The TLV data starts at byte 6 and drops the last two bytes of the reply. For
            // example, a 30-byte reply with no offset gives 22 bytes, from index 6 to 27.
            byte[] dataFFE4 = new byte[resp.Length - 8 - tlvOffset];
            System.Array.Copy(resp, 6 + tlvOffset, dataFFE4, 0, dataFFE4.Length);

            var dicTLVTags = Common.processTLVByFFE4(dataFFE4);
            if (dicTLVTags.Count() > 0)
            {
                // Sized for every group first, then trimmed to the entries actually filled.
                response = new byte[dicTLVTags.Count()][];
                int count = 0;
                foreach (var tlvTag in dicTLVTags)
                {
				    Dictionary<string, string> innerTags = null;
				    if (tlvTag.TryGetValue ("9F06_AID", out innerTags)) {
                        string tag_5F2A = null;
                        string tag_9F09 = null;
                        if (innerTags.TryGetValue("9F09_APP_VERSION", out tag_9F09))
                        {
                                // Tag lengths are half the hex string length, so an AID of 14 hex
                                // digits gets length 07.
                                bool gotTag = innerTags.TryGetValue ("5F2A_TRANS_CURRENCY_CODE", out tag_5F2A);
                                string tag_9F06 = innerTags["9F06_AID"];
                                // Each entry is laid out as 0F, then 9F06 with the AID, 5F2A with
                                // the currency code when there is one, and 9F09 with the version,
                                // each tag with its length. An AID with no version tag is skipped.
                                response[count++] = Common.getByteArray ("0F" + "9F06" + (tag_9F06.Length / 2).ToString("X2") + tag_9F06 + (gotTag ? "5F2A" + (tag_5F2A.Length / 2).ToString("X2") + tag_5F2A : "") + "9F09" + (tag_9F09.Length / 2).ToString("X2") + tag_9F09);
                        }
				    }
                }
                // Copying through newArray shrinks response to exactly count entries, dropping the
                // slots left null for skipped groups.
                var newArray = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    newArray[i] = response[i];
                }
                response = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    response[i] = newArray[i];
                }
            }

            return result;
        }

        public static RETURN_CODE device_selfCheck()
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // Command 01DA. Only the send result is returned, and the reply is not read.
            command = Common.makeCommand(Common.getByteArray("01DA"));

            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            return IDTechComm.sendCommand(command, ref response, IDT_Device.debug, IDT_Device.debugOption);
        }
        public static RETURN_CODE device_verifyBackdoorKey()
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // Command 01DB. As with the self check, the result is the send result alone.
            command = Common.makeCommand(Common.getByteArray("01DB"));

            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            return IDTechComm.sendCommand(command, ref response, IDT_Device.debug);
        }

        public static RETURN_CODE device_getNonce(byte[] hostnonce, ref byte[] devicenonce)
        {
            byte[] response = new byte[0];
            byte[] command = new byte[0];
            // The host nonce is appended as hex after 01D6. This command is not passed through
            // Common.makeCommand, unlike the others here.
            command = Common.getByteArray("01D6" + Common.getHexStringFromBytes(hostnonce));
            if (command.Length < 7)
            {
                return RETURN_CODE.RETURN_CODE_REQ_PARAM_INVALID;
            }

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, IDT_Device.debug);
            if (result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return result;
            }
            else if (response[4] != (byte)0x00 || response.Length < 56)
            {
                if (response.Length == 15 || response.Length == 16)
                {
                    if (response[12] == (byte)0xF0)
                    {
                        // A decoded device code is returned through result, and devicenonce keeps
                        // the caller's value.
                        result = (RETURN_CODE)((response[13] << 8) + response[14]);
                    }
                    else
                    {
                        return RETURN_CODE.RETURN_CODE_DO_FAILURE;
                    }
                }
                else
                {
                    return RETURN_CODE.RETURN_CODE_DO_FAILURE;
                }
            }
            else
            {
                // The device nonce is the 32 bytes starting at offset 24 of the reply.
                devicenonce = new byte[32];
                Array.Copy(response, 24, devicenonce, 0, 32);

            }

            return result;
        }

        /// <summary>
        /// Reads the device's certificate (command 1A86000102): status at byte 4, the certificate
        /// length little-endian at bytes 5 and 6, the certificate from byte 7. The signature is
        /// left as it is.
        /// </summary>
        private static RETURN_CODE GetDeviceCert(ref byte[] certificate, ref byte[] signature)
        {
            byte[] response = new byte[0];
            byte[] command = Common.getByteArray("1A86000102");

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, IDT_Device.debug);
            if (result != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return result;
            }
            if (response.Length < 7 || response[4] != (byte)0x00)
            {
                if ((response.Length == 15 || response.Length == 16) && response[12] == (byte)0xF0)
                {
                    return (RETURN_CODE)((response[13] << 8) + response[14]);
                }
                return RETURN_CODE.RETURN_CODE_DO_FAILURE;
            }

            // The length bytes 20 and 03 give 0x20 + 0x03*256 = 800.
            int certLength = response[5] + response[6] * 256;
            // Fails rather than copying when the stated length runs past the end of the reply.
            if (7 + certLength > response.Length)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAILURE;
            }
            certificate = new byte[certLength];
            Array.Copy(response, 7, certificate, 0, certLength);
            return result;
        }

        /// <summary>
        /// Fetches the URL with WebClient.DownloadString, an HTTP GET, and returns the body as
        /// text. Exceptions from the request reach the caller.
        /// </summary>
        private static string postURL(string url)
        {
            WebClient client = new WebClient();
            return client.DownloadString(url);
        }

        public static RETURN_CODE device_SymmetricRKI()
        {

            // The code always returns INVALID_COMMAND.
            return RETURN_CODE.RETURN_CODE_INVALID_COMMAND;

        }
        /// <summary>
        /// Runs remote key injection end to end and reports every outcome, including exceptions,
        /// through the RKI callback. The flow is: read the serial number (with one retry), read the
        /// device certificate, then pass both to RKIWeb.API.ProcessRKIPKI.
        /// </summary>
        public static void device_startRKI_PKI_Task()
        {
            try
            {
                string deviceSerialNum = "";
                string storeInfoJSON = WindowsIdentity.GetCurrent().Name;
                string responseString = "";
                String _ip = IDT_Device._ip;
                
                IDTechComm comm = IDTechComm.currentComm(_ip);

                // The first callback, with empty data and NOT_READY, reports that the process has
                // started.
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(responseString), RETURN_CODE.RETURN_CODE_NOT_READY, _ip);
                // rkiUpdate is set only for the duration of each serial number read and cleared
                // right after it.
                if (comm != null) { comm.rkiUpdate = true; }

                RETURN_CODE returncode = IDT_Device.SharedController.config_getSerialNumber(ref deviceSerialNum, "");
                if (comm != null) { comm.rkiUpdate = false; }
                
                // A failed read or an empty serial number triggers one more read. A second failure
                // ends the process with MISSING_RESPONSE_DATA.
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS || deviceSerialNum == null || deviceSerialNum.Length == 0)
                {
                    if (comm != null) { comm.rkiUpdate = true; }

                    RETURN_CODE retryReturncode = IDT_Device.SharedController.config_getSerialNumber(ref deviceSerialNum, "");
                    if (comm != null) { comm.rkiUpdate = false; }

                    if (retryReturncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS || deviceSerialNum == null
                            || deviceSerialNum.Length == 0)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_ERR_REGISTRATION_MISSING_RESPONSE_DATA, _ip);
                        return;
                    
                    }
                }

                XML rkixmlService = new XML();

                byte[] certificate = null;
                byte[] signature = null;
                // Only the certificate is used. signature is passed in as null and GetDeviceCert
                // does not set it.
                RETURN_CODE certReturncode = GetDeviceCert(ref certificate, ref signature);
                if (certReturncode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    // Both a failed read and an empty certificate end with RKI_UNKNOWN and no
                    // data.
                    if (certificate.Length == 0)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_ERR_RKI_UNKNOWN, _ip);
                        return;
                    }
                }
                else
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_ERR_RKI_UNKNOWN, _ip);
                    return;
                }

                String regType = "";
                String regResposeData = "";

                int attempts = 0;
                
                // The body runs once: every path through it returns or breaks.
                while (attempts == 0)
                {
                    // regType and regResposeData are filled by the call and decide the callback
                    // below.
                    RKIWeb.API.ProcessRKIPKI(IDT_Device.getProtocolType(), deviceSerialNum, certificate, ref regType, ref regResposeData);

                    // The server's reply type decides the callback. "Abort" and "Error" map to
                    // distinct codes, and any other type is success; each passes on the response
                    // data.
                    if (regType == "Abort")
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(regResposeData), RETURN_CODE.RETURN_CODE_ERR_REGISTRATION_GENERAL_FAILURE, _ip);
                        return;
                    }

                    if (regType == "Error")
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(regResposeData), RETURN_CODE.RETURN_CODE_ERR_RKI_UNKNOWN, _ip);
                        return;
                    }

                    attempts = 2;
                
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(regResposeData), RETURN_CODE.RETURN_CODE_DO_SUCCESS, _ip);
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the process, with the exception text as ASCII data and
                // RKI_UNKNOWN as the code.
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(ex.ToString()), RETURN_CODE.RETURN_CODE_ERR_RKI_UNKNOWN, IDT_Device._ip);
            }
        }
        
    }

    /// <summary>The KSN types device_getSpectrumProKSN takes: the byte sent after 01 E3.</summary>
    public enum SpectrumProTransactionKSNType
    {
        /// <summary>
        /// Sent as 01. For this type device_getSpectrumProKSN moves the counter bits into bytes 4
        /// to 6.
        /// </summary>
        ENCRYPT_AES_DUKPT = 1,
    }
}
