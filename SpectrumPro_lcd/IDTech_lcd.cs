using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using IDTechSDK;

namespace SpectrumPro_lcd
{
    class IDTech_lcd
    {
        static Dictionary<string, IDTech_lcd> _classDict;
        static object dictLock = new object();
        static bool clearFlag = false;

        #region "Properties"

        /// <summary>
        /// Returns the per-connection instance for this ip, creating it on first use. The lock
        /// covers the lazy creation of the dictionary and the check-then-add, so two threads asking
        /// for the same new ip get the same instance rather than one of them throwing on a
        /// duplicate key.
        /// </summary>
        public static IDTech_lcd classDict(string ip)
        {
            lock (dictLock)
            {
                // In single-instance mode every caller is folded onto one key. The ip is cleared
                // here so the next step swaps it for the default device address.
                if (IDT_Device.singleClassInstance == true)
                    ip = "";

                // A null or empty ip means the default device. The key is therefore IDT_Device._ip
                // as it stands at the moment of the call.
                if (ip == null || ip.Length == 0)
                    ip = IDT_Device._ip;

                if (_classDict == null)
                    _classDict = new Dictionary<string, IDTech_lcd>();

                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_lcd idtech_lcd = new IDTech_lcd();
                    _classDict.Add(ip, idtech_lcd);
                    return idtech_lcd;
                }
                return _classDict[ip];
            }
        }

        /// <summary>
        /// Both values come from the assembly file's version resource. Each call reads that
        /// resource twice, once for the name and once for the version.
        /// </summary>
        public static String DLL_Version()
        {
            string name = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("DLL Version: {0} {1}", name, version);
        }

        #endregion

        #region "Plain Text LCD General API Functions"

