/*
 * Wraps the EMV configuration and transaction commands of an IDTechSDK reader as static methods,
 * most of which return a RETURN_CODE. A typical method checks its arguments, builds a command
 * frame, sends it with IDTechComm.sendCommand and decodes the reply into ref parameters. The frame
 * comes from a fixed hex string, from Common.makeCommand, or from
 * IDT_Device.SharedController.commandLength. Replies are read in one of two layouts: a status byte
 * at offset 4 with data from offset 7, or a 4- or 6-byte header whose status goes through
 * Common.getIDGError. The transaction calls share state through IDT_Device fields and the current
 * IDTechComm: start or activate stores the timeout and forceOnline flag and raises processingEMV,
 * and authenticate and complete reuse that state. The callback responders inject or write replies
 * while a transaction runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using IDTechSDK;

namespace SpectrumPro_emv
{
    /// <summary>
    /// Holds only static members, so every caller shares emvStart and the device state read from
    /// IDT_Device and IDTechComm; no instance state exists to isolate one transaction from another.
    /// </summary>
    class IDTech_emv
    {
        /// <summary>
        /// Time of the most recent successful send of a start, activate, authenticate or complete
        /// command. It is written only after sendCommand reports success, so a failed send leaves
        /// the earlier time in place.
        /// </summary>
        private static DateTime emvStart;

        /// <summary>
        /// Retrieves the DLL version string.
        /// </summary>
        /// <returns></returns>
        public static string DLL_Version()
        {
            string name = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0} {1}", name, version);
        }

        /// <summary>
        /// Retrieves the Terminal ID value stored on the device.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getTerminalID(ref string response)
        {
            // The 1024-byte array is only a starting buffer. It is passed by ref to sendCommand,
            // so the lengths tested below belong to whatever buffer the call leaves behind. That
            // is why the failure branch can compare against 1034–1036, which a 1024-byte array
            // could never match.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // The command is a fixed, already framed byte sequence. The length guard only catches
            // a conversion that produced fewer bytes than a frame needs.
            cmdBuffer = Common.getByteArray("7E00017C7E");
            if (cmdBuffer.Length < 4)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            // Any non-success code from the transport is handed back unchanged, and the reply is
            // not looked at.
            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // A zero status byte at offset 4 marks success. Only byte 5 is used as the data
                // length (byte 6 is skipped), and the data starts at offset 7; for example byte 5
                // = 8 copies offsets 7 through 14.
                byte[] buffer = new byte[responseBuffer[5]];

                Array.Copy(responseBuffer, 5 + 2, buffer, 0, buffer.Length);

                // Decoded as UTF-8 here, while the kernel version read uses ASCII; for plain ASCII
                // bytes both give the same text.
                response = System.Text.Encoding.UTF8.GetString(buffer);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                // A device error is reported only when the reply is 1034–1036 bytes long and byte
                // 2 is 0xFF. Bytes 3 and 4 then form a big-endian code: 0x12 and 0x34 give 0x1234
                // (4660), which is cast straight to RETURN_CODE.
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            // Any other non-zero status, or an error reply of another length, is folded into
            // NOT_READY, so the device's own code is lost in that case.
            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the kernel check value stored on the device. The check value can be used to verify the stored EMV configuration values are valid.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
        {
            // Starts at 258 bytes. The failure branch below tests 260–262, lengths that only a
            // buffer replaced by sendCommand can have.
            byte[] responseBuffer = new byte[258];

            byte[] cmdBuffer = new byte[1024];

            // 7E000200E1010067217E
            cmdBuffer = Common.getByteArray("7E000200E1010067217E");
            // Guards against the fixed frame converting to fewer than its 10 bytes.
            if (cmdBuffer.Length < 10)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // The check value length is a 2-byte little-endian value at bytes 5–6, and the
                // check value starts at byte 7.
                int i = 5 + 2;

                // Example: bytes 5–6 of 0x10 0x00 give a 16-byte check value copied from offsets 7
                // through 22. getHexStringFromBytes then turns it into hex text for the caller.
                byte[] buffer = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];

                // A hand-written copy loop that does what Array.Copy does elsewhere. A stated
                // length running past the end of the reply raises IndexOutOfRangeException.
                for (int x = 0; x < buffer.Length; x++)
                    buffer[x] = responseBuffer[x + i];

                response = Common.getHexStringFromBytes(buffer);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 262 || responseBuffer.Length == 261 || responseBuffer.Length == 260)
            {
                // Same error decoding as the terminal ID read, only matched to the lengths above
                // the 258-byte starting size.
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the configuration check value that was produced by the EMV parameter file.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
        {
            // Same request and reply handling as the kernel check value; only the fixed frame
            // differs.
            byte[] responseBuffer = new byte[258];

            byte[] cmdBuffer = new byte[1024];

            // 7E000200E102015621
            cmdBuffer = Common.getByteArray("7E000200E102015621");
            if (cmdBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                int i = 5 + 2;

                // Two-byte little-endian length: 0x02 0x01 gives 2 + 1 × 256 = 258 bytes of check
                // value from offset 7.
                byte[] buffer = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];

                for (int x = 0; x < buffer.Length; x++)
                    buffer[x] = responseBuffer[x + i];

                // The value is returned as hex text rather than raw bytes, so callers compare
                // check values as strings.
                response = Common.getHexStringFromBytes(buffer);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 262 || responseBuffer.Length == 261 || responseBuffer.Length == 260)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the firmware version of the EMV kernel.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
        {
            // Reply layout matches the terminal ID read: status at offset 4, a one-byte length at
            // offset 5, text from offset 7.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // E3010000
            cmdBuffer = Common.getByteArray("7E0002E3010000BA7E");
            if (cmdBuffer.Length < 4)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // Only byte 5 gives the length. The version text starting at offset 7 is decoded
                // as ASCII, so any byte above 0x7F comes out as '?'.
                byte[] buffer = new byte[responseBuffer[5]];

                Array.Copy(responseBuffer, 5 + 2, buffer, 0, buffer.Length);

                response = System.Text.Encoding.ASCII.GetString(buffer);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Removes a single AID from the EMV configuration store.
        /// </summary>
        /// <param name="AID"></param>
        /// <returns></returns>
        static RETURN_CODE ctls_removeApplicationData(byte[] AID)
        {
            // A null AID gives NG_EMPTY and an empty one NG_INCORRECT_INPUT, both checked before
            // any I/O.
            if (AID == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 5)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // A 4-byte reply with zero at byte 2 is read as the device not supporting the command,
            // and no further checks are made.
            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            // The reply header is normally 4 bytes. When byte 4 is 0x42 or 0x82 and byte 5 is 0x83
            // or 0xE3, it is taken as 6 bytes, which shifts every later offset by two.
            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            // With a 4-byte header the status is byte 6 and the detail byte 9; with a 6-byte
            // header they are bytes 8 and 11. A non-zero status passes byte 4 and the detail byte
            // to Common.getIDGError, whose code is returned.
            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes a single application ID (AID) entry from the EMV configuration store.
        /// </summary>
        /// <param name="AID"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_removeApplicationData(byte[] AID)
        {
            // Null and empty AIDs are rejected with different codes before anything is sent.
            if (AID == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E305
            byte[] _data = Common.getByteArray("E305");

            // The AID goes out as a one-byte length followed by its bytes: a 7-byte AID becomes
            // "07" then its 14 hex digits, which are turned back into 8 bytes.
            byte[] _tags = Common.getByteArray(AID.Length.ToString("X2") + "" + Common.getHexStringFromBytes(AID));

            // commandLength receives the two command bytes and the data and fills cmdBuffer
            // through ref with the frame that is sent next.
            int length = IDT_Device.SharedController.commandLength(_data, _tags, ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    // Only a non-zero status reaches here. The device's code is used when the
                    // reply is 1034–1036 bytes with 0xFF at byte 2.
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                // A non-zero status that is not a full error reply becomes NOT_READY.
                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            // Success needs only a zero status byte at offset 4; no reply data is read for a
            // removal.
            return rt;
        }

        /// <summary>
        /// Removes a single entry from the CA public key configuration store.
        /// </summary>
        /// <param name="capk"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_removeCAPKIDG(byte[] capk)
        {
            // The key identifier must be exactly 6 bytes. Null gives NG_EMPTY, and any other
            // length gives RETURN_CODE_DO, before any I/O.
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (capk.Length != 6)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E343
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("E343"), capk, ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // From here the reply is read with the IDG layout: unsupported check, 4- or 6-byte
            // header, then the status byte.
            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes a single certification authority public key entry from the EMV configuration store.
        /// </summary>
        /// <param name="capk"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_removeCAPK(byte[] capk)
        {
            // Only null and empty identifiers are rejected. The bytes are passed to commandLength
            // as given, without a length prefix.
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (capk.Length == 0)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E341
            byte[] _data = Common.getByteArray("E341");

            // The two command bytes and the identifier are framed into cmdBuffer; the reply uses
            // the status-at-offset-4 layout.
            int length = IDT_Device.SharedController.commandLength(_data, capk, ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Removes a certificate revocation list (CRL) entry from the EMV configuration store.
        /// </summary>
        /// <param name="crlList"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_removeCRL(byte[] crlList)
        {
            // Null gives NG_EMPTY and an empty list gives RETURN_CODE_DO, so the two cases can be
            // told apart.
            if (crlList == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (crlList.Length == 0)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            byte[] data = Common.getByteArray("E302");
            // Like the AID removal, the entry is sent as a one-byte length and its bytes; a
            // 10-byte entry gives "0A" followed by 20 hex digits.
            byte[] tags = Common.getByteArray(crlList.Length.ToString("X2") + "" + Common.getHexStringFromBytes(crlList));

            int length = IDT_Device.SharedController.commandLength(data, tags, ref cmdBuffer);

            if (cmdBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Removes all entries from the CRL configuration store.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeAllCRL()
        {
            // A fixed, complete frame with no parameters. Only the status byte of the reply is
            // checked, and no data is returned.
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            cmdBuffer = Common.getByteArray("7E0002E30800061C7E");
            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Removes the transaction amount log stored on the device.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeTransactionAmountLog()
        {
            // This command is framed with two command bytes and two zero data bytes. Its reply is
            // read with the IDG layout rather than the status-at-offset-4 layout.
            byte[] responseBuffer = new byte[258];

            byte[] cmdBuffer = new byte[1024];

            // 1115
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("1115"), Common.getByteArray("0000"), ref cmdBuffer);

            if (cmdBuffer.Length < 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // IDG reply handling as in ctls_removeApplicationData: unsupported check, header size,
            // then the status at offset 2 + size.
            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes the terminal data stored on the device.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeTerminalData()
        {
            // Another fixed frame without parameters; success again means only a zero status byte
            // at offset 4.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            cmdBuffer = Common.getByteArray("7E0002E30E000881FE7E");
            if (cmdBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Removes all entries from the CA public key configuration store.
        /// </summary>
        /// <returns></returns>
        static RETURN_CODE emv_removeAllCAPKIDG()
        {
            // Uses the IDG reply layout; nothing is returned but the code.
            byte[] responseBuffer = new byte[256];
            // Byte 4 is seeded with 0xFF before the send. If the buffer comes back untouched, that
            // value matches neither header test, so the 4-byte header is kept.
            responseBuffer[4] = (byte)0xFF;

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes all entries from the CA public key configuration store.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeAllCAPK()
        {
            // Clears every CA public key entry with one fixed frame; the reply is read in the
            // status-at-offset-4 layout.
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // Written as two joined literals, but it is a single fixed frame.
            cmdBuffer = Common.getByteArray("7E0002E34000C260" + "7E");
            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Removes all entries from the EMV application identifier (AID) configuration store.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeAllApplicationData()
        {
            // Removes every AID entry with a fixed frame. A 1024-byte starting buffer leaves room
            // for a larger error reply.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            cmdBuffer = Common.getByteArray("7E0002E30D00F8687E");
            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Retrieves a list of the AIDs in the EMV application config store.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        static RETURN_CODE emv_retrieveAIDListIDG(ref byte[][] response)
        {
            // Builds, from a TLV reply, one command byte array per stored AID, returned through
            // response.
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, 0, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Everything after the 7 + size header bytes is the TLV list. With size 4 and a
            // 40-byte reply, 29 bytes are copied from offset 11.
            byte[] tempBuffer = new byte[responseBuffer.Length - 7 - size];
            Array.Copy(responseBuffer, 7 + size, tempBuffer, 0, tempBuffer.Length);

            // processTLVByFFE4 returns one dictionary per record, keyed by container tag and then
            // by child tag, with values held as hex strings.
            Dictionary<string, Dictionary<string, string>>[] tagCollection = Common.processTLVByFFE4(tempBuffer);
            if (tagCollection.Count() > 0)
            {
                // Sized for every record. Records that are skipped leave null slots, which the
                // trimming step below removes.
                response = new byte[tagCollection.Count()][];
                int ctr = 0;
                foreach (Dictionary<string, Dictionary<string, string>> tag in tagCollection)
                {
                    Dictionary<string, string> childTag = null;
                    if (tag.TryGetValue("FFE4", out childTag))
                    {
                        string value = null;
                        if (childTag.TryGetValue("00", out value))
                        {
                            if (value == null)
                                value = "";

                            // Only records whose "00" child parses as hex 5 are kept; a value "05"
                            // qualifies. A null value is changed to "" first.
                            if (Convert.ToInt32(value, 16) == 5)
                            {
                                string aid = null;
                                if (childTag.TryGetValue("20", out aid))
                                {
                                    // If "04" is missing, TryGetValue sets value to null, and the
                                    // string concatenation below treats null as empty.
                                    childTag.TryGetValue("04", out value);

                                    // Each kept record becomes a byte array of a fixed prefix, the
                                    // "04" value, "01" and the AID. Byte 4 is then set to the AID
                                    // byte count, half its hex length, so a 14-digit AID writes 7.
                                    byte[] command = Common.getByteArray("7E0002E3020105" + value + "01" + aid);
                                    command[4] = (byte)(aid.Length / 2);
                                    response[ctr++] = command;
                                }
                            }
                        }

                    }
                }

                // The two copy passes cut response down to exactly ctr entries. With 5 records of
                // which 3 qualify, the result holds those 3 arrays in record order.
                byte[][] tempResponse = new byte[ctr][];
                for (int i = 0; i < ctr; i++)
                    tempResponse[i] = response[i];

                response = new byte[ctr][];
                for (int i = 0; i < ctr; i++)
                    response[i] = tempResponse[i];
            }

            // When no records were parsed, response is left exactly as the caller passed it.
            return rt;
        }

        /// <summary>
        /// Retrieves a list of the AIDs in the EMV application config store.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
        {
            // Starts at 2048 bytes because the reply carries every AID in the store.
            byte[] responseBuffer = new byte[2048];

            byte[] cmdBuffer = new byte[1024];

            // 7E0002E4020000
            cmdBuffer = Common.getByteArray("7E0002E4020000377E");
            if (cmdBuffer.Length < 5)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // Byte 5 is the number of AIDs and the entries begin at offset 7. For example 02,
                // then 05 and five bytes, then 07 and seven bytes, yield two arrays of 5 and 7
                // bytes.
                response = new byte[responseBuffer[5]][];

                int index = 5 + 2;

                // Each AID follows as its one-byte length, then its bytes.
                for (int i = 0; i < responseBuffer[5]; i++)
                {
                    // index moves past each length byte and then past its AID bytes, so the next
                    // entry always starts right after the previous one.
                    response[i] = new byte[responseBuffer[index++]];

                    for (int x = 0; x < response[i].Length; x++)
                    {
                        response[i][x] = responseBuffer[index++];
                    }
                }

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the requested tags of the last transaction result.
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="tlv"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
        {
            // The tags to fetch must be non-null and non-empty; the two cases return different
            // codes.
            if (tags == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (tags.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // The parameter length is the tag bytes plus 3. For 3 tag bytes it is 6 and the tag
            // length byte is 3, so the command reads E8 02 06 03 followed by the tags.
            int paramLength = tags.Length + 3;

            // makeCommand wraps the bare command and parameters into a frame; anything under 11
            // bytes counts as a failed build.
            cmdBuffer = Common.makeCommand(Common.getByteArray("E802" + paramLength.ToString("X2") + "" + tags.Length.ToString("X2") + "" + Common.getHexStringFromBytes(tags)));
            if (cmdBuffer.Length < 11)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            byte[] tempBuffer = null;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // The TLV length is a 2-byte little-endian value at bytes 5–6, and the TLV starts
                // at byte 7.
                tempBuffer = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];
                Array.Copy(responseBuffer, 5 + 2, tempBuffer, 0, tempBuffer.Length);
            }
            else
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            // A new IDTTransactionData replaces the caller's object only once the reply succeeds;
            // the failure paths above leave tlv untouched.
            tlv = new IDTTransactionData();
            if (tempBuffer == null)
                return rt;

            // Fire notifications for user with values
            Common.processTLVStream(tempBuffer, ref tlv, false);

            // After parsing, the raw reply and the TLV copy are both zeroed so the card data is
            // not left in these arrays; tlv keeps the parsed result.
            Array.Clear(responseBuffer, 0, responseBuffer.Length);
            Array.Clear(tempBuffer, 0, tempBuffer.Length);

            return rt;
        }

        /// <summary>
        /// Sets the EMV application data for the given application name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="tlv"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            // Both the application name and the TLV must be present and non-empty.
            if (name == null || tlv == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (name.Length == 0 || tlv.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // The TLV is parsed only to check that it is well formed and to count its tags. The
            // original bytes, not the dictionary, are what is sent. A null result gives
            // INCORRECT_TLV, and no tags gives NG_EMPTY_VALUE.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv);
            if (dict == null)
                return RETURN_CODE.RETURN_CODE_INCORRECT_TLV;

            if (dict.Count == 0)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY_VALUE;

            byte[] tempCommand = Common.getByteArray("E3030000");
            // Parameters are the name length, the name, the tag count and the raw TLV. A 4-byte
            // name and 3 tags give "04", the name, "03", then the TLV.
            byte[] data = Common.getByteArray(name.Length.ToString("X2") + "" + Common.getHexStringFromBytes(name) + dict.Count.ToString("X2") + "" + Common.getHexStringFromBytes(tlv));

            int length = IDT_Device.SharedController.commandLength(tempCommand, data, ref cmdBuffer);

            if (cmdBuffer.Length < 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, 0, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Sets the terminal ID value stored on the device.
        /// </summary>
        /// <param name="terminalID"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setTerminalID(string terminalID)
        {
            // A null ID gives NG_EMPTY; the length rule below gives DO_FAIL_INPUT.
            if (terminalID == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            // The terminal ID (EMV tag 9F1C) must be exactly 8 characters. It is sent as ASCII.
            if (terminalID.Length != 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E306
            byte[] data = Common.getByteArray("E306");
            // Encoding.ASCII writes one byte for each ordinary character and turns non-ASCII
            // characters into '?'.
            byte[] tags = System.Text.Encoding.ASCII.GetBytes(terminalID);

            int length = IDT_Device.SharedController.commandLength(data, tags, ref cmdBuffer);
            if (cmdBuffer.Length < 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Gets the terminal major configuration. This data field is used to configure minor 
        /// behvaior of the EMV application. Each configuration has a default.
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getTerminalMajorConfiguration(ref int configuration)
        {
            // Reads one setting digit; the reply uses the status-at-offset-4 layout.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // 7E000200E60001618D7E
            cmdBuffer = Common.getByteArray("7E000200E60001618D7E");
            if (cmdBuffer.Length < 10)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // The configuration comes back as an ASCII digit at byte 7. For example, '3' (0x33) gives 3.
                configuration = responseBuffer[7] - 0x30;

                // Only the single byte at offset 7 is read. A non-digit byte gives a value outside
                // 0–9, for example a negative number for bytes below 0x30.
                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Sets the terminal major configuration. This data field is used to configure minor 
        /// behvaior of the EMV application. Each configuration has a default.
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
        {
            // Only 0–9 are accepted because the value travels as one ASCII digit.
            if (configuration < 0 || configuration > 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT;

            byte[] responseBuffer = new byte[256];
            responseBuffer[0] = (byte)configuration;

            byte[] cmdBuffer = new byte[1024];

            // 7E000200E6010199567E
            byte[] data = Common.getByteArray("E601");
            // Data is 0x01 then the ASCII digit: configuration 5 sends 0x01 0x35.
            byte[] tags = (new byte[2] { 0x01, (byte)(0x30 + configuration) });

            int length = IDT_Device.SharedController.commandLength(data, tags, ref cmdBuffer);

            if (cmdBuffer.Length < 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Removes all entries from the CRL configuration store.
        /// </summary>
        /// <returns></returns>
        static RETURN_CODE emv_removeAllCRLIDG()
        {
            // The reply is read with the IDG layout; nothing is returned but the code.
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes a certificate revocation list (CRL) entry from the EMV configuration store.
        /// </summary>
        /// <param name="crl"></param>
        /// <returns></returns>
        static RETURN_CODE emv_removeCRLIDG(byte[] crl)
        {
            // A null entry gives NG_EMPTY.
            if (crl == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            // Entries of 4 or 10 bytes are accepted; any other length returns RETURN_CODE_DO.
            if (crl.Length != 4 && crl.Length != 10)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Sets an exception file entry that is used during a transaction to validate the file hash value.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setException(byte[] exception)
        {
            // An exception entry must be exactly 16 bytes and is passed to commandLength as the
            // whole data field. Null and wrong-length input return different codes.
            if (exception == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (exception.Length != 16)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E350
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("E350"), exception, ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes an entry from the file hash exception list.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_removeException(byte[] exception)
        {
            // Takes the same 16-byte entry format that emv_setException adds.
            if (exception == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (exception.Length != 16)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E351
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("E351"), exception, ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Removes all entries from the file hash exception list.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeAllExceptions()
        {
            // An empty data array gives a command with no parameters; the reply is read with the
            // IDG layout.
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E352
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("E352"), new byte[0], ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Loads a certificate revocation list (CRL) entry into the configuration store.
        /// </summary>
        /// <param name="crl"></param>
        /// <returns></returns>
        static RETURN_CODE emv_setCRLIDG(byte[] crl)
        {
            // Only 10-byte CRL entries are accepted here; removal accepts 4 or 10.
            if (crl == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (crl.Length != 10)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Retrieves a list of exceptions set on the device.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveExceptionList(ref byte[] list)
        {
            // Reads the exception entries as one byte array with the IDG layout and a second
            // status check.
            byte[] responseBuffer = new byte[1024];
            // Byte 4 is seeded with 0xFF, so an untouched buffer keeps the 4-byte header and is
            // not read as a 6-byte one.
            responseBuffer[4] = (byte)0xFF;

            byte[] cmdBuffer = new byte[1024];

            // E353
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("E353"), new byte[0], ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Succesful?
            if (responseBuffer[4 + size] != 0)
            {
                // A second status byte at offset 4 + size (byte 8 with a 4-byte header) is also
                // checked. When non-zero, the two bytes after it go to getIDGError.
                return Common.getIDGError(responseBuffer[5 + size], responseBuffer[6 + size]);
            }

            // Data exists only when the reply is longer than 7 + size bytes. Otherwise list keeps
            // the caller's value and success is still returned.
            if (responseBuffer.Length > (5 + size) + 2)
            {
                // The list is everything from offset 7 + size to the end. With a 6-byte header and
                // a 30-byte reply, that is 17 bytes from offset 13.
                list = new byte[responseBuffer.Length - (7 + size)];
                Array.Copy(responseBuffer, 6 + size + 1, list, 0, list.Length);
            }

            return rt;
        }

        /// <summary>
        /// Retrieves the certificate revocation list (CRL) entry from the EMV configuration store.
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        static RETURN_CODE emv_retrieveCRLListIDG(ref byte[] record)
        {
            // Reads with the IDG layout and returns the bytes after the header.
            byte[] responseBuffer = new byte[1024];
            responseBuffer[4] = (byte)0xFF;

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Succesful?
            if (responseBuffer.Length > (5 + size) + 2)
            {
                // The record runs from offset 7 + size to the end of the reply. A reply with
                // nothing after the header leaves record as the caller passed it.
                record = new byte[responseBuffer.Length - (7 + size)];
                Array.Copy(responseBuffer, 6 + size + 1, record, 0, record.Length);
            }

            return rt;
        }

        /// <summary>
        /// Retrieves the oldest transaction log record.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="remaining"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getTransactionLogRecord(ref byte[] record, ref int remaining)
        {
            // Fetches one log record and the count carried at its start.
            byte[] responseBuffer = new byte[1024];
            // Bytes 4 and 5 are seeded with 0xFF, and 0xFF matches neither header test, so an
            // untouched buffer is read with the 4-byte header.
            responseBuffer[4] = (byte)0xFF;
            responseBuffer[5] = (byte)0xFF;

            byte[] cmdBuffer = new byte[1024];

            // 1112
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("1112"), new byte[0], ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // remaining is reset before parsing, so a reply without data reports 0.
            remaining = 0;

            if (responseBuffer.Length > (5 + size) + 2)
            {
                // The record runs from 7 plus the header size to the end of the reply.
                record = new byte[responseBuffer.Length - (7 + size)];
                Array.Copy(responseBuffer, 6 + size + 1, record, 0, record.Length);

                // remaining is the first four bytes of the record, read little-endian: 03 00 00 00
                // gives 3, and 00 01 00 00 gives 256. The record array still includes those four
                // bytes.
                remaining = responseBuffer[6 + size + 1] + (responseBuffer[7 + size + 1] * 0x100) + (responseBuffer[8 + size + 1] * 0x10000) + (responseBuffer[9 + size + 1] * 0x1000000);
            }

            return rt;
        }

        /// <summary>
        /// Retrieves the status of the certificate revication list.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getCRLStatus(ref byte[] status)
        {
            // Returns the raw status bytes after the IDG header for the caller to decode.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // E30B
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("E30B"), new byte[0], ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Unlike the list reads, this copy has no length test, so a reply of exactly 7 + size
            // bytes yields an empty array.
            status = new byte[responseBuffer.Length - (7 + size)];

            Array.Copy(responseBuffer, 6 + size + 1, status, 0, status.Length);

            return rt;
        }
        /// <summary>
        /// Retrieves the status of the transaction log.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getTransactionLogStatus(ref byte[] status)
        {
            // Same IDG handling as the CRL status read, with a different command.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // 1113
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("1113"), new byte[0], ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Status is the reply from offset 7 + size to its end.
            status = new byte[responseBuffer.Length - (7 + size)];

            Array.Copy(responseBuffer, 6 + size + 1, status, 0, status.Length);

            return rt;
        }
        /// <summary>
        /// Retrieves the status of the exemption log. Use Common.processTLVExemptionLogStatus to apply data to status bytes.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_getExemptionLogStatus(ref byte[] status)
        {
            // Same IDG handling as the transaction log status; the bytes are returned raw.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // 1114
            int length = IDT_Device.SharedController.commandLength(Common.getByteArray("1114"), new byte[0], ref cmdBuffer);

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Copied from offset 7 + size; with a 4-byte header and a 20-byte reply that gives 9
            // bytes.
            status = new byte[responseBuffer.Length - (7 + size)];

            Array.Copy(responseBuffer, 6 + size + 1, status, 0, status.Length);

            return rt;
        }

        /// <summary>
        /// Clears (removes) the transaction log.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_clearTransactionLog()
        {
            // A fixed frame without parameters; success is a zero status byte at offset 4.
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            cmdBuffer = Common.getByteArray("7E00021111000274EB7E");

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Sets the terminal data stored on the device.
        /// </summary>
        /// <param name="tlv"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            // Null gives NG_EMPTY and empty gives NG_INCORRECT_INPUT.
            if (tlv == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (tlv.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // Parsed only to validate the TLV and count its tags: null means INCORRECT_TLV, and
            // zero tags means NG_EMPTY_VALUE.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv);
            if (dict == null)
                return RETURN_CODE.RETURN_CODE_INCORRECT_TLV;

            if (dict.Count == 0)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY_VALUE;

            byte[] data = Common.getByteArray("E30A");
            // Parameters are the tag count as one byte, then the raw TLV; 12 tags put "0C" first.
            byte[] tags = Common.getByteArray(dict.Count.ToString("X2") + "" + Common.getHexStringFromBytes(tlv));

            int length = IDT_Device.SharedController.commandLength(data, tags, ref cmdBuffer);

            if (cmdBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Loads a CA public key entry into the configuration store.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        static RETURN_CODE emv_setCAPKIDG(byte[] key)
        {
            // Null gives NG_EMPTY.
            if (key == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            // Keys shorter than 23 bytes return RETURN_CODE_DO before any I/O.
            if (key.Length < 23)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Successful
            return rt;
        }

        /// <summary>
        /// Loads a CA public key entry into the configuration store.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setCAPK(byte[] key)
        {
            // Any non-empty key is accepted and passed to commandLength without a length prefix.
            if (key == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (key.Length == 0)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E342
            byte[] data = Common.getByteArray("E342");

            // The key bytes form the whole data field; the reply is read with the
            // status-at-offset-4 layout.
            int length = IDT_Device.SharedController.commandLength(data, key, ref cmdBuffer);

            if (cmdBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Loads a certificate revocation list (CRL) entry into the configuration store.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_setCRL(byte[] list)
        {
            // Null gives NG_EMPTY, and an empty list gives RETURN_CODE_DO.
            if (list == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (list.Length == 0)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // The list length goes out as two bytes, low then high. A 300-byte list gives 0x2C
            // then 0x01, written "2C01" ahead of the list.
            int lengthLow = list.Length & 0xFF;
            int lengthHigh = (list.Length >> 8) & 0xFF;

            // E309
            byte[] data = Common.getByteArray("E309");
            byte[] tags = Common.getByteArray(lengthLow.ToString("X2") + lengthHigh.ToString("X2") + Common.getHexStringFromBytes(list));

            int length = IDT_Device.SharedController.commandLength(data, tags, ref cmdBuffer);

            if (cmdBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] != 0x00)
            {
                // Failure
                if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
                {
                    if (responseBuffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            return rt;
        }

        /// <summary>
        /// Gets the application data.
        /// </summary>
        /// <param name="AID"></param>
        /// <param name="tlv"></param>
        /// <returns></returns>
        /// <remarks>
        /// FOR NON-MOBILE DEVICE
        /// </remarks>
        static RETURN_CODE emv_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            // Null and empty AIDs share one code here, unlike emv_retrieveApplicationData.
            if (AID == null || AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            // The frame has a 00 placeholder at byte 5, which the next line overwrites with the
            // AID byte count; a 7-byte AID writes 0x07.
            byte[] cmdBuffer = Common.getByteArray("7E0002E40500" + Common.getHexStringFromBytes(AID) + "7E");
            cmdBuffer[5] = (byte)AID.Length;

            byte[] responseBuffer = new byte[300];

            if (responseBuffer.Length < 8)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, 20, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // The TLV is the reply from offset 7 + size to its end.
            tlv = new byte[responseBuffer.Length - (7 + size)];
            Array.Copy(responseBuffer, 6 + size + 1, tlv, 0, tlv.Length);

            // Returns the success constant, which at this point equals rt.
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }


        /// <summary>
        /// Retrieves EMV application data associated with the given AID from the EMV configuration store, or returns an empty.
        /// </summary>
        /// <param name="AID"></param>
        /// <param name="tlv"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            // Null gives NG_EMPTY and an empty AID gives NG_INCORRECT_INPUT.
            if (AID == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;

            byte[] responseBuffer = new byte[2048];

            byte[] cmdBuffer = new byte[1024];

            // The parameter length is the AID plus 2. A 7-byte AID gives "E404", "09", "07", then
            // the AID.
            int paramLength = AID.Length + 2;

            cmdBuffer = Common.getByteArray("E404" + paramLength.ToString("X2") + "" + AID.Length.ToString("X2") + "" + Common.getHexStringFromBytes(AID));
            if (cmdBuffer.Length < 5)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // TLV length is little-endian at bytes 5–6: 0x2C 0x01 means 300 bytes copied from
                // offset 7.
                tlv = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];
                Array.Copy(responseBuffer, 5 + 2, tlv, 0, tlv.Length);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Reads one key through the IDG layout and swaps its first two bytes before returning it.
        /// </summary>
        static RETURN_CODE emv_retrieveCAPKIDG(byte[] capk, ref byte[] key)
        {
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            // The key reference must be exactly 2 bytes; null and other lengths return different
            // codes.
            if (capk.Length != 2)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            key = new byte[responseBuffer.Length - (7 + size)];

            Array.Copy(responseBuffer, 6 + size + 1, key, 0, key.Length);

            // The first two bytes of the key are swapped: a key starting 0x12 0x34 is returned
            // starting 0x34 0x12.
            byte temp = key[0];
            key[0] = key[1];
            key[1] = temp;

            return rt;
        }

        /// <summary>
        /// Retrieves a certification authority public key (CAPK) entry from the configuration store.
        /// </summary>
        /// <param name="capk"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            // Takes the same 2-byte reference as the IDG read, but returns the key without
            // swapping any bytes.
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (capk.Length != 2)
                return RETURN_CODE.RETURN_CODE_DO;

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            // E440
            cmdBuffer = Common.makeCommand(Common.getByteArray("E440" + Common.getHexStringFromBytes(capk)));

            // The two reference bytes follow E440 directly, with no length byte, and makeCommand
            // frames them; under 7 bytes fails.
            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // Key length is little-endian at bytes 5–6 and the key starts at offset 7.
                key = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];
                Array.Copy(responseBuffer, 5 + 2, key, 0, key.Length);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the indexes of all CA keys in the EMV configuration store sorted by registered application provided identifier (RID).
        /// </summary>
        /// <param name="RID"></param>
        /// <param name="indexes"></param>
        /// <returns></returns>
        static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
        {
            byte[] responseBuffer = new byte[2048];

            byte[] cmdBuffer = new byte[1024];

            // The arguments are checked after the buffers are allocated. The RID must be exactly 5
            // bytes.
            if (RID == null)
                return RETURN_CODE.RETURN_CODE_NG_EMPTY;

            if (RID.Length != 5)
                return RETURN_CODE.RETURN_CODE_DO;

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (responseBuffer.Length == 4 && responseBuffer[2] == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Succesful?
            if (responseBuffer[4 + size] != 0)
            {
                // As in the exception list, a second status at offset 4 + size is checked, with
                // the next two bytes going to getIDGError.
                return Common.getIDGError(responseBuffer[5 + size], responseBuffer[6 + size]);
            }

            // The index count comes from bytes 7 + size and 8 + size read big-endian, minus one:
            // 0x00 0x05 gives a 4-byte array.
            indexes = new byte[responseBuffer[7 + size] * 0x100 + responseBuffer[8 + size] - 1];

            if (responseBuffer.Length > (5 + size) + 2)
            {
                for (int i = 2; i < indexes.Length; i += 4)
                {
                    indexes[i] = responseBuffer[i + 1 + size + 1];
                }
            }
            else
            {
                // With no data after the header, a one-byte array is returned instead.
                indexes = new byte[1];
            }

            return rt;
        }

        /// <summary>
        /// Retrieves a list of public key entries that exist in the CA public key configuration store.
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
        {
            // Byte 4 is seeded with 0xFF below for the same header reason as the other IDG list
            // reads.
            byte[] responseBuffer = new byte[1024];
            responseBuffer[4] = (byte)0xFF;

            byte[] cmdBuffer = new byte[1024];

            if (cmdBuffer.Length < 7)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // The unsupported test is split into two ifs here but means the same as elsewhere: a
            // 4-byte reply with zero at byte 2.
            if (responseBuffer.Length == 4)
            {
                if (responseBuffer[2] == 0)
                    return RETURN_CODE.RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            // Succesful?
            keys = new byte[responseBuffer.Length - (7 + size)];
            // The key list runs from offset 7 + size to the end of the reply.
            Array.Copy(responseBuffer, 7 + size, keys, 0, keys.Length);

            return rt;
        }

        static RETURN_CODE emv_retrieveCAPKListIDG(ref byte[] keys)
        {
            return RETURN_CODE.RETURN_CODE_DO;
        }
        /// <summary>
        /// Retrieves a list of public key entries that exist in the CA public key configuration store.
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
        {
            // Returns the stored key list as raw bytes through keys.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // E441
            cmdBuffer = Common.makeCommand(Common.getByteArray("E441"));
            if (cmdBuffer.Length < 5)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;


            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // Length is two bytes little-endian at offsets 5–6, and the list starts at offset
                // 7; 0x0C 0x00 returns 12 bytes.
                keys = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];
                Array.Copy(responseBuffer, 5 + 2, keys, 0, keys.Length);

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the certificate revocation list (CRL) entries from the configuration store.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveCRLList(ref byte[] list)
        {
            // Returns every stored CRL entry in one byte array.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // E307
            cmdBuffer = Common.makeCommand(Common.getByteArray("E307"));
            if (cmdBuffer.Length < 5)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                // The list length is a 2-byte little-endian value at bytes 5–6, and the list
                // starts at byte 7.
                int offset = 5 + 2;

                list = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];

                for (int x = 0; x < list.Length; x++)
                    list[x] = responseBuffer[x + offset];

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Retrieves the EMV terminal data from store.
        /// </summary>
        /// <param name="tlv"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
        {
            // Returns the terminal TLV through tlv on success; tlv is not touched on failure.
            byte[] responseBuffer = new byte[1024];

            byte[] cmdBuffer = new byte[1024];

            // E40E
            cmdBuffer = Common.getByteArray("E40E");
            // Only the two command bytes are sent, with no makeCommand wrapping, and the guard
            // requires both.
            if (cmdBuffer.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Successful
            if (responseBuffer[4] == 0x00 && responseBuffer.Length >= 8)
            {
                int offset = 5 + 2;

                // TLV length is little-endian at bytes 5–6 and the TLV starts at offset 7; 0x40
                // 0x00 copies 64 bytes.
                tlv = new byte[responseBuffer[5] + responseBuffer[6] * 0x100];

                for (int x = 0; x < tlv.Length; x++)
                    tlv[x] = responseBuffer[x + offset];

                return rt;
            }

            // Failure
            if (responseBuffer.Length == 1036 || responseBuffer.Length == 1035 || responseBuffer.Length == 1034)
            {
                if (responseBuffer[2] == 0xFF)
                {
                    return (RETURN_CODE)((responseBuffer[3] << 8) + responseBuffer[4]);
                }
            }

            return RETURN_CODE.RETURN_CODE_NOT_READY;
        }

        /// <summary>
        /// Continues an EMV transaction waiting for a cardholder verification (CV) response.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="pinblock"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_continueTransactionForCV(int result, byte[] pinblock)
        {
            // result must be 0–4. With result 0, a PIN block of the wrong size returns
            // DO_FAIL_PINBLOCK; with any other result it reaches the later test and returns
            // DO_FAIL_INPUT.
            if (result < 0 || result > 4)
                return RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT;

            if (result == 0 && pinblock != null && pinblock.Length != 8)
                return RETURN_CODE.RETURN_CODE_DO_FAIL_PINBLOCK;

            byte[] responseBuffer = new byte[256];

            // Without a PIN block, the parameter is the result byte followed by 8 zero bytes. With
            // a PIN block, it is 10 bytes: the result byte, one zero byte, then the PIN block.
            byte[] paramBuffer = new byte[1 + 8];
            paramBuffer[0] = (byte)result;

            if (pinblock != null && pinblock.Length != 0)
            {
                if (pinblock.Length != 8)
                    return RETURN_CODE.RETURN_CODE_DO_FAIL_INPUT;

                // Example: result 2 with PIN block B0 to B7 becomes 02 00 B0 B1 B2 B3 B4 B5 B6 B7,
                // which is 10 bytes.
                paramBuffer = new byte[1 + 1 + 8];
                paramBuffer[0] = (byte)result;
                paramBuffer[0 + 2] = pinblock[0];
                paramBuffer[1 + 2] = pinblock[1];
                paramBuffer[2 + 2] = pinblock[2];
                paramBuffer[3 + 2] = pinblock[3];
                paramBuffer[4 + 2] = pinblock[4];
                paramBuffer[5 + 2] = pinblock[5];
                paramBuffer[6 + 2] = pinblock[6];
                paramBuffer[7 + 2] = pinblock[7];
            }

            if (paramBuffer.Length < 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            if (paramBuffer.Length < 9)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            // E204
            rt = IDTechComm.sendCommand(Common.getByteArray("E204" + Common.getHexStringFromBytes(paramBuffer)), ref responseBuffer, false, 0, "");

            // On success, IDTech_parse.processReceivedData reads the reply for the KIOSK III
            // device type on the current connection, and the buffer is zeroed afterwards.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                //--Data received
                if (responseBuffer != null)
                {
                    new IDTech_parse().processReceivedData(IDT_DEVICE_Types.IDTECH_DEVICE_KIOSK_III_ALL, responseBuffer, IDTechComm.currentComm(""));

                    Array.Clear(responseBuffer, 0, responseBuffer.Length);
                }

                if (responseBuffer != null && IDT_Device.clearArrays)
                    Array.Clear(responseBuffer, 0, responseBuffer.Length);

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            // A library timeout is reported as DO_FAIL_CTLS_TIMEOUT, unless the reply carries an
            // IDG error below.
            if ((int)rt == IDTechResources.RETURN_CODE_IDGEN_LIBRARY_TIMEOUT)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_FAIL_CTLS_TIMEOUT;
            }

            int size = 4;
            if (responseBuffer.Length > 5)
            {
                if ((responseBuffer[4] == 0x42 || responseBuffer[4] == 0x82) && (responseBuffer[5] == 0x83 || responseBuffer[5] == 0xE3))
                {
                    size = 6;
                }
            }

            // An IDG error in the reply takes priority over the transport code.
            if (responseBuffer != null && responseBuffer.Length > 6 && responseBuffer[2 + size] != 0)
            {
                return Common.getIDGError(responseBuffer[4], responseBuffer[5 + size]);
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            IDTechComm thisComm = IDTechComm.currentComm("");
            if (thisComm != null)
                thisComm.emvEvent = true;

            // Successful
            return rt;
        }

        /// <summary>
        /// Starts a new EMV transaction. This must be called to continue an existing transaction.
        /// <para>The transaction response from the device will not occur until the TLV data provided is accepted (or not).</para>
        /// </summary>
        /// <param name="amount">The transaction amount.</param>
        /// <param name="amtOther">The other transaction amount.</param>
        /// <param name="exponent">The exponent placement of the amount.</param>
        /// <param name="type">The transaction type code.</param>
        /// <param name="timeout">The amount of time to wait for a response. The time is specified at 100 milliseconds; the valid range is 0-60 seconds.</param>
        /// <param name="tags">The user provided tags that must be supplied with the transaction.</param>
        public static RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            // Both amounts must lie between 0 and 100,000,000,000 inclusive. Out-of-range values
            // return INCORRECT_AMOUNT before any shared state changes.
            if (amount < 0.00 || amount > 100000000000.00)
                return RETURN_CODE.RETURN_CODE_INCORRECT_AMOUNT;

            if (amtOther < 0.00 || amtOther > 100000000000.00)
                return RETURN_CODE.RETURN_CODE_INCORRECT_AMOUNT;

            // From here the call changes shared state (fast EMV mode, emvEvent, listen timeout and
            // IDT_Device fields) even if the send later fails.
            IDTechComm.setFastEMV(isFastEMV);

            IDTechComm comm = IDTechComm.currentComm();
            if (comm != null)
            {
                comm.emvEvent = true;
            }

            RETURN_CODE rt;

            byte[] responseBuffer = new byte[256 + 8];
            byte[] cmdBuffer = new byte[256];

            // The listen timeout is (timeout + 1) × 10000; a timeout of 30 sets 310000.
            IDTechComm.setListenTimeout((timeout + 1) * 10000);

            // Kept on IDT_Device for later steps; emv_authenticateTransaction reads _timeout back
            // for its own timeout field.
            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            // When fallback is allowed, an extra 00 byte goes in right after the parameter length.
            string fallback = IDT_Device._allowFallback ? "00" : "";

            // processingEMV is raised on the profile connection for the current device and
            // connection type, and the failure path lowers it again.
            IDTechComm thisComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (thisComm != null)
                thisComm.processingEMV = true;

            // These first strings are replaced by the hex of the 4-byte timeout arrays before the
            // frame is built.
            string receivingTo = Common.getTimeout(timeout);

            string sendingTo = Common.getTimeout(timeout);

            if (tags == null)
                tags = new byte[0];

            // Caller tags become a dictionary so that missing transaction tags can be added; any
            // tag the caller already gave is kept as given.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tags);

            char[] sepValues = { '.' };
            string value;
            if (dict.TryGetValue("DF31", out value) == false)
            {
                // The amount is split at '.' into its whole and decimal parts and laid out
                // right-aligned in a 12-character field of '0's. The whole digits are written
                // first, then the exponent-width block of decimal digits on the far right. For
                // example, amount 12.34 with exponent 2 gives the whole part "12" and the decimal
                // part "34". Here "12" lands at positions 8–9 and "34" at 10–11.
                string[] sepAmount = amount.ToString(System.Globalization.CultureInfo.InvariantCulture).Split(sepValues);

                char[] _Amount = new char[0];
                if (sepAmount.Length > 0)
                    _Amount = sepAmount[0].ToCharArray();

                // The exponent block is exponent characters wide and pre-filled with '0'. It then
                // takes the leading decimal digits, up to its own width.
                char[] _Exponent = new char[exponent];

                // Only a value with exactly one '.' has a decimal part; a whole number such as 5
                // leaves the exponent block all '0', giving "000000000500" with exponent 2.
                char[] _AmountDecimal = (sepAmount.Length == 2 ? sepAmount[1] : "").ToCharArray();

                for (int i = 0; i < exponent; i += 1)
                    _Exponent[i] = '0';

                int leastLengthFormat = _Exponent.Length;

                if (_AmountDecimal.Length < leastLengthFormat)
                    leastLengthFormat = _AmountDecimal.Length;

                // Extra decimal digits are cut off, not rounded: 12.345 with exponent 2 keeps
                // "34", and 12.3 keeps "30", giving "000000001230".
                for (int x = 0; x < leastLengthFormat; x += 1)
                {
                    _Exponent[x] = _AmountDecimal[x];
                }

                char[] final = new char[12];
                for (int i = 0; i < final.Length; i += 1)
                    final[i] = '0';

                int cc = 0;
                // The start index is 12 minus the whole-part length minus the exponent width.
                // Together those parts must fit in 12 characters, or the index goes negative.
                int where = 12 - _Amount.Length - _Exponent.Length;
                while (cc < _Amount.Length)
                {
                    final[where] = _Amount[cc++];
                    where += 1;
                }

                cc = 0;
                where = 12 - _Exponent.Length;
                while (cc < _Exponent.Length)
                {
                    final[where] = _Exponent[cc++];
                    where += 1;
                }

                // DF31 is stored as the 12-character digit string.
                dict.Add("DF31", new string(final));
            }

            // The other amount gets the same 12-character layout and exponent under DF0B; 0 with
            // exponent 2 gives "000000000000".
            if (dict.TryGetValue("DF0B", out value) == false)
            {
                string[] sepAmountOther = amtOther.ToString(System.Globalization.CultureInfo.InvariantCulture).Split(sepValues);

                char[] _Amount = new char[0];
                if (sepAmountOther.Length > 0)
                    _Amount = sepAmountOther[0].ToCharArray();

                char[] _Exponent = new char[exponent];

                char[] _AmountDecimal = (sepAmountOther.Length == 2 ? sepAmountOther[1] : "").ToCharArray();

                for (int i = 0; i < exponent; i += 1)
                    _Exponent[i] = '0';

                int leastLengthFormat = _Exponent.Length;

                if (_AmountDecimal.Length < leastLengthFormat)
                    leastLengthFormat = _AmountDecimal.Length;

                for (int x = 0; x < leastLengthFormat; x += 1)
                {
                    _Exponent[x] = _AmountDecimal[x];
                }

                char[] final = new char[12];
                for (int i = 0; i < final.Length; i += 1)
                    final[i] = '0';

                int cc = 0;
                int where = 12 - _Amount.Length - _Exponent.Length;
                while (cc < _Amount.Length)
                {
                    final[where] = _Amount[cc++];
                    where += 1;
                }

                cc = 0;
                where = 12 - _Exponent.Length;
                while (cc < _Exponent.Length)
                {
                    final[where] = _Exponent[cc++];
                    where += 1;
                }

                dict.Add("DF0B", new string(final));
            }

            // When the caller gave no 9C tag, the type is added as two hex digits: type 0 gives
            // "00" and type 32 gives "20".
            if (dict.TryGetValue("9C", out value) == false)
                dict.Add("9C", type.ToString("X2"));

            // With auto-authenticate on, DF23 is added as "00", or "0000" when forceOnline is set,
            // unless the caller already supplied it.
            if (IDT_Device._autoAuthenticate)
            {
                string extra = "";
                if (forceOnline)
                    extra = "00";

                if (dict.TryGetValue("DF23", out value) == false)
                    dict.Add("DF23", "00" + extra);
            }

            // encodeTags turns the dictionary back into TLV bytes. Their length is written twice
            // below: in the 2-byte TLV length and inside the parameter length.
            byte[] newData = Common.encodeTags(dict);

            IDTechComm.noResponse();

            byte length0 = (byte)(newData.Length & 0xFF);
            byte length1 = (byte)((newData.Length >> 8) & 0xFF);

            // The parameter length is the TLV length plus 2; a 20-byte TLV gives 22, written low
            // byte first as "1600".
            int paramLength = newData.Length + 2;

            // Each timeout is a 4-byte little-endian field with only the low two bytes set: 30
            // gives "1E000000".
            byte[] receivingToBytes = new byte[4];
            receivingToBytes[0] = (byte)(timeout & 0xFF);
            receivingToBytes[1] = (byte)((timeout >> 8) & 0xFF);

            byte[] sendingToBytes = new byte[4];
            sendingToBytes[0] = (byte)(timeout & 0xFF);
            sendingToBytes[1] = (byte)((timeout >> 8) & 0xFF);

            // If any of the three device timeouts is set, insertTimeout fills the first field and
            // transactionTimeout the second in place of timeout; removalTimeout only takes part in
            // the test.
            if (IDT_Device.removalTimeout + IDT_Device.insertTimeout + IDT_Device.transactionTimeout > 0)
            {
                receivingToBytes = new byte[4];
                receivingToBytes[0] = (byte)(IDT_Device.insertTimeout & 0xFF);
                receivingToBytes[1] = (byte)((IDT_Device.insertTimeout >> 8) & 0xFF);

                sendingToBytes = new byte[4];
                sendingToBytes[0] = (byte)(IDT_Device.transactionTimeout & 0xFF);
                sendingToBytes[1] = (byte)((IDT_Device.transactionTimeout >> 8) & 0xFF);
            }

            receivingTo = Common.getHexStringFromBytes(receivingToBytes);

            sendingTo = Common.getHexStringFromBytes(sendingToBytes);

            byte paramLengthLow = (byte)(paramLength & 0xFF);
            byte paramLengthHigh = (byte)((paramLength >> 8) & 0xFF);

            // The field order is: command (E2 00 for a start), the 2-byte length, the optional
            // fallback, two 4-byte timeouts, the 2-byte TLV length, then the TLV. Each multi-byte
            // number is low byte first.
            cmdBuffer = Common.getByteArray("E200" + paramLengthLow.ToString("X2") + paramLengthHigh.ToString("X2") + fallback + receivingTo + sendingTo + length0.ToString("X2") + length1.ToString("X2") + Common.getHexStringFromBytes(newData));
            if (cmdBuffer.Length < 11)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            IDTechComm.waitForAdditionalData();
            rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            // On failure, processingEMV is cleared, listening resumes on the connection read at
            // entry, and emvEvent is raised before the transport code is returned.
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (thisComm != null)
                    thisComm.processingEMV = false;

                Profile.resumeListen(comm);

                if (comm != null)
                    comm.emvEvent = true;
                return rt;
            }

            // Successful
            emvStart = DateTime.Now;

            if (comm != null)
                comm.emvEvent = true;

            // startKIII receives the caller's tags (an empty array if null was passed), not the
            // dictionary with DF31, DF0B, 9C or DF23 added.
            IDT_Device.startKIII(amount, amtOther, exponent, type, timeout, tags, forceOnline);

            return rt;
        }

        /// <summary>
        /// Same flow as emv_startTransaction, but without the amount checks or the amount and type
        /// tags. Only DF23 may be added, the command bytes are E2 03, and activateKIII runs on
        /// success.
        /// </summary>
        public static RETURN_CODE emv_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            IDTechComm.setFastEMV(isFastEMV);

            IDTechComm comm = IDTechComm.currentComm();
            if (comm != null)
            {
                comm.emvEvent = true;
            }

            RETURN_CODE rt;

            byte[] responseBuffer = new byte[256 + 8];
            byte[] cmdBuffer = new byte[256];

            IDTechComm.setListenTimeout((timeout + 1) * 10000);

            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            string fallback = IDT_Device._allowFallback ? "00" : "";

            IDTechComm thisComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (thisComm != null)
                thisComm.processingEMV = true;

            string receivingTo = Common.getTimeout(timeout);

            string sendingTo = Common.getTimeout(timeout);

            if (tags == null)
                tags = new byte[0];

            Dictionary<string, string> dict = Common.processTLVUnencrypted(tags);

            string value;

            if (IDT_Device._autoAuthenticate)
            {
                string extra = "";
                if (forceOnline)
                    extra = "00";

                if (dict.TryGetValue("DF23", out value) == false)
                    dict.Add("DF23", "00" + extra);
            }

            byte[] newData = Common.encodeTags(dict);

            IDTechComm.noResponse();

            byte length0 = (byte)(newData.Length & 0xFF);
            byte length1 = (byte)((newData.Length >> 8) & 0xFF);

            int paramLength = newData.Length + 2;

            byte[] receivingToBytes = new byte[4];
            receivingToBytes[0] = (byte)(timeout & 0xFF);
            receivingToBytes[1] = (byte)((timeout >> 8) & 0xFF);

            byte[] sendingToBytes = new byte[4];
            sendingToBytes[0] = (byte)(timeout & 0xFF);
            sendingToBytes[1] = (byte)((timeout >> 8) & 0xFF);

            if (IDT_Device.removalTimeout + IDT_Device.insertTimeout + IDT_Device.transactionTimeout > 0)
            {
                receivingToBytes = new byte[4];
                receivingToBytes[0] = (byte)(IDT_Device.insertTimeout & 0xFF);
                receivingToBytes[1] = (byte)((IDT_Device.insertTimeout >> 8) & 0xFF);

                sendingToBytes = new byte[4];
                sendingToBytes[0] = (byte)(IDT_Device.transactionTimeout & 0xFF);
                sendingToBytes[1] = (byte)((IDT_Device.transactionTimeout >> 8) & 0xFF);
            }

            receivingTo = Common.getHexStringFromBytes(receivingToBytes);

            sendingTo = Common.getHexStringFromBytes(sendingToBytes);

            byte paramLengthLow = (byte)(paramLength & 0xFF);
            byte paramLengthHigh = (byte)((paramLength >> 8) & 0xFF);

            // Fields follow the start command. With auto-authenticate off, an empty TLV, fallback
            // off and timeout 30, the bytes after E203 are 02 00, 1E000000 twice, then 00 00.
            cmdBuffer = Common.getByteArray("E203" + paramLengthLow.ToString("X2") + paramLengthHigh.ToString("X2") + fallback + receivingTo + sendingTo + length0.ToString("X2") + length1.ToString("X2") + Common.getHexStringFromBytes(newData));
            if (cmdBuffer.Length < 11)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            IDTechComm.waitForAdditionalData();
            rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (thisComm != null)
                    thisComm.processingEMV = false;

                Profile.resumeListen(comm);

                if (comm != null)
                    comm.emvEvent = true;
                return rt;
            }

            // Successful
            emvStart = DateTime.Now;

            if (comm != null)
                comm.emvEvent = true;

            IDT_Device.activateKIII(timeout, tags, forceOnline);

            return rt;
        }

        /// <summary>
        /// Sends a response to the terminal device in regards to EMV_LCD_Display_callback. Used for Hybrid MSR and PIN mode only.
        /// </summary>
        /// <param name="type">The LCD mode.</param>
        /// <param name="selection">The selection.</param>
        /// <returns></returns>
        public static RETURN_CODE emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE type, byte selection)
        {
            // Both branches use the connection found for the stored device and connection type.
            IDTechComm device = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);

            // In hybrid MSR mode no command is built. An acknowledgement packet is written, a
            // fixed byte sequence is reported through the data-sent callback, and EMV listening
            // resumes.
            if (type == EMV_LCD_DISPLAY_MODE.LCD_MODE_HYBRID_MSR)
            {
                device.writeARResponsePacket();
                IDT_Device.sendDataSentCallback(device.getDeviceType(), Common.getByteArray("7E7E7E060101017E7E"), device.IP);

                device.resumeEMVListen();

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else
            {
                byte[] response = new byte[300];

                StringBuilder sb = new StringBuilder();
                string selectionHex = selection.ToString("X2");
                string modeHex = ((int)type).ToString("X2");
                // Mode NONE sends one DF7E TLV holding the mode. Other modes send the mode, then a
                // second DF7E TLV with the selection: mode 1 with selection 3 gives
                // "DF7E020201DF7E020103".
                if (type == EMV_LCD_DISPLAY_MODE.LCD_MODE_NONE)
                {
                    sb.Append("DF7E0201" + modeHex);
                }
                else
                {
                    sb.Append("DF7E0202" + modeHex + "DF7E0201" + selectionHex);
                }

                // The TLV is prefixed with E2 01 0D and framed by makeCommand; frames under 10
                // bytes fail.
                response = Common.makeCommand(Common.getByteArray(("E2010D" + sb.ToString())));
                if (response.Length < 10)
                    return RETURN_CODE.RETURN_CODE_DO_FAIL;

                // If injectEMVCommand takes the frame, nothing is written directly. Otherwise
                // listening is paused around a direct write, and the data-sent callback reports
                // the frame.
                if (device.injectEMVCommand(response))
                {
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }

                device.pauseEMVListen();
                device.usb_com_Write(response);

                IDT_Device.sendDataSentCallback(device.getDeviceType(), response, device.IP);

                device.resumeEMVListen();

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
        }

        /// <summary>
        /// Sends a response to the terminal device in regards to EMV_PIN_Entry_callback. Used for Hybrid mode only.
        /// </summary>
        /// <param name="type">The PIN mode.</param>
        /// <param name="KSN">The key serial number.</param>
        /// <param name="PIN">The PIN entered. (ASCII-DSK)</param>
        /// <returns>SUCCESS when the command is sent to the device.</returns>
        public static RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type, byte[] KSN, byte[] PIN)
        {
            byte[] response = new byte[300];

            // A non-null, non-empty PIN is needed for every mode except PIN_MODE_CLEARED.
            if (type != EMV_PIN_MODE.PIN_MODE_CLEARED)
            {
                if (PIN == null)
                    return RETURN_CODE.RETURN_CODE_NG_EMPTY;

                if (PIN.Length == 0)
                    return RETURN_CODE.RETURN_CODE_NG_INCORRECT_INPUT;
            }

            StringBuilder sb = new StringBuilder();
            int len = 0;
            int mode = (int)type;
            if (type == EMV_PIN_MODE.PIN_MODE_CLEARED)
            {
                // The cleared mode sends a fixed TLV with no PIN or KSN.
                sb.Append("DF76020101");
            }
            else
            {
                // PIN modes 0x80, 0x81 and 0x82 carry the PIN as DF75 with no KSN. For example, a
                // 4-byte PIN gives the length byte 08. The other modes send the KSN, then the PIN,
                // each with a one-byte length. The length byte counts the bytes that follow it.
                if ((int)type == 0x80 || (int)type == 0x81 || (int)type == 0x82)
                {
                    len = 4 + PIN.Length;
                    sb.Append(len.ToString("X2") + "");
                    sb.Append(mode.ToString("X2"));
                    sb.Append("DF75");
                    sb.Append(PIN.Length.ToString("X2") + "" + Common.getHexStringFromBytes(PIN));
                }
                else
                {
                    // Example: a 10-byte KSN and an 8-byte PIN give 3 + 10 + 8 = 21, written "15",
                    // then the mode, "0A" and the KSN, "08" and the PIN.
                    len = 3 + KSN.Length + PIN.Length;
                    sb.Append(len.ToString("X2") + "");
                    sb.Append(mode.ToString("X2"));
                    sb.Append(KSN.Length.ToString("X2") + "" + Common.getHexStringFromBytes(KSN));
                    sb.Append(PIN.Length.ToString("X2") + "" + Common.getHexStringFromBytes(PIN));
                }
            }

            // E2 01 79 goes before the PIN payload, and makeCommand frames the whole.
            response = Common.makeCommand(Common.getByteArray("E20179" + sb.ToString()));
            if (response.Length < 10)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            // Without a connection the call returns DO_FAIL. An injected frame returns success at
            // once; otherwise the frame is written directly between pauseEMVListen and
            // resumeEMVListen.
            IDTechComm device = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
            if (device != null)
            {
                if (device.injectEMVCommand(response))
                {
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
            }
            else
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            device.pauseEMVListen();
            device.usb_com_Write(response);

            IDT_Device.sendDataSentCallback(device.getDeviceType(), response, device.IP);

            device.resumeEMVListen();

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Sends a response to the terminal device in regards to EMV_MSR_Entry_callback. Used for Hybrid mode only.
        /// </summary>
        /// <param name="MSR">The MSR data. The expected format is (length x2 bytes)(MSR data).</param>
        /// <returns>SUCCESS when the command is sent to the device.</returns>
        public static RETURN_CODE emv_callbackResponseMSR(byte[] MSR)
        {
            byte[] buffer = new byte[256];
            byte[] response = new byte[300];

            StringBuilder sb = new StringBuilder();
            // The MSR length goes low byte first: 300 bytes give "2C01" before the data.
            byte high = (byte)((MSR.Length >> 8) & 0xFF);
            byte low = (byte)(MSR.Length & 0xFF);
            sb.Append(low.ToString("X2"));
            sb.Append(high.ToString("X2"));
            sb.Append(Common.getHexStringFromBytes(MSR));

            // This frame is not wrapped by makeCommand before injection or sending, unlike the LCD
            // and PIN responses.
            response = Common.getByteArray("E2017B" + sb.ToString());
            if (response.Length < 6)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            IDTechComm device = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
            if (device != null)
            {
                if (device.injectEMVCommand(response))
                {
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
            }

            // When injection does not take the frame, it goes through sendCommand, and the reply
            // is checked like the configuration commands.
            RETURN_CODE rt = IDTechComm.sendCommand(response, ref buffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (buffer[4] != 0x00)
            {
                // Failure
                if (buffer.Length == 1036 || buffer.Length == 1035 || buffer.Length == 1034)
                {
                    if (buffer[2] == 0xFF)
                    {
                        return (RETURN_CODE)((buffer[3] << 8) + buffer[4]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_NOT_READY;
            }

            // The reply is framed again, and a 0x80 at offset 4 is rewritten to 0x07 before the
            // connection parses it.
            byte[] responsePacket = Common.makeCommand(buffer);
            if (responsePacket.Length > 6 && responsePacket[4] == 0x80)
            {
                responsePacket[4] = (byte)0x07;
            }

            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parseData(responsePacket);
            // A fixed EMV callback packet is then passed to the connection's EMV callback parser.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parserEMVCallback(Common.getByteArray("DF7B020202"));

            return rt;
        }

        /// <summary>
        /// Authenticates a started EMV transaction with the updated TLV data.
        /// </summary>
        /// <param name="updatedTLV"></param>
        /// <returns></returns>
        public static RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            // With auto-authenticate on and stored tags present, a copy of those tags replaces
            // updatedTLV, so the caller's argument is ignored.
            if (IDT_Device._autoAuthenticate)
            {
                if (IDT_Device._autoAuthenticateTags != null)
                {
                    updatedTLV = new byte[IDT_Device._autoAuthenticateTags.Length];
                    Array.Copy(IDT_Device._autoAuthenticateTags, updatedTLV, updatedTLV.Length);
                }
            }

            IDTechComm comm = IDTechComm.currentComm();
            if (comm != null)
            {
                comm.emvEvent = true;
            }

            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            IDTechComm thisComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (thisComm != null)
                thisComm.processingEMV = true;

            // A null TLV is sent as an empty one, giving a TLV length of zero.
            if (updatedTLV == null)
                updatedTLV = new byte[0];

            IDTechComm.waitForAdditionalData();

            // As in the start, the optional "00" byte follows the fallback setting.
            string fallback = IDT_Device._allowFallback ? "00" : "";

            // The timeout field reuses IDT_Device._timeout, stored by the start or activate call.
            string sendingTo = Common.getTimeout(IDT_Device._timeout);

            IDTechComm.noResponse();

            int tlvLengthLow = updatedTLV.Length & 0xFF;

            int tlvLengthHigh = (updatedTLV.Length >> 8) & 0xFF;

            // The parameter length is the TLV length plus 2: an empty TLV gives "0200" and a TLV
            // length of "0000".
            int paramLength = updatedTLV.Length + 2;

            int paramLengthLow =
                 (paramLength & 0xFF);
            int paramLengthHigh = (paramLength >> 8) & 0xFF;

            // Field order: E2 02, the parameter length low then high, the optional fallback 00,
            // one timeout, the TLV length low then high, then the TLV. Start and activate carry
            // two timeouts; this has one.
            cmdBuffer = Common.getByteArray("E202" + paramLengthLow.ToString("X2") + paramLengthHigh.ToString("X2") + fallback + sendingTo + tlvLengthLow.ToString("X2") + tlvLengthHigh.ToString("X2") + Common.getHexStringFromBytes(updatedTLV));
            if (cmdBuffer.Length < 10)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            // EMV listening on the profile connection is paused before the send; on failure,
            // resumeListen runs on the connection read at entry.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();
            IDTechComm.waitForAdditionalData();
            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (thisComm != null)
                    thisComm.processingEMV = false;

                Profile.resumeListen(comm);

                return rt;
            }

            // Stamped only after a successful send, like the start and complete commands.
            emvStart = DateTime.Now;

            if (comm != null)
                comm.emvEvent = true;

            // Successful
            return rt;
        }

        /// <summary>
        /// Cancel a pending EMV transaction and return the reader to idle state.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_cancelTransaction()
        {
            // Cancelling is handed entirely to the shared controller; none of the EMV flags set by
            // this class are changed here.
            return IDT_Device.SharedController.device_cancelTransaction();
        }

        /// <summary>
        /// Completes the online EMV transaction with the host authorization results.
        /// </summary>
        /// <param name="commError">True when the host could not be reached.</param>
        /// <param name="authCode">The authorization code.</param>
        /// <param name="iad">The issuer authentication data.</param>
        /// <param name="tlvScripts">The optional issuer scripts.</param>
        /// <param name="tlv">Optional additional TLV data.</param>
        /// <returns></returns>
        public static RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            byte[] responseBuffer = new byte[256];

            byte[] cmdBuffer = new byte[1024];

            IDTechComm thisComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (thisComm != null)
                thisComm.processingEMV = true;

            // On a host communication error, the leading 00 is not sent and the auth code, issuer
            // data and scripts are dropped; any extra TLV is still sent.
            string Params = commError ? "" : "00";

            string authCodeTlv, iadTlv, scriptsTlv;

            string extraTlv = "";

            authCodeTlv = "";
            iadTlv = "";
            scriptsTlv = "";
            if (!commError)
            {
                if (authCode != null)
                {
                    // Tags use a one-byte length: a 2-byte code gives "9F5402" followed by its 4
                    // hex digits.
                    authCodeTlv = "9F54" + authCode.Length.ToString("X2") + Common.getHexStringFromBytes(authCode);
                }

                if (iad != null)
                {
                    iadTlv = "9F56" + iad.Length.ToString("X2") + Common.getHexStringFromBytes(iad);
                }

                if (tlvScripts != null)
                {
                    // Scripts are appended as given, so they must already be complete TLV.
                    scriptsTlv = Common.getHexStringFromBytes(tlvScripts);
                }
            }

            if (tlv != null)
            {
                // Uppercasing lets the DF5601 search match whatever the hex case.
                extraTlv = Common.getHexStringFromBytes(tlv).ToUpper();
            }
            // DF5601 in the extra TLV sets IDT_Device._bypassCompletion, and every occurrence of
            // that text is removed before sending.
            if (extraTlv.Contains("DF5601"))
            {
                IDT_Device._bypassCompletion = true;
                extraTlv = extraTlv.Replace("DF5601", "");
            }

            string payload = authCodeTlv + iadTlv + scriptsTlv + extraTlv;

            IDTechComm.noResponse();

            // The parameter length is the payload byte count plus 6, whether or not the 00 is
            // present: a 6-byte payload gives 12, sent as "0C00".
            int paramLength = (payload.Length / 2) + 6;

            byte paramLengthHigh = (byte)((paramLength >> 8) & 0xFF);
            byte paramLengthLow = (byte)(paramLength & 0xFF);

            cmdBuffer = Common.getByteArray("E2" + "01" + paramLengthLow.ToString("X2") + paramLengthHigh.ToString("X2") + Params + payload);
            if (cmdBuffer.Length < 4)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();

            IDTechComm.waitForAdditionalData();
            RETURN_CODE rt = IDTechComm.sendCommand(cmdBuffer, ref responseBuffer, false, "");
            // comm is read after the send, so the connection current at that moment is the one
            // resumed on failure and flagged on success.
            IDTechComm comm = IDTechComm.currentComm();

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (thisComm != null)
                    thisComm.processingEMV = false;

                Profile.resumeListen(comm);
                return rt;
            }

            emvStart = DateTime.Now;

            if (comm != null)
                comm.emvEvent = true;

            // Successful
            return rt;
        }
    }
}
