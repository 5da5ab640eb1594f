/*
 * Most methods here wrap one reader command. They turn their arguments into a hex string led by a
 * four-character command code, frame it with Common.makeCommand, send it through IDTechComm and
 * return a RETURN_CODE. Nearly every reply is read the same way: a failed send is returned as is,
 * a 2-byte reply with a zero first byte is rejected, a four-byte shift is chosen from bytes 2 and
 * 3, and a nonzero status byte is turned into an error by Common.getIDGError. Getters either copy
 * their payload from after a fixed header, or parse it into TLV records with
 * Common.processTLVByFFE4 and re-encode chosen entries with Common.encodeTags. The CAPK list is
 * built by chaining two private helpers: one RID list query, then one index query for each RID.
 * The transaction starters share transactionCommand and amountDigits to build their payload, and
 * some of them also set IDTechComm's fast EMV mode and the current comm object's emvEvent flag,
 * which is the only state shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using IDTechSDK;

namespace SpectrumPro_ctls
{
    /// <summary>
    /// Holds only static methods and no fields, so each call works from its own arguments and the
    /// reply to that call. The only state touched between calls is what IDTechComm keeps, such as
    /// the fast EMV setting and the current comm object's emvEvent flag.
    /// </summary>
    class IDTech_ctls
    {

        /// <summary>
        /// Does nothing: since every member is static, an instance carries no data and none is
        /// needed to call any command.
        /// </summary>
        public IDTech_ctls()
        {

        }

        public static String DLL_Version()
        {
            // Returns the product name and file version of this assembly, joined as "{name}:
            // v{version}" with two spaces after the colon.
            string appName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            // Both values come from the version resource of the file that holds the executing
            // assembly, read through two separate GetVersionInfo calls on the same path.
            string appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0}:  v{1}", appName, appVersion);
        }

        /// <summary>
        /// The AID must be non-null and non-empty. A null AID and an empty AID give different
        /// return codes.
        /// </summary>
        public static RETURN_CODE ctls_removeApplicationData(byte[] AID)
        {
            // A null AID is caught before any hex conversion, so no command is built or sent for
            // it.
            if (AID == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            // An empty AID would leave only the command code as payload, so it is refused with a
            // length code instead of being sent.
            if (AID.Length == 0)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            // The 384 bytes are only a starting buffer. The checks after the send test
            // resMessage.Length, so they judge whatever array the ref parameter holds once
            // sendCommand returns.
            byte[] resMessage = new byte[384];

            // The payload is the code D104 followed by the AID as hex. Example: AID bytes A0 00 00
            // 00 04 give the string "D104A000000004", 7 bytes, which makeCommand then frames.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D104" + Common.getHexStringFromBytes(AID)));
            // A framed command shorter than 21 bytes is refused before anything reaches the
            // reader, with the response-command code rather than a length code.
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            // The third argument is false here, as in every sendCommand call in this class. No
            // fourth argument is given, unlike the calls that add 0xFFE4 or 0xFF66.
            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            // Any transport code other than EXEC_SUCCESS is handed back unchanged, so the reply
            // bytes are inspected only after a successful send.
            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            // A 2-byte reply whose first byte is zero counts as an invalid response rather than a
            // status.
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                // Responses longer than 19 bytes whose bytes 2 and 3 are both 0x30 or both 0xFF
                // carry 4 extra leading bytes. Every offset below is then shifted by 4, so the
                // status byte moves from index 21 to 25.
                int addition = 0;
                // The length guard keeps the reads of bytes 2 and 3 inside the reply. Replies of
                // 19 bytes or fewer always keep addition at 0.
                if (resMessage.Length > 19)
                {
                    // Example: a reply whose bytes 2 and 3 are 0x30 0x30 sets addition to 4, while
                    // 0x30 0xFF matches neither pair and leaves it at 0.
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                // A nonzero status byte becomes an error code, read from the two bytes after it.
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    // Only the two bytes after the status go to getIDGError, not the status value
                    // itself. Example with addition 4: the status is at 25 and the error comes
                    // from bytes 26 and 27.
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            // Every other value of result was returned earlier, so this line always returns
            // EXEC_SUCCESS.
            return result;
        }

        /// <summary>
        /// The response is checked the same way as in every other command here: transport result
        /// first, then the 2-byte reply, then the status byte.
        /// </summary>
        public static RETURN_CODE ctls_displayOnlineAuthResult(bool isOK, byte[] TLV)
        {
            byte[] resMessage = new byte[384];

            // isOK becomes the first payload byte, 01 or 00, ahead of the TLV hex. Example: isOK
            // true with TLV 8A 02 30 30 builds "D503018A023030", 7 bytes before framing.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D503" + (isOK ? "01" : "00") + Common.getHexStringFromBytes(TLV)));
            // TLV itself is not checked here. The only gate before sending is a framed length of
            // at least 21 bytes.
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }

            // Sent without a fourth argument, like ctls_removeApplicationData, so the reply is
            // only checked for its status and its payload is not read.
            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            // Reaching this line means the send succeeded and no nonzero status was found, so
            // result is EXEC_SUCCESS.
            return result;
        }

        /// <summary>
        /// The CAPK identifier must be exactly 6 bytes, the RID and the key index. Null and wrong length give different codes.
        /// </summary>
        public static RETURN_CODE ctls_removeCAPK(byte[] capk)
        {
            if (capk == null)
            {
                // Null is reported as bad data and any other wrong length as bad length, so
                // callers can tell the two apart.
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            if (capk.Length != 6)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            byte[] resMessage = new byte[384];
            
      // Example: RID A0 00 00 00 03 with index 92 builds "D405A00000000392", 8 bytes before
      // framing.
      byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D405" + Common.getHexStringFromBytes(capk)));
      // The threshold here is 37 bytes, not the 21 used by the AID commands.
      if (cmdMessage.Length < 21 + 16)
      {
        return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
      }

      RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

      if (result != RETURN_CODE.EXEC_SUCCESS)
      {
        return result;
      }
      if (resMessage.Length == 2 && resMessage[0] == 0)
      {
        return RETURN_CODE.INVALID_RESPONSE_RETURN;
      }
      else
      {
        int addition = 0;
        if (resMessage.Length > 19)
        {
          if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
          {
            addition = 4;
          }
        } 
        // The status byte is read when the reply is longer than 22 bytes, as in the other commands.
        if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
        {
          return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
        }

      }
      // Only EXEC_SUCCESS can reach this return; every failure left earlier.
      return result;
        }

        public static RETURN_CODE ctls_removeAllCAPK()
        {
            // The response buffer starts as 21 bytes with its last byte set to 0xFF before it is
            // handed to sendCommand.
            byte[] resMessage = new byte[21];
            resMessage[20] = 0xFF;

            // The command is the bare code D406 with no payload.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D406"));
      // The framed command must reach 22 bytes to be sent.
      if (cmdMessage.Length < 21 + 1)
      {
        return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
      }

      // The 21-byte array with its preset last byte is what goes in. The checks below read
      // whatever array the ref parameter holds afterwards.
      RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

      if (result != RETURN_CODE.EXEC_SUCCESS)
      {
        return result;
      }

      if (resMessage.Length == 2 && resMessage[0] == 0)
      {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
      else
      {
        int addition = 0;
        if (resMessage.Length > 19)
        {
          if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
          {
            addition = 4;
          }
        }

                // This status check needs a reply of more than 23 bytes, one more than the other
                // commands, before reading byte 21 + addition.
                if (resMessage != null && resMessage.Length > 22 + 1 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                
      }
      return result;
        }

        /// <summary>
        /// Reads the reader's configuration groups across up to twelve reads. It returns one
        /// encoded DFEF27 tag set per group.
        /// </summary>
        public static RETURN_CODE ctls_getAllConfigurationGroups(ref byte[][] response)
        {
            // A larger 512-byte starting buffer is used for the first reply, which carries the
            // first chunk of group data.
            byte[] resMessage = new byte[512];
      byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D203"));

      // The bare D203 command must frame to at least 20 bytes.
      if (cmdMessage.Length < 20)
      {
        return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
      }

      // 0xFFE4 selects the response form that Common.processTLVByFFE4 parses further down.
      RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);
            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
               
                // The first chunk drops a header of 27 + addition bytes. Example: a 100-byte reply
                // with addition 0 yields 73 payload bytes.
                byte[] message_1 = new byte[resMessage.Length - (27 + addition)];
                // The header length is fixed at 27 + addition for every chunk. Example: with
                // addition 4, the first payload byte is reply byte 31.
                Array.Copy(resMessage, 27 + addition, message_1, 0, message_1.Length);
                // A fresh 256-byte array is handed to each follow-up read, so no bytes of the
                // previous chunk remain in it.
                resMessage = new byte[256];
                // Each follow-up read replaces resMessage. An empty read stops the chain.
                IDTechComm.readAdditionalData(ref resMessage, 256);
                // A chunk that was never read stays empty and adds nothing to the message.
                byte[] message_2 = new byte[0];
                byte[] message_3 = new byte[0];
                byte[] message_4 = new byte[0];
                byte[] message_5 = new byte[0];
                byte[] message_6 = new byte[0];
                byte[] message_7 = new byte[0];
                byte[] message_8 = new byte[0];
                byte[] message_9 = new byte[0];
                byte[] message_10 = new byte[0];
                byte[] message_11 = new byte[0];
                byte[] message_12 = new byte[0];
                // Only resMessage.Length decides whether another chunk is taken. The addition
                // found in the first reply is reused for every later chunk rather than worked out
                // again.
                if (resMessage.Length != 0)
                {
                    // Each further chunk carries the same header as the first: 27 + addition bytes.
                    message_2 = new byte[resMessage.Length - (27 + addition)];
                    Array.Copy(resMessage, 27 + addition, message_2, 0, message_2.Length);
                    resMessage = new byte[256];
                    IDTechComm.readAdditionalData(ref resMessage, 256);
                    if (resMessage.Length != 0)
                    {
                        message_3 = new byte[resMessage.Length - (27 + addition)];
                        Array.Copy(resMessage, 27 + addition, message_3, 0, message_3.Length);
                        resMessage = new byte[256];
                        IDTechComm.readAdditionalData(ref resMessage, 256);
                        if (resMessage.Length != 0)
                        {
                            message_4 = new byte[resMessage.Length - (27 + addition)];
                            Array.Copy(resMessage, 27 + addition, message_4, 0, message_4.Length);
                            resMessage = new byte[256];
                            IDTechComm.readAdditionalData(ref resMessage, 256);
                            if (resMessage.Length != 0)
                            {
                                message_5 = new byte[resMessage.Length - (27 + addition)];
                                Array.Copy(resMessage, 27 + addition, message_5, 0, message_5.Length);
                                resMessage = new byte[256];
                                IDTechComm.readAdditionalData(ref resMessage, 256);
                                if (resMessage.Length != 0)
                                {
                                    message_6 = new byte[resMessage.Length - (27 + addition)];
                                    Array.Copy(resMessage, 27 + addition, message_6, 0, message_6.Length);
                                    resMessage = new byte[256];
                                    IDTechComm.readAdditionalData(ref resMessage, 256);
                                    if (resMessage.Length != 0)
                                    {
                                        message_7 = new byte[resMessage.Length - (27 + addition)];
                                        Array.Copy(resMessage, 27 + addition, message_7, 0, message_7.Length);
                                        resMessage = new byte[256];
                                        IDTechComm.readAdditionalData(ref resMessage, 256);
                                        if (resMessage.Length != 0)
                                        {
                                            message_8 = new byte[resMessage.Length - (27 + addition)];
                                            Array.Copy(resMessage, 27 + addition, message_8, 0, message_8.Length);
                                            resMessage = new byte[256];
                                            IDTechComm.readAdditionalData(ref resMessage, 256);
                                            if (resMessage.Length != 0)
                                            {
                                                message_9 = new byte[resMessage.Length - (27 + addition)];
                                                Array.Copy(resMessage, 27 + addition, message_9, 0, message_9.Length);
                                                resMessage = new byte[256];
                                                IDTechComm.readAdditionalData(ref resMessage, 256);
                                                if (resMessage.Length != 0)
                                                {
                                                    message_10 = new byte[resMessage.Length - (27 + addition)];
                                                    Array.Copy(resMessage, 27 + addition, message_10, 0, message_10.Length);
                                                    resMessage = new byte[256];
                                                    IDTechComm.readAdditionalData(ref resMessage, 256);
                                                    if (resMessage.Length != 0)
                                                    {
                                                        message_11 = new byte[resMessage.Length - (27 + addition)];
                                                        Array.Copy(resMessage, 27 + addition, message_11, 0, message_11.Length);
                                                        resMessage = new byte[256];
                                                        IDTechComm.readAdditionalData(ref resMessage, 256);
                                                        if (resMessage.Length != 0)
                                                        {
                                                            // This is the last chunk taken. After message_12 no
                                                            // further read is made, so at most one command reply
                                                            // and eleven follow-up reads feed the message.
                                                            message_12 = new byte[resMessage.Length - (27 + addition)];
                                                            Array.Copy(resMessage, 27 + addition, message_12, 0, message_12.Length);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The chunks are joined in read order, so group data that spans reads ends up
                // contiguous.
                byte[] message = new byte[message_1.Length + message_2.Length + message_3.Length + message_4.Length + message_5.Length + message_6.Length + message_7.Length + message_8.Length + message_9.Length + message_10.Length + message_11.Length + message_12.Length];
                // offset tracks where the next chunk goes. Example: chunks of 73, 229 and 0 bytes
                // land at 0 and 73, and the message is 302 bytes.
                int offset = 0;
                Array.Copy(message_1, 0, message, offset, message_1.Length);
                offset += message_1.Length;
                Array.Copy(message_2, 0, message, offset, message_2.Length);
                offset += message_2.Length;
                Array.Copy(message_3, 0, message, offset, message_3.Length);
                offset += message_3.Length;
                Array.Copy(message_4, 0, message, offset, message_4.Length);
                offset += message_4.Length;
                Array.Copy(message_5, 0, message, offset, message_5.Length);
                offset += message_5.Length;
                Array.Copy(message_6, 0, message, offset, message_6.Length);
                offset += message_6.Length;
                Array.Copy(message_7, 0, message, offset, message_7.Length);
                offset += message_7.Length;
                Array.Copy(message_8, 0, message, offset, message_8.Length);
                offset += message_8.Length;
                Array.Copy(message_9, 0, message, offset, message_9.Length);
                offset += message_9.Length;
                Array.Copy(message_10, 0, message, offset, message_10.Length);
                offset += message_10.Length;
                Array.Copy(message_11, 0, message, offset, message_11.Length);
                offset += message_11.Length;
                Array.Copy(message_12, 0, message, offset, message_12.Length);
                // The joined payload is split into records. Each is keyed by tag and maps to a
                // dictionary of inner tags and their string values; only records holding a DFEF27
                // entry are used below.
                Dictionary<string, Dictionary<string, string>>[] records = Common.processTLVByFFE4(message);
                // With no records at all, response keeps what the caller passed in, while the
                // method still returns EXEC_SUCCESS.
                if (records.Count() > 0)
                {
                    // The array is sized to the DFEF27 entries, so no null slots are returned.
                    int count = 0;
                    // The first pass only counts DFEF27 records, so the array can be sized
                    // exactly. Example: 3 records of which 2 hold DFEF27 give an array of 2.
                    foreach (Dictionary<string, Dictionary<string, string>> record in records)
                    {
                        if (record.ContainsKey("DFEF27"))
                        {
                            count++;
                        }
                    }
                    response = new byte[count][];
                    // count is reset and reused as the write index for the second pass, which
                    // visits the records in the same order.
                    count = 0;
                    foreach (Dictionary<string, Dictionary<string, string>> record in records)
                    {
                        Dictionary<string, string> entry = null;
                        if (record.TryGetValue("DFEF27", out entry))
                        {
                            // Only the inner DFEF27 dictionary is re-encoded, so other top-level
                            // tags of a record do not appear in its entry.
                            response[count++] = Common.encodeTags(entry);
                        }
                    }
                }
                
            }
            return result;
        }

        /// <summary>
        /// authCode, date and time are optional. Null omits a field, and a field that is present
        /// must be exactly 4, 6 and 6 bytes long.
        /// </summary>
        public static RETURN_CODE ctls_updateBalance(byte statusCode, byte[] authCode, byte[] date, byte[] time)
        {
            // Each optional field is checked only when present. Null skips both its length check
            // and, later, its part of the payload.
            if (authCode != null)
            {
                if (authCode.Length != 4)
                {
                    return RETURN_CODE.INVALID_LENGTH_RETURN;
                }
            }
            if (date != null)
            {
                if (date.Length != 6)
                {
                    return RETURN_CODE.INVALID_LENGTH_RETURN;
                }
            }
            if (time != null)
            {
                if (time.Length != 6)
                {
                    return RETURN_CODE.INVALID_LENGTH_RETURN;
                }
            }
            // statusCode is wrapped in a 1-byte array so the shared hex helper can format it.
            byte[] statusBytes = new byte[1];
            statusBytes[0] = statusCode;
            // The payload begins with the status byte as hex. Each present field follows with its
            // own one-byte marker, 01, 02 or 03.
            string cmd = Common.getHexStringFromBytes(statusBytes);
            if (authCode != null)
            {
                // Example: status 0x00 plus a 4-byte authCode builds "00" + "01" + 8 hex digits,
                // which is 6 bytes in total.
                cmd = cmd + "01" + Common.getHexStringFromBytes(authCode);
            }
            if (date != null)
            {
                // Example: a 6-byte date adds "02" and 12 hex digits.
                cmd = cmd + "02" + Common.getHexStringFromBytes(date);
            }
            if (time != null)
            {
                cmd = cmd + "03" + Common.getHexStringFromBytes(time);
            }
            // The starting reply buffer is only 6 bytes for this command.
            byte[] resMessage = new byte[6];

            // With every field null, the payload is just D504 plus the status byte. Example:
            // status 0x00 gives "D50400", 3 bytes before framing.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D504" + cmd));
            // The framed command must reach 17 bytes, a lower bar than most commands here.
            if (cmdMessage.Length < 1 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            // This send passes 0xFF66 as its fourth argument, where the TLV getters pass 0xFFE4.
            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFF66);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            // Returns EXEC_SUCCESS explicitly once the status byte passes.
            return RETURN_CODE.EXEC_SUCCESS;
        }

        /// <summary>
        /// Rejects a null or empty AID with a single code.
        /// </summary>
        private static RETURN_CODE ctls_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            // Null and empty share INVALID_DATA_RETURN here, unlike the public AID commands, which
            // report an empty array as a length fault.
            if (AID == null || AID.Length == 0)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            // The request is built as "9F06" + AID hex + "8181".
            byte[] resMessage = Common.getByteArray("9F06" + Common.getHexStringFromBytes(AID) + "8181");
            // Offset 4 is overwritten with the AID length. Example: a 7-byte AID writes 7.
            resMessage[4] = (byte)AID.Length;

            byte[] cmdMessage = new byte[256];
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            // The send uses 0xFFE4 as its fourth argument, as the TLV getters do.
            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                // The TLV starts after 25 + addition header bytes.
                tlv = new byte[resMessage.Length - (25 + addition)];
                // Example: a 40-byte reply with addition 0 gives a 15-byte tlv, copied from index
                // 25.
                Array.Copy(resMessage, 25 + addition, tlv, 0, tlv.Length);
                // Success is returned only from inside the else branch, after tlv has been filled.
                return RETURN_CODE.EXEC_SUCCESS;
            }
        }

        /// <summary>
        /// Looks for the DFEF27 entry whose tag 4F matches the AID, comparing hex without regard to
        /// case. If no entry matches, tlv is left as it was and the send result is returned.
        /// </summary>
        public static RETURN_CODE ctls_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            byte[] resMessage = new byte[384];

            // AID is not checked for null or empty before it is turned into hex and sent after
            // D102.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D102" + Common.getHexStringFromBytes(AID)));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }

            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                // The payload starts after 27 + addition header bytes, two bytes later than in the
                // private VP8800 variant, which strips 25.
                byte[] message = new byte[resMessage.Length - (27 + addition)];
                Array.Copy(resMessage, 27 + addition, message, 0, message.Length);

                // The payload is parsed into records keyed by outer tag, and the loop below looks
                // only at their DFEF27 entries.
                Dictionary<string, Dictionary<string, string>>[] records = Common.processTLVByFFE4(message);
                if (records.Count() > 0)
                {
                    foreach (Dictionary<string, Dictionary<string, string>> record in records)
                    {
                        Dictionary<string, string> entry = null;
                        if (record.TryGetValue("DFEF27", out entry))
                        {
                            string disableAID = null;
                            // When the entry has no CA tag, the else branch below does the same 4F
                            // match with no CA test.
                            if (entry.TryGetValue("CA", out disableAID))
                            {
                                // A CA key that is present but holds null is turned into an empty
                                // string before conversion.
                                if (disableAID == null)
                                {
                                    disableAID = "";
                                }
                                // An entry whose CA value equals 0x08 is never returned by this
                                // lookup.
                                if (Convert.ToInt32(disableAID, 16) != 0x08)
                                {
                                    string stringAID = null;
                                    if (entry.TryGetValue("4F", out stringAID))
                                    {
                                        // Both sides are upper-cased hex, so a 4F value of
                                        // "a0000000031010" matches AID bytes A0 00 00 00 03 10 10.
                                        if (stringAID.ToUpper().Equals(Common.getHexStringFromBytes(AID).ToUpper()))
                                        {
                                            // The whole DFEF27 dictionary is re-encoded, so tlv
                                            // carries every inner tag of the matching entry, not
                                            // just 4F.
                                            tlv = Common.encodeTags(entry);
                                            // The first matching entry ends the search; later
                                            // entries with the same AID are never looked at.
                                            return result;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                string stringAID = null;
                                if (entry.TryGetValue("4F", out stringAID))
                                {
                                    if (stringAID.ToUpper().Equals(Common.getHexStringFromBytes(AID).ToUpper()))
                                    {
                                        tlv = Common.encodeTags(entry);
                                        return result;
                                    }
                                }
                            }

                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the AIDs as byte arrays built from "DFEE2C" + DFDF23 value + "9F06" + AID length + AID.
        /// </summary>
        public static RETURN_CODE ctls_retrieveAIDList(ref byte[][] response)
        {
            // 768 bytes is the largest starting buffer in this class.
            byte[] resMessage = new byte[768];

            // D103 carries no payload. The list is taken from the one reply, since no follow-up
            // reads are made here.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D103"));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                byte[] message = new byte[resMessage.Length - (27 + addition)];
                Array.Copy(resMessage, 27 + addition, message, 0, message.Length);

                Dictionary<string, Dictionary<string, string>>[] records = Common.processTLVByFFE4(message);
                if (records.Count() > 0)
                {
                    // The array is first sized to all records, including those without DFEF27 and
                    // those filtered out, and is trimmed at the end.
                    response = new byte[records.Count()][];
                    int count = 0;
                    foreach (Dictionary<string, Dictionary<string, string>> record in records)
                    {
                        Dictionary<string, string> entry = null;
                        if (record.TryGetValue("DFEF27", out entry))
                        {
                            string disableAID = null;
                            // TryGetValue sets status to null when DFEF26 is missing, so it is
                            // reset to "00" (not skipped) before conversion.
                            string status = "";
                            entry.TryGetValue("DFEF26", out status);
                            if (entry.TryGetValue("CA", out disableAID))
                            {
                                if (disableAID == null)
                                {
                                    disableAID = "";
                                }
                                // CA is read as hex. Example: "08" gives 8 and excludes the entry
                                // below, while "00" gives 0 and keeps it.
                                int disableAIDValue = Convert.ToInt32(disableAID, 16);
                                if (status == null)
                                {
                                    status = "00";
                                }
                                // Example: a DFEF26 value of "FF" gives 255 and drops the entry,
                                // while a missing DFEF26 counts as 00 and keeps it.
                                int statusValue = Convert.ToInt32(status, 16);
                                // When CA is present, entries with CA equal to 0x08 (disabled) are
                                // not listed. Entries with DFEF26 equal to 0xFF are always skipped.
                                if (disableAIDValue != 0x08 && statusValue != 0xFF)
                                {
                                    string stringAID = null;
                                    if (entry.TryGetValue("4F", out stringAID))
                                    {
                                        // disableAID is reused to hold the DFDF23 value. If DFDF23
                                        // is absent it becomes null, which the concatenation below
                                        // treats as an empty string, so the bytes start
                                        // DFEE2C9F06.
                                        entry.TryGetValue("DFDF23", out disableAID);
                                        // The length byte after 9F06 is the AID byte length, which is
                                        // half its hex length. Example: "A0000000031010" has 14 hex
                                        // digits, so 7 bytes.
                                        byte[] AID = Common.getByteArray("DFEE2C" + disableAID + "9F06" + (stringAID.Length / 2).ToString("X2") + stringAID);
                                        // Example: DFDF23 "01" and 4F "A0000000031010" build
                                        // "DFEE2C019F0607A0000000031010", a 14-byte entry.
                                        response[count++] = AID;
                                    }
                                }
                            }
                            else
                            {
                                string stringAID = null;
                                if (status == null)
                                {
                                    status = "00";
                                }
                                int statusValue = Convert.ToInt32(status, 16);
                                // Without CA only the DFEF26 filter applies, and 4F must still be
                                // present for an entry to be listed.
                                if (entry.TryGetValue("4F", out stringAID) && statusValue != 0xFF)
                                {
                                    entry.TryGetValue("DFDF23", out disableAID);
                                    byte[] AID = Common.getByteArray("DFEE2C" + disableAID + "9F06" + (stringAID.Length / 2).ToString("X2") + stringAID);
                                    response[count++] = AID;
                                }
                            }
                        }
                    }
          // The result is trimmed to the filled count so that no null slots are returned. Example:
          // 5 parsed entries with 3 listed give an array of length 3.
          byte[][] listed = new byte[count][];
          // listed takes the first count slots; slots past count were never filled.
          for (int i = 0; i < count; i += 1)
          {
            listed[i] = response[i];
          }
          // response is then replaced by a new array of exactly count slots, filled back from
          // listed.
          response = new byte[count][];
          for (int i = 0; i < count; i += 1)
          {
            response[i] = listed[i];
          }
        }
            }
            // If no records were parsed, response is never assigned and keeps what the caller
            // passed in.
            return result;
        }

        /// <summary>
        /// tlv must be non-null and non-empty. Null and empty give different codes.
        /// </summary>
        public static RETURN_CODE ctls_setApplicationData(byte[] tlv)
        {
            // Null and empty tlv are refused with different codes before anything is built.
            if (tlv == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            byte[] resMessage = new byte[256];

            // The tlv bytes follow D101 unchanged; they are not parsed or checked as TLV here.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D101" + Common.getHexStringFromBytes(tlv)));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            // Unlike ctls_setTerminalData, this send passes 0xFFE4 as its fourth argument. The
            // reply is only checked for a status, and its payload is not read.
            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// Sends tlv unchanged after code D201 and returns only the status outcome. It applies the
        /// same null, empty, framing and reply checks as ctls_setApplicationData.
        /// </summary>
        public static RETURN_CODE ctls_setConfigurationGroup(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            byte[] resMessage = new byte[256];

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D201" + Common.getHexStringFromBytes(tlv)));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// Sends the bare code D206 with a 33-byte starting buffer and reports only the status
        /// outcome; no data comes back to the caller.
        /// </summary>
        public static RETURN_CODE ctls_setDefaultConfiguration()
        {
            byte[] resMessage = new byte[33];

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D206"));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false, 0xFFE4);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// Sends tlv after code D301 without the 0xFFE4 argument and reports only the reply status.
        /// Null and empty tlv are refused first, with different codes.
        /// </summary>
        public static RETURN_CODE ctls_setTerminalData(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            byte[] resMessage = new byte[256];

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D301" + Common.getHexStringFromBytes(tlv)));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// key must be at least 21 bytes.
        /// </summary>
        public static RETURN_CODE ctls_setCAPK(byte[] key)
        {
            if (key == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            // Keys shorter than 21 bytes are refused, and no upper limit is checked. Example: a
            // 20-byte key returns INVALID_LENGTH_RETURN without sending.
            if (key.Length < 21)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            byte[] resMessage = new byte[33];

            // The key bytes follow D401 unchanged, and their inner layout is not checked here.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D401" + Common.getHexStringFromBytes(key)));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// capk must be exactly 6 bytes, the RID and the key index. The key is read from offset 27 + addition.
        /// </summary>
        public static RETURN_CODE ctls_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            if (capk == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            if (capk.Length != 6)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }
            byte[] resMessage = new byte[256];

            // Example: RID A0 00 00 00 03 with index 92 builds "D402A00000000392".
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D402" + Common.getHexStringFromBytes(capk)));
            // As in ctls_removeCAPK, the framed command must reach 37 bytes.
            if (cmdMessage.Length < 21 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

                // Example: a 200-byte reply with addition 0 gives a 173-byte key.
                key = new byte[resMessage.Length - (27 + addition)];
                Array.Copy(resMessage, 27 + addition, key, 0, key.Length);
            }
            // key is assigned only on success; every early return leaves the caller's array as it
            // was.
            return result;
        }

        /// <summary>
        /// Asks the reader for the key indexes stored under one 5-byte RID and returns them one
        /// byte each. ctls_retrieveCAPKList calls it once per RID.
        /// </summary>
        private static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
        {
            byte[] resMessage = new byte[256];
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D404" + Common.getHexStringFromBytes(RID)));
            if (RID == null)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            // Only a RID of exactly 5 bytes is sent.
            if (RID.Length != 5)
            {
                return RETURN_CODE.INVALID_LENGTH_RETURN;
            }

            // The framed command must reach 37 bytes.
            if (cmdMessage.Length < 21 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                // Length = byte24 + byte25 × 256 − 5 (the RID comes first), each byte shifted by
                // addition. Example: 8 and 0 give 3.
                indexes = new byte[resMessage[24 + addition] + resMessage[25 + addition] * 256 - (4 + 1)];
                // A reply of 24 bytes or fewer falls to the else branch, which gives five zero
                // indexes. ctls_retrieveCAPKList then adds five keys with index 0 for that RID.
                if (resMessage.Length > 24)
                {
                    // One index a byte, from the reply at count + 27 + addition, after the RID.
                    for (int count = 0; count < indexes.Length; count += 1)
                    {
                        // Example: with addition 0, the first index is read from byte 32 and the
                        // second from byte 33.
                        indexes[count] = resMessage[count + 27 + addition + 5];
                    }
                }
                else
                {
                    indexes = new byte[5];
                }


            }
            return result;
        }

        /// <summary>
        /// Fetches the raw RID list with code D403 and returns the reply bytes after the 27 +
        /// addition header. ctls_retrieveCAPKList cuts that list into 5-byte RIDs.
        /// </summary>
        private static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
        {
            // The 6-byte buffer starts with byte 5 set to 2.
            byte[] resMessage = new byte[6];
            resMessage[5] = 2;

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D403"));
            // Even with no payload, the framed command must reach 37 bytes.
            if (cmdMessage.Length < 21 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                // The key list starts after 27 + addition header bytes.
                keys = new byte[resMessage.Length - (27 + addition)];
                // Example: a 42-byte reply with addition 0 gives 15 bytes, which the caller reads
                // as three RIDs of 5 bytes each.
                Array.Copy(resMessage, 27 + addition, keys, 0, keys.Length);

            }
            return result;
        }

        /// <summary>
        /// Returns every stored key identifier as a RID plus an index, through one RID list query
        /// followed by one index query per RID.
        /// </summary>
        public static RETURN_CODE ctls_retrieveCAPKList(ref byte[] keys)
        {
            // The RIDs come first, 5 bytes each, then the indexes of each RID. keys gets the RID
            // and one index (6 bytes) for each key.
            byte[] rids = null;
            // If this fails, rids stays null. The loop condition tests result first, so
            // rids.Length is never read and the error is returned.
            RETURN_CODE result = ctls_retrieveCAPKRIDList(ref rids);
            List<byte> list = new List<byte>();
            // Only whole 5-byte RIDs are taken. Example: 12 bytes give RIDs at 0 and 5, and the
            // last 2 bytes are ignored.
            for (int i = 0; result == RETURN_CODE.EXEC_SUCCESS && i + 5 <= rids.Length; i += 5)
            {
                byte[] RID = rids.Skip(i).Take(5).ToArray();
                byte[] indexes = null;
                // result is overwritten for each RID, and a failure ends the loop before the next
                // RID is asked for.
                result = ctls_retrieveCAPKRIDIndexes(RID, ref indexes);
                // indexes stays null when the helper returned before filling it, so a RID whose
                // query failed adds nothing.
                if (indexes != null)
                {
                    foreach (byte index in indexes)
                    {
                        list.AddRange(RID);
                        // Example: two RIDs with 3 and 2 indexes give 5 keys, 30 bytes in all,
                        // ordered by RID and then by the order of indexes in each reply.
                        list.Add(index);
                    }
                }
            }
            // keys is set only when every query succeeded. On a failure partway through, the
            // entries already gathered are dropped and keys is left unchanged.
            if (result == RETURN_CODE.EXEC_SUCCESS)
            {
                keys = list.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Removes one configuration group by number, sent after D204 as four hex digits; only the
        /// status outcome is returned.
        /// </summary>
        public static RETURN_CODE ctls_removeConfigurationGroup(int group)
        {
            byte[] resMessage = new byte[256];

            // Example: group 1 gives "D2040001" and group 16 gives "D2040010". X4 sets only a
            // minimum width, so values above 0xFFFF format to more than four digits and negatives
            // to eight.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D204" + group.ToString("X4")));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// Sends D205 with the group number as four hex digits, starting from a 5-byte buffer. Its
        /// handling of 2-byte replies differs from the other commands.
        /// </summary>
        public static RETURN_CODE ctls_resetConfigurationGroup(int group)
        {
            byte[] resMessage = new byte[5];

            // The group number is formatted as in ctls_removeConfigurationGroup.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D205" + group.ToString("X4")));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            // Unlike the other commands, a 2-byte reply with a nonzero first byte returns result
            // directly, with no status check.
            if (resMessage.Length == 2)
            {
                if (resMessage[0] == 0)
                {
                    return RETURN_CODE.INVALID_RESPONSE_RETURN;
                }
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            // A 2-byte reply with a nonzero first byte also reaches this line, so it returns
            // EXEC_SUCCESS.
            return result;
        }

        /// <summary>
        /// Sends a 6-byte key after code D701 and returns only the status outcome.
        /// </summary>
        public static RETURN_CODE fls_authentication(byte[] key)
        {
            byte[] resMessage = new byte[128];

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D701" + Common.getHexStringFromBytes(key)));
            // The key must be exactly 6 bytes. Anything else, null included, gives
            // INVALID_DATA_RETURN.
            if (key == null || key.Length != 6)
            {
                return RETURN_CODE.INVALID_DATA_RETURN;
            }
            // The framed command must reach 24 bytes.
            if (cmdMessage.Length < 8 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
               
            }
            return result;
        }

        /// <summary>
        /// Reads blocks with code D704 and returns the reply bytes that follow the 27 + addition
        /// header.
        /// </summary>
        public static RETURN_CODE fls_readWithMac(byte[] blockList, ref byte[] blocks)
        {
            // The reply buffer is blockList.Length + 23 bytes, so blockList must not be null.
            byte[] resMessage = new byte[blockList.Length + 23];

            // The block list bytes follow D704 as hex; their contents are not checked.
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D704" + Common.getHexStringFromBytes(blockList)));
            // The framed command must reach 20 bytes.
            if (cmdMessage.Length < 20)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                // The blocks read follow the 27 + addition header bytes.
                blocks = new byte[resMessage.Length - (27 + addition)];
                // Example: a 40-byte reply with addition 0 gives 13 block bytes, copied from index
                // 27.
                Array.Copy(resMessage, 27 + addition, blocks, 0, blocks.Length);

            }
            return result;
        }

        /// <summary>
        /// Writes one block with code D705 and copies reply data into the caller's array. response
        /// is not a ref parameter, so only its contents can change, never which array it is.
        /// </summary>
        public static RETURN_CODE fls_writeWithMac(byte blockNum, byte[] blockData, byte[] response)
        {
            byte[] resMessage = new byte[256];

            // blockNum takes two hex digits. Example: block 4 with data 11 22 builds "D705041122".
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D705" + blockNum.ToString("X2") + Common.getHexStringFromBytes(blockData)));
            // The framed command must reach 36 bytes.
            if (cmdMessage.Length < 20 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                // The reply's data, from 27 + addition, fills the caller's array as far as both reach.
                if (response != null)
                {
                    // Example: a 16-byte response array and a 40-byte reply with addition 0 copy
                    // min(16, 13) = 13 bytes, and the last 3 bytes of response keep their old
                    // values.
                    Array.Copy(resMessage, 27 + addition, response, 0, Math.Min(response.Length, resMessage.Length - (27 + addition)));
                }

            }
            return result;
        }

        /// <summary>
        /// Reads blocks with code D702 from a 128-byte starting buffer and returns the reply bytes
        /// after the header.
        /// </summary>
        public static RETURN_CODE fls_read(byte[] blockList, ref byte[] blocks)
        {
            byte[] resMessage = new byte[128];

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D702" + Common.getHexStringFromBytes(blockList)));
            // The framed command must reach 19 bytes.
            if (cmdMessage.Length < 3 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }
                blocks = new byte[resMessage.Length - (27 + addition)];
                // Example: a 60-byte reply with addition 4 gives 29 block bytes, copied from index
                // 31.
                Array.Copy(resMessage, 27 + addition, blocks, 0, blocks.Length);

            }
            return result;
        }

        /// <summary>
        /// Writes data with code D703. The block list and the data are joined directly, with no
        /// length or separator between them.
        /// </summary>
        public static RETURN_CODE fls_write(byte[] blockList, byte[] blockData)
        {
            byte[] resMessage = new byte[256];

            // Example: blockList 01 and data AA BB build "D70301AABB".
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D703" + Common.getHexStringFromBytes(blockList) + Common.getHexStringFromBytes(blockData)));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

            }
            return result;
        }

        /// <summary>
        /// Reads one configuration group and copies as many bytes as the reply's length field
        /// gives.
        /// </summary>
        public static RETURN_CODE ctls_getConfigurationGroup(int group, ref byte[] tlv)
        {

            byte[] resMessage = new byte[256];

            // Example: group 2 gives "D2020002".
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D202" + group.ToString("X4")));
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            // Sent without the 0xFFE4 argument that ctls_getAllConfigurationGroups uses, and with
            // no follow-up reads.
            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                if (resMessage != null && resMessage.Length > 22 && resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

                // Length = byte24 + byte25 × 256, shifted by addition. Example: 10 and 2 give 522
                // bytes, copied from offset 27 + addition.
                tlv = new byte[resMessage[24 + addition] + resMessage[25 + addition] * 256];
                Array.Copy(resMessage, 27 + addition, tlv, 0, tlv.Length);
            }
            return result;
        }

        /// <summary>
        /// Reads the terminal data with D302 and returns as many bytes as the reply's length field
        /// gives.
        /// </summary>
        public static RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] resMessage = new byte[256];

            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D302"));
            // The framed command must reach 37 bytes.
            if (cmdMessage.Length < 21 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            if (resMessage.Length == 2 && resMessage[0] == 0)
            {
                return RETURN_CODE.INVALID_RESPONSE_RETURN;
            }
            else
            {
                int addition = 0;
                if (resMessage.Length > 19)
                {
                    if ((resMessage[2] == 0x30 && resMessage[3] == 0x30) || (resMessage[2] == 0xff && resMessage[3] == 0xff))
                    {
                        addition = 4;
                    }
                }
                // The status is read where the other commands read it: at 21, with the error
                // bytes at 22 and 23.
                if (resMessage[21 + addition] != 0)
                {
                    return Common.getIDGError(resMessage[22 + addition], resMessage[23 + addition]);
                }

                // Length = byte24 + byte25 × 256, shifted by addition. Example: 12 and 1 give 268.
                tlv = new byte[resMessage[24 + addition] + resMessage[25 + addition] * 256];
                Array.Copy(resMessage, 27 + addition, tlv, 0, tlv.Length);
            }
            return result;
        }

        /// <summary>
        /// Turns the L2 application on or off with D601. A failed reply is decoded here from fixed
        /// offsets, without addition or getIDGError.
        /// </summary>
        public static RETURN_CODE ctls_enableL2Application(bool enable)
        {
            // The payload is a single byte, 01 to enable and 00 to disable. Example: enable true
            // builds "D60101".
            byte[] cmdMessage = Common.makeCommand(Common.getByteArray("D601" + (enable ? "01" : "00")));
            byte[] resMessage = new byte[256];

            // The framed command only has to reach 4 bytes, the lowest bar in this class.
            if (cmdMessage.Length < 4)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }


            RETURN_CODE result = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);

            if (result != RETURN_CODE.EXEC_SUCCESS)
            {
                return result;
            }
            // Byte 2 being nonzero marks a failed reply. Byte 21 or 22 equal to 0x03 carries the
            // code.
            if (resMessage[2] != 0)
            {
                // Only replies of 25 or 33 bytes are decoded from bytes 23 and 24; a 24-byte reply
                // is handled on the else side.
                if (resMessage.Length == 25 || resMessage.Length == 33)
                {
                    if (resMessage[21] == 0x03)
                    {
                        // For 25- or 33-byte replies the code is byte23 × 256 + byte24. Example:
                        // 0x01 and 0x02 give 0x0102.
                        return (RETURN_CODE)((resMessage[23] << 8) + resMessage[24]);
                    }
                } else
                {
                    if (resMessage.Length == 24 && resMessage[22] == 0x03)
                    {
                        // For 24-byte replies the code is 0x80000000 + byte23. Example: 0x05 gives
                        // 0x80000005.
                        return (RETURN_CODE)(0x80000000 + resMessage[23]);
                    }
                }
                // A failed reply of any other length, or one without 0x03 at the checked byte,
                // gives the generic error.
                return RETURN_CODE.DEFAULT_GENERIC_ERROR_RETURN;
            }
            // Reaching here means byte 2 was zero, so result is EXEC_SUCCESS.
            return result;
        }

        /// <summary>
        /// Starts a transaction without amounts using D502. The timeout is checked, the fast EMV
        /// mode set, the command built by transactionCommand and sent, and emvEvent set on success.
        /// </summary>
        public static RETURN_CODE ctls_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {

            // timeout must be 1 to 999. Values outside that range are rejected before anything is
            // sent.
            if (timeout < 1 || timeout > 999)
            {
                return RETURN_CODE.INVALID_PARAM_VALUE_RETURN;
            }
            // The fast EMV mode is set before the send so that the command runs in that mode.
            IDTechComm.setFastEMV(isFastEMV);
            // The comm object is fetched before the send. It may be null, which the flag update
            // below allows for.
            IDTechComm comm = IDTechComm.currentComm();
            byte[] resMessage = new byte[256];

            // tags, forceOnline and timeout go to transactionCommand. No amount or type tags are
            // added for D502.
            byte[] cmdMessage = transactionCommand("D502", timeout, tags, forceOnline);
            RETURN_CODE value = RETURN_CODE.DEFAULT_GENERIC_ERROR_RETURN;
            // A framed command under 21 bytes returns here before emvEvent is touched, but after
            // the fast EMV mode has already been set.
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }
            value = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);
            if (value != RETURN_CODE.EXEC_SUCCESS)
            {
                // On a failed send emvEvent is left as it was, unlike ctls_startTransaction, which
                // clears it.
                return value;
            }
            // emvEvent is set only after a successful send, and only if a current comm object
            // exists.
            if (comm != null)
            {
                comm.emvEvent = true;
            }
            return value;
        }

        /// <summary>
        /// Starts a transaction without amounts on the KIII path. The timeout is fixed, the USB bus
        /// reset, and the reply checked against three error layouts.
        /// </summary>
        public static RETURN_CODE ctls_activateTransactionKIII(int timeout, byte[] tags, bool forceOnline)
        {
            byte[] resMessage = new byte[256];
            // The timeout passed in is always replaced with 999.
            timeout = 999;
            byte[] cmdMessage = transactionCommand("D502", timeout, tags, forceOnline);
            RETURN_CODE value = RETURN_CODE.DEFAULT_GENERIC_ERROR_RETURN;

            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }
            // The USB bus is reset before every send on this path.
            IDTechComm.forceResetUSBBusKIII();
            // sendCommandKIII gets 5000 as its last argument, separate from the 999 timeout placed
            // in the command.
            value = IDTechComm.sendCommandKIII(cmdMessage, ref resMessage, false, 5000);
            // A response timeout is reported as success on this path.
            if (value == RETURN_CODE.RSP_TIMEOUT_RETURN)
            {
                value = RETURN_CODE.EXEC_SUCCESS;
            }
            else
            {
                // An error reply cancels the pending wait for additional data before the error is
                // returned. One too short to carry the error at 30 and 31 gives it from 22 and 23,
                // where the other commands read it.
                if (resMessage.Length > 23 && resMessage.Length < 32 && resMessage[21] != 0)
                {
                    IDTechComm.cancelWaitForAdditionalDataKIII();
                    return Common.getIDGError(resMessage[22], resMessage[23]);
                }
                // Example: a 40-byte reply with byte 21 nonzero and byte 25 equal to 0x07 takes
                // its error from bytes 30 and 31.
                if (resMessage.Length > 31 && resMessage[21] != 0 && resMessage[25] == 0x07)
                {
                    IDTechComm.cancelWaitForAdditionalDataKIII();
                    return Common.getIDGError(resMessage[30], resMessage[31]);
                }
                // The three checks run in order and the first match wins. A reply that matches
                // none keeps the value returned by the send.
                if (resMessage.Length > 35 && resMessage[36] != 0)
                {
                    if (resMessage[37] == 0x05 || resMessage[41] == 0x05)
                    {
                        IDTechComm.cancelWaitForAdditionalDataKIII();
                        // The error here is built from bytes 36 and 30, in that order.
                        return Common.getIDGError(resMessage[36], resMessage[30]);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Starts a transaction with amounts on the standard path. After the range checks it sets
        /// the fast EMV mode, builds D501 with the amount, other amount and type tags, sends it,
        /// and sets or clears emvEvent by the outcome.
        /// </summary>
        public static RETURN_CODE ctls_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            // Both amounts must lie between 0 and 999999999. The timeout must be 1 to 999.
            if (amount < 0.0 || amount > 999999999.0)
            {
                // Example: an amount of -0.01 or 1000000000 returns INVALID_PARAM_VALUE_RETURN
                // before anything is built.
                return RETURN_CODE.INVALID_PARAM_VALUE_RETURN;
            }
            if (amtOther < 0.0 || amtOther > 999999999.0)
            {
                return RETURN_CODE.INVALID_PARAM_VALUE_RETURN;
            }
            if (timeout < 1 || timeout > 999)
            {
                return RETURN_CODE.INVALID_PARAM_VALUE_RETURN;
            }

            // The fast EMV mode is set only after all three range checks pass.
            IDTechComm.setFastEMV(isFastEMV);
            IDTechComm comm = IDTechComm.currentComm();
            byte[] resMessage = new byte[256];
            // Example: amount 12.34, amtOther 0, exponent 2 and type 0 add DF31 "000000001234",
            // DF0B "000000000000" and 9C "00", unless tags already holds those tags.
            byte[] cmdMessage = transactionCommand("D501", timeout, tags, forceOnline, "DF31", amountDigits(amount, exponent), "DF0B", amountDigits(amtOther, exponent), "9C", type.ToString("X2"));
            RETURN_CODE value = RETURN_CODE.DEFAULT_GENERIC_ERROR_RETURN;
            // A framed command under 21 bytes returns here and leaves emvEvent untouched.
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }
            value = IDTechComm.sendCommand(cmdMessage, ref resMessage, false);
            if (value != RETURN_CODE.EXEC_SUCCESS)
            {
                // A failed send clears emvEvent, and a successful one sets it.
                if (comm != null)
                {
                    comm.emvEvent = false;
                }
                return value;
            }
            else
            {
                if (comm != null)
                {
                    comm.emvEvent = true;
                }
            }
            return value;
        }

        /// <summary>
        /// The KIII counterpart of ctls_startTransaction. The amounts are not range-checked, the
        /// fast EMV mode and emvEvent are not touched, and the reply is checked against the same
        /// three error layouts as ctls_activateTransactionKIII.
        /// </summary>
        public static RETURN_CODE ctls_startTransactionKIII(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            byte[] resMessage = new byte[256];
            // The timeout passed in is always replaced with 999. A response timeout is treated as
            // success below.
            timeout = 999;
            // The payload matches ctls_startTransaction apart from the timeout, which is always
            // 999 here.
            byte[] cmdMessage = transactionCommand("D501", timeout, tags, forceOnline, "DF31", amountDigits(amount, exponent), "DF0B", amountDigits(amtOther, exponent), "9C", type.ToString("X2"));
            RETURN_CODE value = RETURN_CODE.DEFAULT_GENERIC_ERROR_RETURN;
            if (cmdMessage.Length < 5 + 16)
            {
                return RETURN_CODE.INVALID_RESPONSE_COMMAND_RETURN;
            }
            // The USB bus reset comes after the command is built and the length check passes,
            // right before the send.
            IDTechComm.forceResetUSBBusKIII();
            value = IDTechComm.sendCommandKIII(cmdMessage, ref resMessage, false, 5000);
            if (value == RETURN_CODE.RSP_TIMEOUT_RETURN)
            {
                value = RETURN_CODE.EXEC_SUCCESS;
            }
            else
            {
                // An error reply cancels the pending wait for additional data before returning the
                // decoded error. One too short to carry the error at 30 and 31 gives it from 22 and
                // 23, where the other commands read it.
                if (resMessage.Length > 23 && resMessage.Length < 32 && resMessage[21] != 0)
                {
                    IDTechComm.cancelWaitForAdditionalDataKIII();
                    return Common.getIDGError(resMessage[22], resMessage[23]);
                }
                // In replies longer than 31 bytes, an error is taken from bytes 30 and 31 only
                // when byte 25 is 0x07.
                if (resMessage.Length > 31 && resMessage[21] != 0 && resMessage[25] == 0x07)
                {
                    IDTechComm.cancelWaitForAdditionalDataKIII();
                    return Common.getIDGError(resMessage[30], resMessage[31]);
                }
                if (resMessage.Length > 35 && resMessage[36] != 0)
                {
                    if (resMessage[37] == 0x05 || resMessage[41] == 0x05)
                    {
                        IDTechComm.cancelWaitForAdditionalDataKIII();
                        return Common.getIDGError(resMessage[36], resMessage[30]);
                    }
                }
            }
            return value;
        }

        // A transaction command: its code, the timeout (4 bytes, low byte first), then the caller's
        // tags, then each given tag/value pair and DF23 (0000 when forced online, else 00, as the
        // EMV part builds it) that the caller's tags lack.
        private static byte[] transactionCommand(string code, int timeout, byte[] tags, bool forceOnline, params string[] tagValues)
        {
            // A null tags array is treated as empty, so only the added tags and DF23 are sent.
            if (tags == null)
            {
                tags = new byte[0];
            }
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tags);
            // tagValues is read as tag and value pairs, and an unpaired last entry is ignored.
            // Example: six entries give three pairs.
            for (int i = 0; i + 1 < tagValues.Length; i += 2)
            {
                // A tag already in the caller's tags keeps the caller's value; the default here is
                // added only when that tag is missing.
                if (!dict.ContainsKey(tagValues[i]))
                {
                    dict.Add(tagValues[i], tagValues[i + 1]);
                }
            }
            if (!dict.ContainsKey("DF23"))
            {
                dict.Add("DF23", forceOnline ? "0000" : "00");
            }
            // The command string is the code, then the timeout text from Common.getTimeout, then
            // the merged tags re-encoded by Common.encodeTags.
            return Common.makeCommand(Common.getByteArray(code + Common.getTimeout(timeout) + Common.getHexStringFromBytes(Common.encodeTags(dict))));
        }

        // An amount as 12 digits in minor units. Example: 12.34 with exponent 2 gives 000000001234.
        private static string amountDigits(double amount, int exponent)
        {
            // Math.Round rounds half to even by default, so 0.125 with exponent 2 scales to 12.5
            // and becomes 12. Values needing more than 12 digits are not cut: 999999999 with
            // exponent 4 gives 13 digits.
            return ((long)Math.Round(amount * Math.Pow(10, exponent))).ToString("D12");
        }

    }
}