        /// <summary>
        /// The reply status sits at offset 8, or at offset 12 when the reply carries the longer
        /// error-code form. A reply of 8 bytes or fewer is treated as success.
        /// </summary>
        public static RETURN_CODE lcd_customDisplayMode(bool enable)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D705" + (enable ? "01" : "00"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            // Replies that start with 00 01, or carry 0x64 0x67 at offsets 2–3, have four extra
            // error-code bytes. Every later offset in the reply moves by extraEC.
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }
            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Clears the peripheral's input event buffer. 
        /// The peripheral has an input event buffer that keeps a record of the last peripheral event that occurred. 
        /// Clearing the buffer will remove this history stored in the SATURN LCD. 
        /// </summary>	
        /// <returns>RETURN_CODE_DO_SUCCESS if the operation is successful, otherwise RETURN_CODE_DO_NOT_SUCCESS.</returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_clearInputEvents()
        {
            byte[] response = new byte[9];
            byte[] payload = Common.getByteArray("D601");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (response.Length > 8)
            {
                if (response[7] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                {
                    //Not a known IDG tag, return error..for these command raw EC is placed in the first byte
                    return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
                }
            }

            return rt;
        }

        /// <summary>
        /// Waits for an input event to occur.
        /// An input event can be a key closure on the keypad, activation of a touch enabled prompt, 
        /// triggering of the external trigger pin, or activation of a device tamper sensor.
        /// The events supported for this command are:
	    ///     Key Closure:
	    ///     ASCII representation of the selected key is stored in the input buffer as a two byte code.
	    ///     For example, code for the numeric 3 key is ‘3’ and code for the 8 key is ‘8’
	    ///     Digits of 0-9, ENTER, CLEAR, and CANCEL are supported.
        ///     ENTER key on the SATURN LCD is mapped to the <Enter> character noted above.
	    ///     
        ///     Prompt Touch:
        ///     Values from 0x30 to 0x37 (in ASCII) represent a user touch for any of the eight possible display areas.
	    ///     
        ///     External Trigger:
        ///     If a trigger event is received, the value of 0x09 (ASCII for TAB), is stored in data buffer as a 2 byte value.
        ///     
        ///     Tamper:
        ///     In case of any device tamper activity, value of 0x0E (ASCII for SHIFT OUT) will be stored in the data buffer.
	    /// </summary>
	    /// <param name="timeout">timeout in seconds.</param>
        /// <returns>Key, Event, Error</returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_getInputEvent(byte timeout)
        {
            // A two-byte buffer is enough for the immediate acknowledgement. Event data that
            // arrives later is handed to the parser below.
            byte[] response = new byte[2] { 0, 0 };
            byte[] payload = Common.getByteArray("D60200");

            if (timeout < 30)
                timeout = 30;
            payload[2] = timeout;

            // The comm layer has to be told to expect a reply and further data before the command
            // goes out. If the order is reversed, an event that arrives quickly can be missed.
            IDTechComm.possibleResponse();
            IDTechComm.waitForAdditionalData();

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            // No reply within the wait means no event occurred. That is reported as success, not
            // as a failure.
            if (rt == RETURN_CODE.RETURN_CODE_NO_RESPONSE)
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            // This is the same error-code detection as the longer replies, shifted down by two
            // bytes. Here the status is at offset 6 and the error bytes at 2 and 3 + extraEC.
            if (response.Length > 4)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 6)
            {
                if (response[6 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                {
                    // The pending wait is cancelled before returning an error, so a later command
                    // does not inherit it.
                    IDTechComm.cancelWaitForAdditionalData();
                    return Common.getIDGError(response[2], response[3 + extraEC]);
                }
            }

            IDTechComm thisComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), IDT_Device._ip);
            // Clearing getEvent marks the event request as finished on this connection.
            if(thisComm != null)
                thisComm.getEvent = false;

            // Only a reply longer than 8 bytes carries event data. It is passed to the
            // connection's parser, which queues it, and the wait is cancelled first because the
            // data is already here.
            if (response.Length > 8)    //Add data to queue
            {
                IDTechComm.cancelWaitForAdditionalData();
                if (thisComm != null)
                    thisComm.parse.processReceivedData(IDT_Device.getDeviceType(), response, thisComm);
            }

            return rt;
        }

        public static RETURN_CODE lcd_captureSignature(int timeout, int format)
        {
            byte[] response = new byte[8];
            byte[] payload = Common.getByteArray("D603" + Common.getTimeout(timeout) + ((byte)format).ToString("X2"));

            // The listen timeout is set in milliseconds to the signature timeout plus the device's
            // own timeout. For example, timeout 30 with DEVICE_TIMEOUT 5 gives 35000 ms.
            IDTechComm.setListenTimeout((((timeout) + (IDT_Device.DEVICE_TIMEOUT)) * 1000));
            IDT_Device._timeout = timeout;

            if (payload.Length < 3)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            IDTechComm.waitForAdditionalData();

            // sigEvent is raised before the command is sent, so the comm layer treats what follows
            // as signature data.
            IDT_Device.sigEvent = true;

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Only the send result is checked. The status byte of the reply is not inspected here.
            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Clones an existing screen
        /// </summary>
        /// <param name="screenName">Specify name of screen to clone.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="cloneName">Specify Clone screen name.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="cloneID">If the IDTAIDGRETURNCODE is Status Code - CMN_SUCCESS the command succeeded, otherwise failed.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// </returns>
		/// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_cloneScreen(string screenName, string cloneName, ref ushort cloneID, string ip)
        {
            // An empty ip is replaced with the default device. A null ip is passed to getComm
            // unchanged, while classDict maps null to the default key.
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            // The work is done on the per-ip instance, with the connection already resolved, so
            // each device keeps its own state.
            return classDict(ip).lcd_cloneScreen(screenName, cloneName, ref cloneID, ip, comm);
        }

        private RETURN_CODE lcd_cloneScreen(string screenName, string cloneName, ref ushort cloneID, string ip, IDTechComm comm)
        {
            byte[] response = new byte[12];
            byte[] payload = Common.getByteArray("D103" + cHex(screenName) + cHex(cloneName));

            // An empty or null source name is rejected locally, without a round trip to the
            // device.
            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            // The clone ID is big-endian at bytes 10–11. For example, 0x01 0x2C gives 300. If the
            // reply is shorter than that, cloneID keeps the caller's value.
            if (response.Length > 10)
                cloneID = (ushort)((response[10] * 256) + response[11]);

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Builds a zero-terminated ASCII byte string. Characters outside ASCII become '?' under
        /// Encoding.ASCII, and a null str throws. For example, "AB" becomes 41 42 00.
        /// </summary>
        private static byte[] convertCString( string str)
        {
            byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(str);
            byte[] cString = new byte[asciiBytes.Length + 1];   //Include NULL character
            Array.Copy(asciiBytes, cString, asciiBytes.Length);
            // The last byte is already zero from the allocation. Setting it again keeps the
            // terminator explicit whatever the copy above wrote.
            cString[cString.Length - 1] = (byte)'\0';	//Verify NULL termination
            return cString;
        }

        /// <summary>
        /// A name or text as the commands carry it: the hex of its zero-terminated ASCII bytes. A
        /// null string goes out as an empty one. Each command starts with its own two-byte code:
        /// D1 screens, D2 objects, D3 stored screen info, D4 queries, D5 backlight, D6 input,
        /// D7 drawing, D8 line text and prompts; the second byte names the operation. The image
        /// commands keep their text form, told apart by the option their send names.
        /// </summary>
        private static string cHex(string str)
        {
            if (str == null)
                str = "";
            return Common.getHexStringFromBytes(convertCString(str));
        }

        /// <summary>
        /// Create a new screen  
        /// </summary>
        /// <param name="screenName">Specify name of screen.</param>
        /// <param name="screenID">If the IDTAIDGRETURNCODE is Status Code - CMN_SUCCESS the command succeeded, otherwise failed.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - CAPACITY_LIMIT	Maximum number of screens allowed (255)
        /// Status Code - ALREADY_EXIST	    Screen name already exist
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        /// <remarks>Function updated for IPC4,version 5.3.2.0</remarks>
        public static RETURN_CODE lcd_createScreen(string screenName, ref ushort screenID, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_createScreen(screenName, ref screenID, ip, comm);
        }

        private RETURN_CODE lcd_createScreen(string screenName, ref ushort screenID, string ip, IDTechComm comm)
        {
            byte[] response = new byte[14];
            byte[] payload = Common.getByteArray("D101" + cHex(screenName));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            // The screen ID is big-endian at bytes 12–13. For example, 0x00 0x05 gives ID 5. If
            // the reply is too short, screenID is left untouched.
            if (response.Length > 12)
                screenID = (ushort)((response[12] * 256) + response[13]);

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Destroys an existing screen.
        /// </summary>
        /// <param name="screenName">Specify Screen Name to destroy.  Max 128 ANSI chars, not including NULL.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
	    ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        /// <remarks>Function revised for IPC4, ver 5.3.2.0</remarks>
        public static RETURN_CODE lcd_destroyScreen(string screenName, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_destroyScreen(screenName, ip, comm);
        }

        private RETURN_CODE lcd_destroyScreen(string screenName, string ip, IDTechComm comm)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D102" + cHex(screenName));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Get the name of the current active screen
        /// </summary>
        /// <param name="screenName">Returns the screen name. Max 128 ANSI chars, not including NULL.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_getActiveScreen(ref string screenName, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_getActiveScreen(ref screenName, ip, comm);
        }

        private RETURN_CODE lcd_getActiveScreen(ref string screenName, string ip, IDTechComm comm)
        {
            byte[] response = new byte[266];
            byte[] payload = Common.getByteArray("D105");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            // Everything from byte 10 to the end of the reply is decoded as UTF-8 into the name.
            if (response.Length > 10)
            {
                byte[] nameBuffer = new byte[response.Length - 10];
                Array.Copy(response, 10, nameBuffer, 0, nameBuffer.Length);
                screenName = Encoding.UTF8.GetString(nameBuffer);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Shows an existing screen
        /// </summary>
        /// <param name="screenName">Name of screen to display.  Max 128 ANSI chars, not including NULL.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR        One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - NOT_EXIST         Screen name does not exist
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        /// <remarks>Function updated for IPC4,version 5.3.2.0</remarks>
        public static RETURN_CODE lcd_showScreen(string screenName, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_showScreen(screenName, ip, comm);
        }

        private RETURN_CODE lcd_showScreen(string screenName, string ip, IDTechComm comm)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D104" + cHex(screenName));

            // A name is required before anything is sent.
            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Add LED object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of LED object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="yCord">y coordinate position of screen object (0–180).</param>
        /// <param name="returnItem">Return the LCD object.</param>
        /// <param name="LED">Select one of the default LED or created/saved user LED</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_addLED(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, byte[] LED, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_addLED(screenName, objectName, alignment, xCord, yCord, ref returnItem, LED, ip, comm);
        }

        private RETURN_CODE lcd_addLED(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, byte[] LED, string ip, IDTechComm comm)
        {
            // Alignment is limited to 0–2. Because the parameter is a byte, the "< 0" tests can
            // never be true; only the upper bounds matter.
            if (alignment < 0 || alignment > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // The coordinates must stay within x 0–390 and y 0–180. Values outside that range are
            // rejected before sending.
            if (xCord < 0 || xCord > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (yCord < 0 || yCord > 180)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // The LED selector must be exactly two bytes.
            if (LED == null || LED.Length != 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // Object type 4 is used for an LED. Fields the LED does not use are passed as zero or
            // null.
            return classDict(ip).lcd_addItem(screenName, objectName, 4, alignment, xCord, yCord, 0, 0, 0, null, null, ref returnItem, null, ip, null, LED, comm);
        }

        /// <summary>
        /// Add Ethernet connectivity status image object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of image object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="yCord">y coordinate position of screen object (0–180).</param>
        /// <param name="returnItem">Return the LCD object.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_addEthernet(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_addEthernet(screenName, objectName, alignment, xCord, yCord, ref returnItem, ip, comm);
        }

        private RETURN_CODE lcd_addEthernet(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord < 0 || xCord > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (yCord < 0 || yCord > 180)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // Object type 5 is used for the Ethernet status image, with no label, color or LED.
            return classDict(ip).lcd_addItem(screenName, objectName, 5, alignment, xCord, yCord, 0, 0, 0, null, null, ref returnItem, null, ip, null, null, comm);
        }

        /// <summary>
        /// Add button object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="buttonName">Name of button object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="type">The button type (see the LCD_OBJ_TYPE enumeration for more detail): Regular/Start/End/Next/Previous </param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="yCord">y coordinate position of screen object (0–180).</param>
        /// <param name="label">Button name displayed upon the button in ASCII,  max of 40 characters.</param>
        /// <param name="returnItem">Return the LCD object.</param>
        /// <param name="callback">If you registered a button callback function with for this specific button, the function can receive and process button upon push events.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_addButton(string screenName, string buttonName, byte type, byte alignment, ushort xCord, ushort yCord, string label, ref lcdItem returnItem, buttonCallback callback, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_addButton(screenName, buttonName, type, alignment, xCord, yCord, label, ref returnItem, callback, ip, comm);
        }

        private RETURN_CODE lcd_addButton(string screenName, string buttonName, byte type, byte alignment, ushort xCord, ushort yCord, string label, ref lcdItem returnItem, buttonCallback callback, string ip, IDTechComm comm)
        {
            // The button type must be 0–4. Type 4 is the only one allowed to have no label.
            if (type < 0 || type > 4)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (alignment < 0 || alignment > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord < 0 || xCord > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (yCord < 0 || yCord > 180)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (label == null || label.Length == 0)
            {
                if (type != 4)
                    return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;
            }

            // The button callback travels with the item. The private lcd_addItem registers it for
            // button types.
            return classDict(ip).lcd_addItem(screenName, buttonName, type, alignment, xCord, yCord, 0, 0, 0, null, label, ref returnItem, callback, ip, null, null, comm);
        }

        /// <summary>
        /// Add text object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of image object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="yCord">y coordinate position of screen object (0–180).</param>
        /// <param name="width">Width of the text area in pixels.</param>
        /// <param name="height">Height of the text area in pixels.</param>
        /// <param name="fontID">Font of text in the text area, one of the three values supported by the SATURN LCD: 0- 2, 0 Small, 1 Medium, 2 Large.</param>
        /// <param name="color">Text color of the object.</param>
        /// <param name="label">Text message to be displayed inside the text area.</param>
        /// <param name="returnItem">Return the LCD object.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_addText(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_addText(screenName, objectName, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, ip, comm);
        }

        private RETURN_CODE lcd_addText(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord < 0 || xCord > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (yCord < 0 || yCord > 180)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // The text box can be slightly larger than the coordinate range: width up to 398 and
            // height up to 188.
            if (width < 0 || width > 398)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (height < 0 || height > 188)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (fontID < 0 || fontID > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // Colors are always six bytes.
            if (color == null || color.Length != 6)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // An empty label is accepted for text; only null is rejected.
            if (label == null)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            return classDict(ip).lcd_addItem(screenName, objectName, 3, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, null, ip, null, null, comm);
        }

        /// <summary>
        /// Add image object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of image object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="yCord">y coordinate position of screen object (0–180).</param>
        /// <param name="filename">Name of image file including file extension.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="returnItem">Return the LCD object.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0</remarks>
        public static RETURN_CODE lcd_addImage(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, string filename, ref lcdItem returnItem, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_addImage(screenName, objectName, alignment, xCord, yCord, filename, ref returnItem, ip, comm);
        }

        private RETURN_CODE lcd_addImage(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, string filename, ref lcdItem returnItem, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord < 0 || xCord > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (yCord < 0 || yCord > 180)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (filename == null || filename.Length == 0 || filename.Length > 128)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // Type 1 is an image. The file name is carried in the label slot.
            return classDict(ip).lcd_addItem(screenName, objectName, 1, alignment, xCord, yCord, 0, 0, 0, null, filename, ref returnItem, null, ip, null, null, comm);
        }

        /// <summary>
        /// Add object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="type">The object type (see the LCD_OBJ_TYPE enumeration for more detail): image/text/button/tenkey/LED </param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="yCord">y coordinate position of screen object (0–180).</param>
        /// <param name="width">Width of the text area in pixels.</param>
        /// <param name="height">Height of the text area in pixels.</param>
        /// <param name="fontID">Font of text in the text area, one of the three values supported by the SATURN LCD: 0- 2, 0 Small, 1 Medium, 2 Large.</param>
        /// <param name="color">Color of the text to display.</param>
        /// <param name="label">Text message to be displayed inside the text area.</param>
        /// <param name="returnItem">Return the LCD object.</param>
        /// <param name="callback">If you registered a button or ten-key callback function with for this specific object, the function can receive and process button upon push events.</param>
        /// <param name="callback2">If you registered a button or ten-key callback function with for this specific object, the function can receive and process key pressed events.</param>
        /// <param name="LED">Select one of the default LED or created/saved user LED</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_addItem(string screenName, string objectName, byte type, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, buttonCallback callback = null, string ip = "", tenKeyCallback callback2 = null, byte[] LED = null)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_addItem(screenName, objectName, type, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, callback, ip, callback2, LED, comm);
        }

        private RETURN_CODE lcd_addItem(string screenName, string objectName, byte type, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, buttonCallback callback = null, string ip = "", tenKeyCallback callback2 = null, byte[] LED = null, IDTechComm comm = null)
        {
            // Without a resolved connection, nothing is sent.
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;


            byte[] response = new byte[16];
            if (color == null)
                color = new byte[6];
            if (LED == null)
                LED = new byte[2];
            // Screen and object names, type, alignment, x, y, width, height, font, colour (6 bytes), LED (2 bytes), label.
            byte[] payload = Common.getByteArray("D201" + cHex(screenName) + cHex(objectName) + type.ToString("X2") + alignment.ToString("X2") + xCord.ToString("X4") + yCord.ToString("X4")
                + width.ToString("X4") + height.ToString("X4") + fontID.ToString("X2") + Common.getHexStringFromBytes(color) + Common.getHexStringFromBytes(LED) + cHex(label));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            // A fresh item is built only after the device reports success. On failure, the
            // caller's returnItem is left unchanged.
            returnItem = new lcdItem();
            returnItem.screenName = screenName;
            returnItem.objectName = objectName;

            // Each field is a big-endian ushort at a fixed offset: screen ID at 12, object ID at
            // 14, then top-left x and y and bottom-right x and y. A field is filled only if the
            // reply reaches that offset.
            if(response.Length > 12)
                returnItem.screenID = (ushort)((response[12] * 256) + response[13]);
            if(response.Length > 14)
                returnItem.objectID = (ushort)((response[14] * 256) + response[15]);
            if(response.Length > 16)
                returnItem.topLeftX = (ushort)((response[16] * 256) + response[17]);
            if(response.Length > 18)
                returnItem.topLeftY = (ushort)((response[18] * 256) + response[19]);
            if(response.Length > 20)
                returnItem.bottomRightX = (ushort)((response[20] * 256) + response[21]);
            if(response.Length > 22)
                returnItem.bottomRightY = (ushort)((response[22] * 256) + response[23]);

            // Only plain, start and end buttons get a callback entry. The key is screenName and
            // objectName joined with no separator, so "ab"+"c" and "a"+"bc" map to the same key.
            if ((type == (byte)LCD_OBJ_STATUS.LCD_BUTTON) || (type == (byte)LCD_OBJ_STATUS.LCD_BUTTON_START) || (type == (byte)LCD_OBJ_STATUS.LCD_BUTTON_END))
            {
                IDTechComm.currentComm(ip).addButtonToDict((screenName + objectName), callback);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Update the label of an existing image object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of image object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="label">Text label to show for the image object.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_updateLabel(string screenName, string objectName, string label, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_updateLabel(screenName, objectName, label, ip, comm);
        }

        private RETURN_CODE lcd_updateLabel(string screenName, string objectName, string label, string ip, IDTechComm comm)
        {
            // A label update needs a non-empty label.
            if (label == null || label.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;


            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D202" + cHex(screenName) + cHex(objectName) + cHex(label));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Update the color of an existing image object to the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object was added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of object to be added.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="color">Color of the item to show for the object.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_updateColor(string screenName, string objectName, byte[] color, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_updateColor(screenName, objectName, color, ip, comm);
        }

        private RETURN_CODE lcd_updateColor(string screenName, string objectName, byte[] color, string ip, IDTechComm comm)
        {
            // A color update needs exactly six color bytes.
            if (color == null || color.Length != 6)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;


            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D203" + cHex(screenName) + cHex(objectName) + Common.getHexStringFromBytes(color));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Update the position of an existing object on the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object exists.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of object that will be updated.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="alignment">Align Left/Center/Right</param>
        /// <param name="new_xCord">x coordinate position of screen object (0–390).</param>
        /// <param name="new_yCord">y coordinate position of screen object (0–180).</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_updatePosition(string screenName, string objectName, byte alignment, ushort new_xCord, ushort new_yCord, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_updatePosition(screenName, objectName, alignment, new_xCord, new_yCord, ip, comm);
        }

        private RETURN_CODE lcd_updatePosition(string screenName, string objectName, byte alignment, ushort new_xCord, ushort new_yCord, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 2)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (new_xCord < 0 || new_xCord > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (new_yCord < 0 || new_yCord > 180)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;


            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D204" + cHex(screenName) + cHex(objectName) + alignment.ToString("X2") + new_xCord.ToString("X4") + new_yCord.ToString("X4"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Remove an existing object from the screen
        /// </summary>
        /// <param name="screenName">Name of screen where object exists.  Max 128 ANSI chars, not including NULL.</param>
        /// <param name="objectName">Name of object to be removed.  Max 128 ANSI chars, not including NULL.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_removeItem(string screenName, string objectName, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_removeItem(screenName, objectName, ip, comm);
        }

        private RETURN_CODE lcd_removeItem(string screenName, string objectName, string ip, IDTechComm comm)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D205" + cHex(screenName) + cHex(objectName));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            // Once the device confirms the removal, the local callbacks are dropped. Button
            // callbacks use the same joined key as when they were added. Ten-key callbacks are
            // keyed by screen name only, so every ten-key entry for that screen is removed.
            IDTechComm.currentComm(ip).removeButtonFromDict(screenName + objectName);
            IDTechComm.currentComm(ip).removeTenKeyFromDict(screenName);

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Get the name and ID of the button object has been pressed. (blocking function)
        /// </summary>
        /// <param name="screenID">The pressed button's screen ID.</param>
        /// <param name="objectID">The pressed button's object ID.</param>
        /// <param name="screenName">The pressed button's screen name.</param>
        /// <param name="objectName">The pressed button's object name.</param>
        /// <param name="isLongPress">Whether the pressed button is pressed down long than 4 seconds</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// Status Code - SCREEN_ID_ERROR   Specified screen name or ID not found
        /// Status Code - OBJECT_ID_ERROR   Specified item name or ID not found
        /// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_getButtonEvent(ref ushort screenID, ref ushort objectID, ref string screenName, ref string objectName, ref Boolean isLongPress, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_getButtonEvent(ref screenID, ref objectID, ref screenName, ref objectName, ref isLongPress, ip, comm);
        }

        private RETURN_CODE lcd_getButtonEvent(ref ushort screenID, ref ushort objectID, ref string screenName, ref string objectName, ref Boolean isLongPress, string ip, IDTechComm comm)
        {
            // The command goes through the execute lock like every other call, so a button poll
            // cannot interleave with another command on the same connection.
            bool applyExecuteLock = true;

            byte[] screenInfo = new byte[128];

            byte[] payload = Common.getByteArray("D206");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref screenInfo, applyExecuteLock);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;
            else
            {
                //Preferred, result will be skipped during IDG clearing process, ie. consecutive button press  
                if( (screenInfo.Length == 1) && (screenInfo[0] == 0x00))
                    return RETURN_CODE.RETURN_CODE_NO_RESPONSE;

                int extraEC = 0;
                // In button events the status sits at offset 4 + extraEC, and the error code is
                // read from bytes 0 and 1 + extraEC.
                if (screenInfo.Length > 3)    //Verify IDG status code
                {
                    if ((screenInfo[0] == 0x00 && screenInfo[1] == 0x01) || (screenInfo[2] == 0x64 && screenInfo[3] == 0x67))
                        extraEC = 4; //Two EC bytes
                }

                if (screenInfo.Length > 4 + extraEC && screenInfo[4 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(screenInfo[0], screenInfo[1 + extraEC]);

                // Fields are parsed only from replies longer than 24 bytes. Shorter successful
                // replies leave all the ref outputs as they were.
                if (screenInfo.Length > 24)
                {
                    // Screen ID and object ID are big-endian at 6–7 and 8–9. For example, 00 02 00
                    // 07 gives screen 2 and object 7.
                    screenID = (ushort)((screenInfo[6] * 0x0100) + screenInfo[7]);
                    objectID = (ushort)((screenInfo[8] * 0x0100) + screenInfo[9]);

                    // Zero in bytes 10–11 means the event carries no names, so both names are
                    // returned empty.
                    if ((screenInfo[10] == 0) && (screenInfo[11] == 0))
                    {
                        screenName = "";
                        objectName = "";
                    }
                    else
                    {
                        // dataLength is the big-endian length at 12–13, and it bounds the scan. The
                        // screen name runs from byte 14 to the first zero byte, but never past
                        // index 16 + dataLength. For example, dataLength 5 stops the scan by index 21.
                        int dataLength = ((screenInfo[12] * 256) + screenInfo[13]);
                        int index = 14;

                        for (; index < screenInfo.Length && (screenInfo[index] != 0) && index <= (16 + dataLength); ++index) ;
                        byte[] nameBuffer = new byte[Math.Min(index - 14, screenInfo.Length - 14 - extraEC)];
                        Array.Copy(screenInfo, 14 + extraEC, nameBuffer, 0, nameBuffer.Length);
                        screenName = Encoding.UTF8.GetString(nameBuffer);

                        // The object name starts two bytes past the end of the screen name, capped
                        // at the reply length. It runs to the next zero byte, but never past 18 +
                        // dataLength.
                        int objectNameStart = index = Math.Min(index + 2, screenInfo.Length);
                        for (; index < screenInfo.Length && (screenInfo[index] != 0) && index <= (18 + dataLength); ++index) ;
                        byte[] buttonBuffer = new byte[index - objectNameStart];
                        Array.Copy(screenInfo, objectNameStart, buttonBuffer, 0, buttonBuffer.Length);
                        objectName = Encoding.UTF8.GetString(buttonBuffer);            
                    }

                    // The long-press flag is the second-to-last byte of the reply. A value of 1
                    // means the button was held.
                    isLongPress = ((screenInfo[screenInfo.Length - 2]) == (byte)0x01);
                }
            }

            return rt;
        }

        /// <summary>
        /// Store a screen structure to the device’s non-volatile memory
        /// </summary>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_storeScreenInfo(string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_storeScreenInfo(ip, comm);
        }

        private RETURN_CODE lcd_storeScreenInfo(string ip, IDTechComm comm)
        {
            byte[] response = new byte[8];
            byte[] payload = Common.getByteArray("D301");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Load the saved screen structure from the device’s non-volatile memory
        /// </summary>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_loadScreenInfo(string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_loadScreenInfo(ip, comm);
        }

        private RETURN_CODE lcd_loadScreenInfo(string ip, IDTechComm comm)
        {
            byte[] response = new byte[8];
            byte[] payload = Common.getByteArray("D302");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Clear a screen structure and data stored to the device’s non-volatile memory
        /// </summary>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_clearScreenInfo(string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_clearScreenInfo(ip, comm);
        }

        private RETURN_CODE lcd_clearScreenInfo(string ip, IDTechComm comm)
        {
            byte[] response = new byte[8];
            byte[] payload = Common.getByteArray("D303");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Get the summary of the screen structure.
        /// </summary>
        /// <param name="screenNumbers">Return the number of screen contained in the summary</param>
        /// <param name="returnScreens">Dictionary (name/['Key':screenID] pair) to return the screen names</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_getAllScreens(ref Byte screenNumbers, ref Dictionary<ushort, string> returnScreens, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_getAllScreens(ref screenNumbers, ref returnScreens, ip, comm);
        }
        
        private RETURN_CODE lcd_getAllScreens(ref Byte screenNumbers, ref Dictionary<ushort, string> returnScreens, string ip, IDTechComm comm)
        {
            byte[] response = new byte[512];
            byte[] payload = Common.getByteArray("D401");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            // The screen count comes from the device at byte 10. It is not recounted from the
            // entries below.
            if (response.Length > 10)
                screenNumbers = response[10];

            // The dictionary is always replaced, so a caller that passes in an existing dictionary
            // gets a new one back.
            returnScreens = new Dictionary<ushort, string>();
            if (response.Length > 14)
            {
                // dataLength is the big-endian length of the entry list starting at byte 16. Each entry
                // is a 2-byte ID followed by a zero-terminated name. For example, dataLength 0x000A
                // stops reading at min(28, reply length).
                int dataLength = ((response[12] * 256) + response[13]);
                int end = Math.Min(18 + dataLength, response.Length);
                for (int index = 16; index < (16 + dataLength) && index + 2 <= end; index++)
                {
                    // The two post-increments consume the ID bytes. The loop's own index++ then
                    // steps over the name's zero terminator.
                    ushort id = (ushort)((response[index++] * 256 ) + response[index++]);
                    int start = index;
                    for (; index < end && (response[index] != 0); index++) ;
                    byte[] nameBuffer = new byte[index - start];
                    Array.Copy(response, start, nameBuffer, 0, nameBuffer.Length);
                    string name = Encoding.UTF8.GetString(nameBuffer);

                    // If an ID repeats, the later name wins instead of Add throwing.
                    if( returnScreens.ContainsKey(id) )
                        returnScreens.Remove(id);
                    returnScreens.Add(id, name);
                }
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Get the summary of objects associated with the screen
        /// </summary>
        /// <param name="screenName">Specify name of screen.</param>
        /// <param name="objectNumbers">Return the number of objects within the screen</param>
        /// <param name="returnObjects">Dictionary (name/['Key':objectID] pair) to return the object names</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_getAllObjects(string screenName, ref Byte objectNumbers, ref Dictionary<ushort, string> returnObjects, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_getAllObjects(screenName, ref objectNumbers, ref returnObjects, ip, comm);
        }

        private RETURN_CODE lcd_getAllObjects(string screenName, ref Byte objectNumbers, ref Dictionary<ushort, string> returnObjects, string ip, IDTechComm comm)
        {
            byte[] response = new byte[512];
            byte[] payload = Common.getByteArray("D402" + cHex(screenName));

            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            if (response.Length > 10)
                objectNumbers = response[10];


            returnObjects = new Dictionary<ushort, string>();
            if (response.Length > 14)
            {
                int dataLength = ((response[12] * 256) + response[13]);
                int end = Math.Min(18 + dataLength, response.Length);
                for (int index = 16; index < (16 + dataLength) && index + 2 <= end; index++)
                {
                    ushort id = (ushort)((response[index++] * 256) + response[index++]);
                    int start = index;
                    for (; index < end && (response[index] != 0); index++) ;
                    byte[] nameBuffer = new byte[index - start];
                    Array.Copy(response, start, nameBuffer, 0, nameBuffer.Length);
                    string name = Encoding.UTF8.GetString(nameBuffer);

                    if (returnObjects.ContainsKey(id))
                        returnObjects.Remove(id);
                    returnObjects.Add(id, name);
                }
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Query the existence of the Screen name
        /// </summary>
        /// <param name="screenName">Specify name of screen.</param>
        /// <param name="result">Return the result of the query:
        ///     1                QUERY_DATA_FOUND
        ///     BYTE             QUERY_DATA_NOT_FOUND
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_queryScreenbyName(string screenName, ref byte result, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_queryScreenbyName(screenName, ref result, ip, comm);
        }

        private RETURN_CODE lcd_queryScreenbyName(string screenName, ref byte result, string ip, IDTechComm comm)
        {
            byte[] response = new byte[8];
            byte[] payload = Common.getByteArray("D403" + cHex(screenName));

            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            if (response.Length > 10)
                result = response[10];

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Get the summary of objects associated with the screen
        /// </summary>
        /// <param name="screenName">Specify name of screen.</param>
        /// <param name="objectNumbers">Return the number of objects within the screen</param>
        /// <param name="returnItems">List (name) to return the object names</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_queryObjectbyName(string screenName, ref Byte objectNumbers, ref List<string> returnItems, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_queryObjectbyName(screenName, ref objectNumbers, ref returnItems, ip, comm);
        }

        private RETURN_CODE lcd_queryObjectbyName(string screenName, ref Byte objectNumbers, ref List<string> returnItems, string ip, IDTechComm comm)
        {
            byte[] response = new byte[512];
            byte[] payload = Common.getByteArray("D404" + cHex(screenName));

            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            if (response.Length > 10)
                objectNumbers = response[10];


            returnItems = new List<string>();
            if (response.Length > 14)
            {
                int dataLength = ((response[12] * 256) + response[13]);
                // Here the entries are bare zero-terminated names with no ID, read in the same
                // window. Duplicate names are kept, because this is a list.
                int end = Math.Min(16 + 2 + dataLength, response.Length);
                for (int index = 16; index < (16 + dataLength) && index < end; index++)
                {
                    int start = index;
                    for (; index < end && (response[index] != 0); index++) ;
                    byte[] nameBuffer = new byte[index - start];
                    Array.Copy(response, start, nameBuffer, 0, nameBuffer.Length);
                    string name = Encoding.UTF8.GetString(nameBuffer);
                    returnItems.Add(name);
                }
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Query the existence of the Screen ID
        /// </summary>
        /// <param name="screenID">Specify ID of screen.</param>
        /// <param name="result">Return the result of the query:
        ///     1                QUERY_DATA_FOUND
        ///     BYTE             QUERY_DATA_NOT_FOUND
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_queryScreenbyID(ushort screenID, ref byte result, ref string screenName, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_queryScreenbyID(screenID, ref result, ref screenName, ip, comm);
        }


        private RETURN_CODE lcd_queryScreenbyID(ushort screenID, ref byte result, ref string screenName, string ip, IDTechComm comm)
        {
            byte[] response = new byte[134];
            byte[] payload = Common.getByteArray("D405" + screenID.ToString("X4"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            if (response.Length > 10)
                result = response[10];

            // The name is reset first, so a short reply returns an empty name rather than the
            // caller's old value.
            screenName = "";
            if (response.Length > 12)
            {
                // The name is everything from byte 12 to the end of the reply, decoded as UTF-8.
                byte[] nameBuffer = new byte[response.Length - 12];
                Array.Copy(response, 12, nameBuffer, 0, nameBuffer.Length);
                screenName = Encoding.UTF8.GetString(nameBuffer);
            }


            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Get the summary of objects associated with the screen
        /// </summary>
        /// <param name="objectID">Specify ID of object.</param>
        /// <param name="objectNumbers">Return the number of objects within the screen</param>
        /// <param name="returnItems">List (name) to return the object names</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        ///
        /// The function returns one of the following values if there is an error:
        ///   Status Code - POLLDEVICE_ERROR    Undefined command error
		/// </returns>
        /// <remarks>Function added, version 5.3.0.0</remarks>
        public static RETURN_CODE lcd_queryObjectbyID(ushort objectID, ref byte objectNumbers, ref List<string> returnItems, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_queryObjectbyID(objectID, ref objectNumbers, ref returnItems, ip, comm);
        }

        private RETURN_CODE lcd_queryObjectbyID(ushort objectID, ref byte objectNumbers, ref List<string> returnItems, string ip, IDTechComm comm)
        {
            byte[] response = new byte[512];
            byte[] payload = Common.getByteArray("D406" + objectID.ToString("X4"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            if (response.Length > 10)
                objectNumbers = response[10];

            returnItems = new List<string>();
            if (response.Length > 14)
            {
                int dataLength = ((response[12] * 256) + response[13]);
                int end = Math.Min(18 + dataLength, response.Length);
                for (int index = 16; index < (16 + dataLength) && index < end; index++)
                {
                    int start = index;
                    for (; index < end && (response[index] != 0); index++) ;
                    byte[] nameBuffer = new byte[index - start];
                    Array.Copy(response, start, nameBuffer, 0, nameBuffer.Length);
                    string name = Encoding.UTF8.GetString(nameBuffer);
                    returnItems.Add(name);
                }
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

		#endregion

        #region "Plain Text LCD Special Function API"

        public static RETURN_CODE lcd_setBacklight(byte backlightVal, string ip)
        {
            if (ip != null)
                if (ip.Length == 0)
                    ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;

            return classDict(ip).lcd_setBacklight(backlightVal, ip, comm);
        }

        private RETURN_CODE lcd_setBacklight(byte backlightVal, string ip, IDTechComm comm)
        {
            byte[] response = new byte[10];

            // The brightness must be 0–100. Zero is raised to 1, so this call cannot turn the
            // light fully off; the code's own comment treats 1 as the lowest setting.
            if (backlightVal > 100)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (backlightVal < 1) //Just in case it is careless to engage the back light, since this setting will consume energy...
                backlightVal = 1;   //1 is the lowest intensity you can set...
            byte[] payload = Common.getByteArray("D501" + backlightVal.ToString("X2"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = comm.executeCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }
        
        /// <summary>
        /// Draw plain text in the defined area of the LCD graphical interface
	    /// </summary>
	    /// <param name="xCord">x coordinate position of left upper corner of drawing area.</param>
        /// <param name="yCord">y coordinate position of left upper corner of drawing area.</param>
	    /// <param name="xWidth">Width of the drawing area in pixels.</param>
	    /// <param name="yWidth">Height of the drawing area in pixels.</param>
	    /// <param name="font">
        ///     Font of text in the text area.
        ///     One of the three values supported by the SATURN LCD.
        ///     0—FONT_SMALL	
        ///     1—FONT_MEDIUM
        ///     2—FONT_LARGE
        /// </param>
        /// <param name="style">
        ///     100—STYLE_NORMAL
        ///     101—STYLE_BOLD
        /// </param>
        /// <param name="displayProp">
        ///     Screen Display transition effect, valid for all lines displayed during this command until reset to default.
        ///     Device_Default 0
        ///     Write_To_BK_IMAGE 1
        ///     Disable_Screen_Clearing 2
        ///     Write_To_BK_IMAGE_and_Disable_Screen_Clearing 3
        ///     Show_On_Screen_Immediately 4
        ///     Write_To_BK_IMAGE_and_Show_On_Screen_Immediately 5
        ///     Disable_Screen_Clearing_and_Show_On_Screen_Immediately 6
        ///     Write_To_BK_IMAGE_and_Disable_Screen_Clearing_and_Show_On_Screen_Immediately 7
        /// </param>
	    /// <param name="text">Text message to be displayed inside the text area.</param>
	    /// <param name="identifier">Unique per text area identifier for future updates, 4 character/byte.
        ///                             Gets value only when displayProp is 0,1,4 or 5.
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_displayText(int xCord, int yCord, int xWidth, int yWidth, int font, int style, int displayProp, string text, ref byte[] identifier)
        {
            if (text == null || text.Length < 1)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // All geometry, font, style and mode values must be non-negative. The upper bounds
            // follow the screen: x and width up to 390, y and height up to 180, font 0–2, style
            // 0–1, display mode 0–7, and text up to 390 characters.
            if (xCord < 0 || yCord < 0 || xWidth < 0 || yWidth < 0 || font < 0 || style < 0 || displayProp < 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord > 390 || yCord > 180 || xWidth > 390 || yWidth > 180 || font > 2 || style > 1 || displayProp > 7 || text.Length > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;


            byte[] response = new byte[12];
            byte[] payload = Common.getByteArray("D701" + xCord.ToString("X4") + yCord.ToString("X4") + xWidth.ToString("X4") + yWidth.ToString("X4") + font.ToString("X2") + style.ToString("X2") + displayProp.ToString("X2") + cHex(text));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            // This overload passes an extra argument of 1. The other display calls pass 2 and 3 or
            // nothing, so the value tells the comm layer which kind of call is being made.
            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true, 1);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // The 4-byte identifier follows the status, at bytes 10–13. A shorter reply leaves the
            // caller's identifier as it was.
            if (response.Length > 13)
            {
                identifier = new byte[] { response[10], response[11], response[12], response[13] };
            }

            return rt;
        }

        /// <summary>
        /// Displays button on LCD with selected colors and text
	    /// </summary>
	    /// <param name="xCord">x coordinate position of left upper corner of drawing area.</param>
        /// <param name="yCord">y coordinate position of left upper corner of drawing area.</param>
	    /// <param name="xWidth">Width of the drawing area in pixels.</param>
	    /// <param name="yWidth">Height of the drawing area in pixels.</param>
	    /// <param name="font">
        ///     Font of text in the text area.
        ///     One of the three values supported by the SATURN LCD.
        ///     0—FONT_SMALL	
        ///     1—FONT_MEDIUM
        ///     2—FONT_LARGE
        /// </param>
        /// <param name="style">
        ///     100—STYLE_NORMAL
        ///     101—STYLE_BOLD
        /// </param>
        /// <param name="displayProp">
        ///     Screen Display transition effect, valid for all lines displayed during this command until reset to default.
        ///     Device_Default 0
        ///     Write_To_BK_IMAGE 1
        ///     Disable_Screen_Clearing 2
        ///     Write_To_BK_IMAGE_and_Disable_Screen_Clearing 3
        ///     Show_On_Screen_Immediately 4
        ///     Write_To_BK_IMAGE_and_Show_On_Screen_Immediately 5
        ///     Disable_Screen_Clearing_and_Show_On_Screen_Immediately 6
        ///     Write_To_BK_IMAGE_and_Disable_Screen_Clearing_and_Show_On_Screen_Immediately 7
        /// </param>
	    /// <param name="text">Text message to be displayed inside the text area.</param>
	    /// <param name="identifier">Unique per text area identifier for future updates, 4 character/byte.
        ///                             Gets value only when displayProp is 0,1,4 or 5.
        /// </param>
	    /// <param name="foreRGB">Foreground colors.</param>
	    /// <param name="backRGB">Background colors.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - DATA_ERROR	    One or more of the submitted parameters is outside the acceptable range 
        /// Status Code - POLLDEVICE_ERROR  Undefined command error
        /// Status Code - OUT_OF_BOUNDS	    Coordinates out of screen bound
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_displayButton(int xCord, int yCord, int xWidth, int yWidth, int font, int style, int displayProp, string text, ref byte[] identifier, byte[] foreRGB, byte[] backRGB)
        {
            if (foreRGB != null)
                if (foreRGB.Length != 6)
                    foreRGB = null;
            if (backRGB != null)
                if (backRGB.Length != 6)
                    foreRGB = null;
            // Colors are sent only as a pair. If either the foreground or the background is
            // missing, both are dropped and the device defaults apply.
            if (foreRGB != null && backRGB == null)
                foreRGB = null;
            if (foreRGB == null && backRGB != null)
                backRGB = null;

            if (text == null || text.Length < 1)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord < 0 || yCord < 0 || xWidth < 0 || yWidth < 0 || font < 0 || style < 0 || displayProp < 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            if (xCord > 390 || yCord > 180 || xWidth > 390 || yWidth > 180 || font > 2 || style > 1 || displayProp > 7 || text.Length > 390)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;


            byte[] response = new byte[12];
            byte[] payload = Common.getByteArray("D702" + xCord.ToString("X4") + yCord.ToString("X4") + xWidth.ToString("X4") + yWidth.ToString("X4") + font.ToString("X2") + style.ToString("X2") + displayProp.ToString("X2") + cHex(text) + Common.getHexStringFromBytes(foreRGB) + Common.getHexStringFromBytes(backRGB));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            if (response.Length > 13)
            {
                identifier = new byte[] { response[10], response[11], response[12], response[13] };
            }

            return rt;
        }

        public static RETURN_CODE lcd_setForeBackColor(byte[] foreRGB, byte[] backRGB)
        {
            byte[] response = new byte[128];
            byte[] payload = Common.getByteArray("D703" + Common.getHexStringFromBytes(foreRGB) + Common.getHexStringFromBytes(backRGB));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // After the colors are set, the display is cleared. The result of the clear does not
            // change the returned code.
            lcd_clearDisplay(0);

            return rt;
        }

        /// <summary>
        /// User can call this API to cancel prompt set by display prompt command.
	    /// The function clears the RAM based image created by Display_Text command and picks back back image file as base image
	    /// If there is no back image file, the plain white screen will be displayed 
	    /// </summary>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_resetInitialState()
        {
            byte[] response = new byte[12];
            byte[] payload = Common.getByteArray("D704");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Clears a single line of text in LCD display memory. Rows are numbered 1 to 2.
        /// </summary>
        /// <param name="lineNumber">Line number. Rows are numbered 1 to 2.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// </returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_clearDisplay(int lineNumber)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D801" + ((byte)lineNumber).ToString("X2"));
            // clearFlag marks that a clear is in progress. The retry sends below happen only while
            // it is set, and it is reset before returning.
            clearFlag = true;

            if (payload.Length < 1)
                return RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR;

            //Will cancel all the (3) possibilities
            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);

            // A failed first send is followed by up to three further sends with no payload, each
            // made only while the previous one has still not succeeded.
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) 
            {   //Assert the existence of a prompt existence
                if (clearFlag)
                    rt = IDTechComm.sendCommand(null, ref response, true);
            }
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS && clearFlag) 
            {   //Assert the existence of a prompt existence
                rt = IDTechComm.sendCommand(null, ref response, true);
            }
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS && clearFlag) 
            {   //Assert the existence of a prompt existence
                rt = IDTechComm.sendCommand(null, ref response, true);
            }
            // Even on success, a non-zero first reply byte causes one more empty send.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && response[0] != 0 && clearFlag) 
            {
                rt = IDTechComm.sendCommand(null, ref response, true);
            }

            clearFlag = false;
            return rt;
        }

        /// <summary>
        /// Deletes all lines at once in LCD display memory.
        /// LCD line values may be set using the Save Prompt command.
        /// The line values set in the memory are cleared.
        /// </summary>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// </returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_clearAllLines()
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D802");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // In this shorter reply form the status is byte 0. When an 8- or 10-byte reply has
            // 0x64 0x67 at 2–3, the big-endian bytes 4–5 are returned directly as the RETURN_CODE.
            // For example, 0x01 0x02 gives 258. Any other failure becomes DO_NOT_SUCCESS.
            if (response[0] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
            {
                if (response.Length == 8 || response.Length == 10)
                    if (response[2] == 0x64 && response[3] == 0x67)
                        return (RETURN_CODE)((response[4] << 8) + response[5]);

                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
            }

            return rt;
        }
        
        /// <summary>
        /// Stores a text message to the specified saved prompt. 
        /// One or more default prompts may already be stored on LCD. 
        /// Up to 23 prompts may be stored. 
        /// A prompt may be 410 bytes in length.
        /// A prompt may be saved to a line of text on the LCD. The text may be truncated if it is too long.
        /// </summary>
        /// <param name="promptNumber">Prompt number. Range is 1-23.</param>
        /// <param name="prompt">Text message to be saved.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// RETURN_CODE_NOT_SUPPORT     Command not available
        /// </returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_savePrompt(int promptNumber, string prompt)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D803" + ((byte)promptNumber).ToString("X2") + cHex(prompt));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (response[0] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
            {
                if (response.Length == 8 || response.Length == 10)
                    if (response[2] == 0x64 && response[3] == 0x67)
                        return (RETURN_CODE)((response[4] << 8) + response[5]);

                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
            }

            return rt;
        }

        /// <summary>
        /// Displays a message stored at a specified prompt number at a user specified line number
        /// </summary>
        /// <param name="promptNumber">Saved prompt number. Range is 1-23.</param>
        /// <param name="lineNumber">Line number. Rows are numbered 1 to 2.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// </returns>
        /// <remarks>Function udpated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_displayPrompt(int promptNumber, int lineNumber)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D804" + ((byte)promptNumber).ToString("X2") + ((byte)lineNumber).ToString("X2"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (response[0] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
            {
                if (response.Length == 8 || response.Length == 10)
                    if (response[2] == 0x64 && response[3] == 0x67)
                        return (RETURN_CODE)((response[4] << 8) + response[5]);

                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
            }

            return rt;
        }

        /// <summary>
        /// Displays the message specified by the function parameter in the specified line number.
        /// </summary>
        /// <param name="lineNumber">	
        /// LCD display line number where message is to be written.
        /// Rows are numbered 1 to 2.
        /// </param>
        /// <param name="message"> 
        /// String to be saved and displayed.
        /// String field is between 0 and 128 printable ASCII characters.
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// </returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_displayMessage(int lineNumber, string message)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D805" + ((byte)lineNumber).ToString("X2") + cHex(message));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (response[0] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
            {
                if (response.Length == 8 || response.Length == 10)
                    if (response[2] == 0x64 && response[3] == 0x67)
                        return (RETURN_CODE)((response[4] << 8) + response[5]);

                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
            }

            return rt;
        }

        /// <summary>
        /// Sets the backlight of the display (If (Enable = TRUE) - on; If (Enable = FALSE) - off).
        /// </summary>
        /// <param name="enable">Turn the backlight on (true) or off (false).</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// </returns>
        /// <remarks>Function updated, version 5.2.1</remarks>
        public static RETURN_CODE lcd_enableBacklight(bool enable)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D502" + (enable ? "01" : "00"));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (response[0] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
            {
                if (response.Length == 8 || response.Length == 10)
                    if (response[2] == 0x64 && response[3] == 0x67)
                        return (RETURN_CODE)((response[4] << 8) + response[5]);

                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
            }

            return rt;
        }

        /// <summary>
        /// Orders the current status of the backlight (either enabled or disabled), 
        /// whether it is set via a command or automatic display output. 
        /// </summary>
        /// <param name="enabled">
        /// TRUE if the backlight is enabled. </br>
        /// FALSE if the the backlight is disabled.
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// RETURN_CODE_DO_SUCCESS	This API call is successful.
        /// 
        /// The function returns one of the following values if there is an error:
        /// RETURN_CODE_DO_NOT_SUCCESS	This API call is not successful.
        /// </returns>
        public static RETURN_CODE lcd_getBacklightStatus(ref bool enabled)
        {
            byte[] response = new byte[10];
            byte[] payload = Common.getByteArray("D503");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (response[0] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
            {
                if (response.Length == 8 || response.Length == 10)
                    if (response[2] == 0x64 && response[3] == 0x67)
                        return (RETURN_CODE)((response[4] << 8) + response[5]);

                return RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS;
            }

            // The state is the byte after the status: non-zero is enabled.
            enabled = (response[1] == 0) ? false : true;

            return rt;
        }

        /// <summary>
        /// Sets a background image separate from the image created by the API calls.
        /// The file specified currently has to be loaded prior to this command.
        /// This command is useful if a current background image is needed while the API call creates an image.
        /// This image lasts until a Cancel Prompt command is called or the Configure Background Image command is called again.
	    /// </summary>
        /// <param name="file">File name of file on the IDT_Device file system
        ///                     (do not add path, File extensions are case sensitive).
        /// </param>
        /// <param name="enable">Flag to enable/disable the background image.</param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - FILE_ERROR_GENERAL    General file error.
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_setBackgroundImage(string file, bool enable)
        {
            byte[] response = new byte[18];
            byte[] payload = new byte[1024];

            if (enable)
            {
                // A file is required only when enabling. Disabling sends the literal "false".
                if (file == null)
                    return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;
                if (file.Length == 0 || file.Length > 128)
                    return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

                payload = Common.EncodeStringToBytes(("true," + file + ",0"));
            }
            else
            {
                payload = Common.EncodeStringToBytes("false");
            }

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }
        
        /// <summary>
        /// Sets a background image on the LCD (LED blinks while file system is being accessed - the LCD may also be 
        /// used as well while the file system is being accessed).
        /// </summary>
        /// <param name="file">Filename of image file (e.g. mydisplayimage.bmp).</param>
        /// <param name="posX">
        /// Coordinate position of image to be displayed (position X). 
        /// The position is measured in pixels, and (0,0) is the upper left hand corner of the LCD.
        /// </param>
        /// <param name="posY">
        /// Indicates the position of the image on the LCD (position Y).
        /// The position is measured in pixels, and (0,0) is the upper left hand corner of the LCD.
        /// </param>
        /// <param name="posMode">
        /// Image display anchor modifies the point of reference for X and Y coordinates. 
        /// Positions are listed below.
        ///     IMAGE_POSITION_UPPER_LEFT	0
        ///     IMAGE_POSITION_UPPER_RIGHT	1
        ///     IMAGE_POSITION_MID_LEFT	    2
        ///     IMAGE_POSITION_MID_RIGHT	3
        ///     IMAGE_POSITION_LOWER_LEFT	4
        ///     IMAGE_POSITION_LOWER_RIGHT	5
        /// </param>
        /// <param name="touchEnable">
        /// Denotes that the image can serve as a touch prompt.
        /// A customer may use external trigger, touch prompts, and keypad input to poll LCD values.
        /// </param>
        /// <param name="clearScreen">
        /// Clears the screen prior to showing the image.
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - FILE_ERROR_GENERAL    General file error.
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_setDisplayImage(string file, int posX, int posY, int posMode, bool touchEnable, bool clearScreen)
        {
            byte[] response = new byte[18];
            byte[] payload = new byte[1024];

            if (file == null)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;
            if (file.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // The option value is posMode times 0x80, plus 0x10 for clear screen and 0x8 for
            // touch.
            int mixedValue = 0;
            mixedValue = 0x80 * posMode;

            if (clearScreen)
                mixedValue += 0x10;
            if (touchEnable)
                mixedValue += 0x8;

            string mixedValueStr = "";
            // The value is sent as lower-case hex text. For example, 0 gives "0", 15 gives "f" and
            // posMode 1 with clear screen gives "90".
            if (mixedValue < 10)
            {
                mixedValueStr = System.Convert.ToString(mixedValue);
            }
            else
            {
                switch (mixedValue)
                {
                    case 10:
                        mixedValueStr = "a";
                        break;
                    case 11:
                        mixedValueStr = "b";
                        break;
                    case 12:
                        mixedValueStr = "c";
                        break;
                    case 13:
                        mixedValueStr = "d";
                        break;
                    case 14:
                        mixedValueStr = "e";
                        break;
                    case 15:
                        mixedValueStr = "f";
                        break;
                    default:
                        mixedValueStr = mixedValue.ToString("x");
                        break;
                }
            }

            // The request text is "x,y,option,file," with a trailing comma.
            payload = Common.EncodeStringToBytes(("" + System.Convert.ToString(posX) + "," + System.Convert.ToString(posY) + "," + mixedValueStr + "," + file + ","));

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true, 2);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Starts a slide show on the LCD with the specified images pools
        /// playing from the specified place on the LCD. 
        /// The process can be terminated by calling Cancel Prompt or by executing the ResetInitialState command. 
        /// Optionally, if the touchTerminate flag is set, the process can be 
        /// terminated by user touching the LCD or
        /// external trigger sent to the reader via TRIGGER TAMPER header.
        /// The process may be continued with a new screen, if user changes the setup and runs this command again.
        /// </summary>
        /// <param name="files">
        /// Files name of JPEG files to be concatenated together (do not add path, 
        /// File extensions cannot appear within the path if they are not the extension that is being accessed; 
        /// (e.g. ".jpg" is valid if the last extension is ".jpg", but if the last extension is ".bmp" ".jpg" is INVALID; 
        /// the image will not be located). The maximum length of the array is 5 file paths with file names.
        /// File names cannot exceed 128 characters.
        /// </param>
        /// <param name="posX">
        /// Indicates the position of the image on the LCD (position X). 
        /// The position is measured in pixels, and (0,0) is the upper left hand corner of the LCD.
        /// </param>
        /// <param name="posY">
        /// Indicates the position of the image on the LCD (position Y). 
        /// The position is measured in pixels, and (0,0) is the upper left hand corner of the LCD.
        /// </param>
        /// <param name="posMode">
        /// Image display anchor modifies the point of reference for X and Y coordinates. 
        /// Possible values are listed below where the values starting with “0RS” 
        /// are for YOMA. For non-YOMA images use the first six options.
        ///     IMAGE_POSITION_UPPER_LEFT	        0
        ///     IMAGE_POSITION_UPPER_RIGHT	        1
        ///     IMAGE_POSITION_MID_LEFT	            2
        ///     IMAGE_POSITION_MID_RIGHT	        3
        ///     IMAGE_POSITION_LOWER_LEFT	        4
        ///     IMAGE_POSITION_LOWER_RIGHT	        5
        ///     IMAGE_POSITION_YOMA_UPPER_LEFT	    0RS
        ///     IMAGE_POSITION_YOMA_UPPER_RIGHT	    1RS
        ///     IMAGE_POSITION_YOMA_MID_LEFT	    2RS
        ///     IMAGE_POSITION_YOMA_MID_RIGHT	    3RS
        ///     IMAGE_POSITION_YOMA_LOWER_LEFT	    4RS
        ///     IMAGE_POSITION_YOMA_LOWER_RIGHT	    5RS
        /// </param>
        /// <param name="touchEnable">
        /// Denotes that the image can serve as a touch prompt. 
        /// A customer may use external trigger, touch prompts, and keypad input to poll LCD values.
        /// </param>
        /// <param name="recursion">
        /// This is a debug flag, that attempts to access a directory structure recursively on the device. 
        /// Filename must specify a directory.
        /// </param>
        /// <param name="touchTerminate">
        /// The process can be terminated by user touching the LCD or
        /// external trigger sent to the reader via TRIGGER TAMPER header.
        /// </param>
        /// <param name="delay">
        /// Delay between images in milliseconds, recommended value 5000, at least 2000.
        /// </param>
        /// <param name="loops">
        /// Number of loops before reset, value of zero or less indicates loop forever.
        /// </param>
        /// <param name="clearScreen">
        /// Clears the screen prior to showing the image.
        /// </param>
        /// <returns>
        /// The function will return one of the following values if successful:
        /// Status Code - CMN_SUCCESS
        /// 
        /// The function returns one of the following values if there is an error:
        /// Status Code - FILE_ERROR_GENERAL    General file error.
        /// </returns>
        /// <remarks>Function added, version 5.2.2.8</remarks>
        public static RETURN_CODE lcd_startSlideShow(string files, int posX, int posY, int posMode, bool touchEnable, bool recursion, bool touchTerminate, int delay, int loops, bool clearScreen)
        {
            byte[] response = new byte[18];
            byte[] payload = new byte[1024];

            if (files == null)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;
            if (files.Length == 0)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // posMode 0–11 covers the six plain anchors and the six alternative ones listed above.
            if (posMode < 0 || posMode > 11)
                return RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;

            // The option byte starts at 64. It adds 16 for clear screen, 8 for touch enable, 4 for
            // recursion and 2 for touch terminate, then 128 times posMode.
            int mixedValue = 64;

            if (clearScreen)
                mixedValue += 16;
            if (touchEnable)
                mixedValue += 8;
            if (recursion)
                mixedValue += 4;
            if (touchTerminate)
                mixedValue += 2;

            mixedValue += 128 * posMode;

            // It is sent as upper-case hex, at least two digits. For example, posMode 1 with clear
            // screen and touch enable gives 64 + 16 + 8 + 128 = 216, sent as "D8"; posMode 2 gives "140".
            string mixedValueStr = mixedValue.ToString("X2");

            // The request text is "x,y,option,delay,loops,files,". The delay is in milliseconds,
            // and loops of 0 or less means loop forever.
            payload = Common.EncodeStringToBytes("" + System.Convert.ToString(posX) + "," + System.Convert.ToString(posY) + "," + mixedValueStr + "," + System.Convert.ToString(delay) + "," + System.Convert.ToString(loops) + "," + files + ",");

            if (payload.Length < 1)
                return (RETURN_CODE.RETURN_CODE_FAILED_LENGTH_ERROR);

            RETURN_CODE rt = IDTechComm.sendCommand(payload, ref response, true, 3);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            int extraEC = 0;
            if (response.Length > 6)    //Verify IDG status code
            {
                if ((response[0] == 0x00 && response[1] == 0x01) || (response[2] == 0x64 && response[3] == 0x67))
                    extraEC = 4; //Two EC bytes
            }

            if (response != null && response.Length > 8)
            {
                if (response[8 + extraEC] != (byte)CMN_STATUSCODE.CMN_SUCCESS)
                    return Common.getIDGError(response[4], response[5 + extraEC]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        #endregion
    }
}
