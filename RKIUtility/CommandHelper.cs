/*
 * Builds command strings for a chip card reader from hex-string input. Parameters are handled as
 * comma lists of items, and each result is those items concatenated into one string. Public
 * builders split and length-prefix each parameter through setStringDataCommand or its IDG twin,
 * merge the segments in a fixed order, and pass the comma list to one of several package methods.
 * The package methods put a header of PCB, 0x76 and function item, sometimes a two-item length,
 * and some add LRC and CS checksums, a 05 marker with an outer length, and a trailing 0x76. The
 * StringHelper field does all splitting and formatting, and the class holds no other instance
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RKIUtility
{
    /// <summary>
    /// This class is used to generate command strings and format the commands.
    /// </summary>
    public partial class CommandHelper
    {
        // Command string for communicating with chip card reader.
        private const string GET_UID = "0x21";
        /// <summary>
        /// These constants are passed as the PCB or function item of the package methods. GET_UID
        /// is the PCB of many builders below, not only of cmdGetUID.
        /// </summary>
        private const string GET_NONCE = "0x27";
        private const string GET_CERTS = "0x32";
        private const string SIGN_KEYREQUEST = "0x35";
        private const string SET_KEYS = "0x36";
        private const string GET_KEYREQUEST = "0x34";
        /// <summary>
        /// Host-defined byte 0x76. The package methods also append it as the last item of a framed
        /// packet and put it after the PCB in every header.
        /// </summary>
        private const ulong HOST_TO_CHIPCARDREADER = 0x76;

        /// <summary>
        /// One helper per CommandHelper instance. Every hex-string split and reformat below goes
        /// through it.
        /// </summary>
        StringHelper stringUtil = new StringHelper();

        /// <summary>
        /// This method is used to get the length of the Command.
        /// Length of data will count no of items in the data (hex) string.
        /// </summary>
        private bool getLenCommand(string[] command_DATA, ref string _lenCommand_H, ref string _lenCommand_L)
        {
            bool _result = false;
            // The count includes every item, empty ones too. The high byte takes only bits 8 to
            // 15, so a count of 65536 or more loses its upper bits. Example: 300 items is 0x012C,
            // giving "01" and "2C".
            int count_DATA = (new List<string>(command_DATA)).Count;

            int h = (count_DATA & 0xFF00) >> 8;     // higher order byte
            int l = count_DATA & 0x00FF;        // lower order byte

            // "X2" writes two digits with no 0x prefix, so these values replace the callers'
            // "0x00" defaults with plain hex.
            _lenCommand_H = h.ToString("X2");
            _lenCommand_L = l.ToString("X2");

            // This method returns true whenever it returns, and the callers below do not act on
            // it.
            _result = true;

            return _result;
        }

        /// <summary>
        /// Same split as getLenCommand, but of the item count plus 3. Example: 10 items gives high
        /// "00" and low "0D".
        /// </summary>
        private bool getLenCommandWithSignature(string[] command_DATA, ref string _lenCommand_H, ref string _lenCommand_L)
        {
            bool _result = false;
            int count_DATA = (new List<string>(command_DATA)).Count + 0x03;

            int h = (count_DATA & 0xFF00) >> 8;     // higher order byte
            int l = count_DATA & 0x00FF;        // lower order byte

            // The callers write these items low first, so 10 data items appear as "0D" then "00".
            _lenCommand_H = h.ToString("X2");
            _lenCommand_L = l.ToString("X2");

            _result = true;

            return _result;
        }

        // This method is used to add the data length to the hex string data.
        private bool setStringDataCommandIDG(string hexString, ref string[] arrayResponse)
        {
            bool result = false;

            string[] arrayData = null;
            // The count below is of whatever items StringToArray yields for hexString. If it
            // leaves arrayData null, the List constructor throws ArgumentNullException.
            stringUtil.StringToArray(hexString, ref arrayData);
            List<string> arrayList = new List<string>(arrayData);

            int cnt = arrayList.Count;
            int h = (cnt & 0xFF00) >> 8;     // higher order byte
            int l = cnt & 0x00FF;        // lower order byte

            // Unlike setStringDataCommand, these length items carry no 0x prefix, so the
            // concatenated IDG output is plain hex digits.
            string hex_LENGTH_HIGH = h.ToString("X2");

            string hex_LENGTH_LOW = l.ToString("X2");

            // The length goes in front of the items, high byte first. Example: 8 items gives "00"
            // then "08", then the items.
            arrayList.Insert(0, hex_LENGTH_LOW);
            arrayList.Insert(0, hex_LENGTH_HIGH);

            arrayResponse = arrayList.ToArray<string>();

            result = true;

            return result;
        }

        /// <summary>
        /// Converts each module string and appends the results with no separator. An entry whose
        /// conversion returns false is skipped. Any exception, such as a null array, turns into
        /// false and a message in responselog.
        /// </summary>
        public bool create_IDGCommandString(string[] arrayString, ref string _commandString, ref string responselog)
        {
            
            try
            {
                StringBuilder strString = new StringBuilder();

                foreach (string moduleString in arrayString)
                {
                    string calcString = "";
                    // getCalcStringDataIDG returns true whenever it returns, so every entry is
                    // appended in array order. A problem converting an entry shows up as an
                    // exception and is caught below. Example: entries of two and three items give
                    // "0002" and their items, then "0003" and theirs, with no separator.
                    if (getCalcStringDataIDG(moduleString, ref calcString))
                    {
                        strString.Append(calcString);
                    }
                }

                // _commandString is assigned only when every entry converts. After an exception it
                // keeps the value the caller passed in.
                _commandString = strString.ToString();
                return true;
            }
            catch(Exception ex)
            {
                // responselog is written only here. On success it keeps the caller's value.
                responselog = "Exception : " + ex.Message.ToString();
                return false;
            }
            
        }

        /// <summary>
        /// Same layout as setStringDataCommandIDG, but the items are joined into one string with no
        /// separators.
        /// </summary>
        private bool getCalcStringDataIDG(string hexString, ref string calcData)
        {
            bool result = false;

            string[] arrayData = null;
            // boolResult is not checked. The list is built from arrayData whatever the split
            // reported.
            bool boolResult = stringUtil.StringToArray(hexString, ref arrayData);
            List<string> arrayList = new List<string>(arrayData);

            int cnt = arrayList.Count;
            int h = (cnt & 0xFF00) >> 8;     // higher order byte
            int l = cnt & 0x00FF;        // lower order byte

            string hex_LENGTH_HIGH = h.ToString("X2");

            string hex_LENGTH_LOW = l.ToString("X2");

            arrayList.Insert(0, hex_LENGTH_LOW);
            arrayList.Insert(0, hex_LENGTH_HIGH);

            string[] my_array = arrayList.ToArray<string>();


            // Example: if StringToArray yields "A1" and "B2", calcData becomes "0002A1B2". The
            // high length comes first, then the low length, then the items.
            calcData = String.Join("", my_array);

            result = true;

            return result;
        }

        // This method is used to add the data length to the hex string data.
        private bool setStringDataCommand(string hexString, ref string[] arrayResponse)
        {
            bool result = false;

            string[] arrayData = null;
            // This is the same split as the IDG variant, but the length items get a 0x prefix.
            // That prefix still parses in calculateLRC and calculateCS, because Convert.ToInt32
            // with base 16 accepts an optional leading 0x.
            stringUtil.StringToArray(hexString, ref arrayData);
            List<string> arrayList = new List<string>(arrayData);

            int cnt = arrayList.Count;
            int h = (cnt & 0xFF00) >> 8;     // higher order byte
            int l = cnt & 0x00FF;        // lower order byte

            string hex_LENGTH_LOW = l.ToString("X2");

            string hex_LENGTH_HIGH = h.ToString("X2");

            // Inserting low and then high at index 0 leaves high first. Example: 5 items give
            // "0x00", "0x05", then the five items.
            arrayList.Insert(0, string.Format("0x{0}", hex_LENGTH_LOW));
            arrayList.Insert(0, string.Format("0x{0}", hex_LENGTH_HIGH));

            arrayResponse = arrayList.ToArray<string>();

            result = true;

            return result;
        }

        /// <summary>
        /// This method is used to send the Data bytes from the device to the host.
        /// </summary>
        /// <param name="arrayInput">Arrays of input data bytes</param>
        /// <param name="arrayResponse">output array substituted with the data byte.</param>
        public bool getDataCommand(string[] arrayInput, ref string[] arrayResponse)
        {
            bool result = false;

            // The input is copied into a new list, so arrayInput itself is not changed. A null
            // array makes the List constructor throw.
            List<string> arrayList = new List<string>(arrayInput);

            int cnt = arrayList.Count;
            int h = (cnt & 0xFF00) >> 8;     // higher order byte
            int l = cnt & 0x00FF;        // lower order byte

            string hex_LENGTH_LOW = l.ToString("X2");

            string hex_LENGTH_HIGH = h.ToString("X2");

            // Example: the items "AB" and "CD" give "0x00", "0x02", "AB", "CD".
            arrayList.Insert(0, string.Format("0x{0}", hex_LENGTH_LOW));
            arrayList.Insert(0, string.Format("0x{0}", hex_LENGTH_HIGH));


            arrayResponse = arrayList.ToArray<string>();

            result = true;

            return result;
        }

        /// <summary>
        /// This method is used to create the command string passed to the TP device.
        /// </summary>
        public bool getCMDString(ref string _commandString, string _functionID)
        {
            bool result = false;

            // Matching is on the exact string. "0X21" or "21" fall through to the default case.
            switch (_functionID)
            {
                case "0x21":
                    { // Get UID
                        cmdGetUID(ref _commandString);
                        result = true;
                        break;
                    }

                case "0x32":
                    {
                        // cmdGetCertificates always returns true, so this case never reports a
                        // failure.
                        cmdGetCertificates(ref _commandString);
                        result = true;
                        break;
                    }

                case "0x35":
                    {
                        cmdKeyRequest(ref _commandString);
                        result = true;
                        break;
                    }

                default:
                    {
                        // Any other function ID, GET_NONCE and SET_KEYS included, returns false
                        // and leaves _commandString as the caller passed it.
                        break;
                    }
            }
            return result;
        }

        // Host Send 
        public bool getCMDGetCSR(string nonce_rkms, ref string _commandString)
        {
            bool result = false;

            // This one-item array is replaced by setStringDataCommand, so its size has no effect.
            string[] _data_byte = new string[0x01];


            // The nonce becomes "0x"-prefixed length items followed by its data items. result is
            // set to true below, so the return value does not depend on this call.
            result = setStringDataCommand(nonce_rkms, ref _data_byte);
            string _nonce_RKMS_1 = String.Join(",", _data_byte);



            // packageCommandOneParam adds no length after the header and no outer frame. The only
            // length in the packet is the one setStringDataCommand put in front of the nonce. The
            // PCB is GET_UID and the function item is SIGN_KEYREQUEST.
            _commandString = packageCommandOneParam(_nonce_RKMS_1, GET_UID, SIGN_KEYREQUEST);

            result = true;

            return result;

        }

        // this method is used to create command string for Legacy TP device.
        public bool createLegacyCommand(string command_DATA, ref string _commandString)
        {
            string[] arrPacket = null;
            string commandpara = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            // Null or empty input returns false before _commandString is written.
            if (string.IsNullOrEmpty(command_DATA))
                return false;
            else
            {
                // Comma input goes through CleanStringArray and is split on commas. Other input is
                // split by StringToArray for the count, while ParseHexWithComma gives the comma
                // text placed in the packet. The two views must describe the same items, or the
                // length will not match the data.
                if (command_DATA.Contains(","))
                {
                    commandpara = stringUtil.CleanStringArray(command_DATA);
                    arrPacket = commandpara.Split(',');
                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref arrPacket);
                    commandpara = stringUtil.ParseHexWithComma(command_DATA);
                }
             
            }
            
            // The length counts only the data items. It excludes the two length items and the
            // checksums.
            bool resultLength = getLenCommand(arrPacket, ref _lenCommand_H, ref _lenCommand_L);

            // The length goes in front, low byte first. The result is a flat comma list that can
            // be split again for the checksums.
            string intermStrng = string.Concat(_lenCommand_L, ",", _lenCommand_H, ",", commandpara);
            string[] longPackt = intermStrng.Split(',');

            // Example: if the items are 01, 02, 03, the list is 03, 00, 01, 02, 03. LRC is
            // 03^00^01^02^03 = 03 and CS is 9 mod 256 = 09, so the output is "03000102030309".
            int resLRC = calculateLRC(longPackt.ToArray());
            int resCS = calculateCS(longPackt.ToArray());

            List<string> _commandPacket = longPackt.ToList<string>();
            _commandPacket.Add(string.Format("{0:X2}", resLRC));      // end of packet LRC
            _commandPacket.Add(string.Format("{0:X2}", resCS));      // end of packet CS

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            // The output is all items, then the LRC and CS of the length and data, concatenated and
            // uppercased.
            _commandString = strBuilder.ToString().ToUpper();

            return true;
        }

        //Get Key Request
        public bool getCMDGetKeyRequest(string nonce_rkms, ref string _commandString)
        {
            bool result = false;

            string[] _data_byte = new string[0x00];


            // The nonce is length-prefixed with "0x" items before packaging, exactly as in
            // getCMDGetCSR.
            result = setStringDataCommand(nonce_rkms, ref _data_byte);
            string _nonce_RKMS_1 = String.Join(",", _data_byte);



            // For the same nonce this produces the same packet as getCMDGetCSR: PCB GET_UID,
            // function SIGN_KEYREQUEST, data, LRC and CS, with no outer frame.
            _commandString = packageCommandOneParam(_nonce_RKMS_1, GET_UID, SIGN_KEYREQUEST);

            result = true;

            return result;
        }

        //Get Key Request
        public bool getCMDGetKeyRequestWithFunctionID(string nonce_rkms,string functionID, ref string _commandString)
        {
            bool result = false;

            string[] _data_byte = new string[0x00];


            result = setStringDataCommand(nonce_rkms, ref _data_byte);
            string _nonce_RKMS_1 = String.Join(",", _data_byte);



            // Only the PCB item follows functionID. The function item stays SIGN_KEYREQUEST, and
            // the framing is the same as getCMDGetKeyRequest.
            _commandString = packageCommandOneParam(_nonce_RKMS_1, functionID, SIGN_KEYREQUEST);

            result = true;

            return result;
        }

        /// <summary>
        /// Returns a fixed sequence with commas, without the "0x" prefixes.
        /// </summary>
        public bool getCMD_UMFG_FWVersion1(ref string _commandString)
        {
            bool result = false;

            _commandString = "0x7f,0x21,0x02,0x10,0x51";
            // Removing "0x" leaves "7f,21,02,10,51". Nothing uppercases it here, so the letters
            // stay lowercase.
            _commandString = _commandString.Replace("0x", "");
            result = true;

            return result;
        }


        /// <summary>
        /// This method is used to get the Command String for GET_UID.
        /// </summary>
        /// <param name="_commandString"></param>
        private void cmdGetUID(ref string _commandString)
        {
            // packaging the command for GET_UID with the given function ID.
            _commandString = packageCommand(GET_UID, GET_UID, GET_UID);
        }

        // This method is used to get the command string for getNonce.
        public bool getCMDGetNonce(string hexString, ref string _commandString)
        {
            bool result = false;

            string[] _data_byte = new string[0x00];

            // The data gets its own "0x" length items here, and packageCommandNonce then adds a
            // header length that counts them too. Example: a nonce of 8 items becomes 10 items, so
            // the header length reads 0A then 00, provided CleanStringArray keeps all ten.
            result = setStringDataCommand(hexString, ref _data_byte);

            string command_DATA = String.Join(",", _data_byte);

            // The PCB is GET_UID and the function item is GET_NONCE. Full framing adds the 05
            // marker, the outer length, LRC, CS and the trailing 76.
            _commandString = packageCommandNonce(command_DATA, GET_UID, GET_NONCE);

            result =  true;

            return result;
        }

        /// <summary>
        /// No payload: the packet is header only, with zero length bytes.
        /// </summary>
        public bool cmdGetCertificates(ref string _commandString)
        {
            // Empty data takes the header-only branch of packageCommandNO_Param. That branch
            // appends the two zero length items through Formatx2, then LRC and CS over the header.
            _commandString = packageCommandNO_Param("", GET_UID, GET_CERTS);
            return true;
        }

        /// <summary>
        /// Requires _KeysRemaining, _RD, _ASN and _SIGNHost to be non-empty, or it returns false.
        /// _successCode is not checked. An empty _SKT becomes "0x00".
        /// </summary>
        public bool getCMDSetKeysIDG(string _KeysRemaining, string _SKT, string _ASN, string _SIGNHost, string _RD, string _successCode, ref string _commandString, ref string responselog)
        {

            if (!string.IsNullOrEmpty(_KeysRemaining))
            {
                if (!string.IsNullOrEmpty(_RD))
                {
                    if (!string.IsNullOrEmpty(_ASN))
                    {
                        if (!string.IsNullOrEmpty(_SIGNHost))
                        {
                            // This default is used when _SKT is null or empty, so an SKT segment
                            // is always present in the payload.
                            string _host_SKT = "0x00";
                            string[] _KeysRemainings = null;
                            string[] _RDs = null;
                            string[] _successCodes = null;
                            string[] _ASNs = null;
                            string[] _Host_SKTs = null;
                            string[] _SIGNHosts = null;
                            int keysRemainingCount = 0x00;
                            int successCodeCount = 0x00;
                            int hostSKTCount = 0x00;
                            int asnCount = 0x00;
                            int rdCount = 0x00;
                            int signHostCount = 0x00;
                            setStringDataCommandIDG(_KeysRemaining, ref _KeysRemainings);
                            // _successCode was not checked above. How a null or empty value splits
                            // depends on StringToArray. Any exception from these splitting calls
                            // is outside the try below and reaches the caller.
                            setStringDataCommandIDG(_successCode, ref _successCodes);

                            if (!string.IsNullOrEmpty(_SKT))
                            {
                                _host_SKT = _SKT;
                            }

                            setStringDataCommandIDG(_host_SKT, ref _Host_SKTs);
                            setStringDataCommandIDG(_ASN, ref _ASNs);
                            setStringDataCommandIDG(_RD, ref _RDs);
                            setStringDataCommandIDG(_SIGNHost, ref _SIGNHosts);


                            // Each segment already holds its two length items, so these counts
                            // include them. Example: segments of 1, 1, 1, 4, 16 and 64 data items
                            // make a totalCount of 87 + 12 = 99.
                            keysRemainingCount = _KeysRemainings.Count();
                            successCodeCount = _successCodes.Count();
                            hostSKTCount = _Host_SKTs.Count();
                            asnCount = _ASNs.Count();
                            rdCount = _RDs.Count();
                            signHostCount = _SIGNHosts.Count();

                            int totalCount = keysRemainingCount + successCodeCount + hostSKTCount + asnCount + rdCount + signHostCount;


                            int i = 0;
                            // Segment order in the payload: keys remaining, success code, SKT,
                            // ASN, RD, host signature.
                            string[] _combinedArray = new string[totalCount];
                            _KeysRemainings.CopyTo(_combinedArray, i);
                            // i moves by each segment's full length. After the last copy the array
                            // is filled with no gaps, and changing the order of these copies
                            // changes the payload layout.
                            i += keysRemainingCount;

                            _successCodes.CopyTo(_combinedArray, i);
                            i += successCodeCount;

                            _Host_SKTs.CopyTo(_combinedArray, i);
                            i += hostSKTCount;

                            _ASNs.CopyTo(_combinedArray, i);
                            i += asnCount;

                            _RDs.CopyTo(_combinedArray, i);
                            i += rdCount;

                            _SIGNHosts.CopyTo(_combinedArray, i);


                            // The IDG variant sends the merged items concatenated with no header
                            // or checksums. Exceptions go to responselog.
                            try
                            {
                                StringBuilder strB_setkeys = new StringBuilder();

                                foreach (string st_data in _combinedArray)
                                {
                                    // The segments are appended with no separators. Each one is
                                    // high length, low length, then data, all without a 0x prefix.
                                    strB_setkeys.Append(st_data);
                                }

                                _commandString = strB_setkeys.ToString();
                                return true;
                            }
                            catch (Exception ex)
                            {
                                responselog = "Exception : " + ex.Message.ToString();
                                return false;
                            }

                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same checks and segment order as getCMDSetKeys. The result is wrapped with
        /// packageCommandWithFunctionID, which adds no outer frame or checksums.
        /// </summary>
        public bool getCMDSetKeysWithFunctionID(string functionID, string _KeysRemaining, string _SKT, string _ASN, string _SIGNHost, string _RD, string _successCode, ref string _commandString)
        {

            if (!string.IsNullOrEmpty(_KeysRemaining))
            {
                if (!string.IsNullOrEmpty(_RD))
                {
                    if (!string.IsNullOrEmpty(_ASN))
                    {
                        if (!string.IsNullOrEmpty(_SIGNHost))
                        {
                            string _host_SKT = "0x00";
                            string[] _KeysRemainings = null;
                            string[] _RDs = null;
                            string[] _successCodes = null;
                            string[] _ASNs = null;
                            string[] _Host_SKTs = null;
                            string[] _SIGNHosts = null;
                            int keysRemainingCount = 0x00;
                            int successCodeCount = 0x00;
                            int hostSKTCount = 0x00;
                            int asnCount = 0x00;
                            int rdCount = 0x00;
                            int signHostCount = 0x00;
                            // Here the segment lengths get "0x" prefixes, unlike the IDG variant.
                            // They are joined with commas and become the data of one packet.
                            setStringDataCommand(_KeysRemaining, ref _KeysRemainings);
                            setStringDataCommand(_successCode, ref _successCodes);

                            if (!string.IsNullOrEmpty(_SKT))
                            {
                                _host_SKT = _SKT;
                            }

                            setStringDataCommand(_host_SKT, ref _Host_SKTs);
                            setStringDataCommand(_ASN, ref _ASNs);
                            setStringDataCommand(_RD, ref _RDs);
                            setStringDataCommand(_SIGNHost, ref _SIGNHosts);


                            keysRemainingCount = _KeysRemainings.Count();
                            successCodeCount = _successCodes.Count();
                            hostSKTCount = _Host_SKTs.Count();
                            asnCount = _ASNs.Count();
                            rdCount = _RDs.Count();
                            signHostCount = _SIGNHosts.Count();

                            int totalCount = keysRemainingCount + successCodeCount + hostSKTCount + asnCount + rdCount + signHostCount;


                            int i = 0;
                            string[] _combinedArray = new string[totalCount];
                            _KeysRemainings.CopyTo(_combinedArray, i);
                            i += keysRemainingCount;

                            _successCodes.CopyTo(_combinedArray, i);
                            i += successCodeCount;

                            _Host_SKTs.CopyTo(_combinedArray, i);
                            i += hostSKTCount;

                            _ASNs.CopyTo(_combinedArray, i);
                            i += asnCount;

                            _RDs.CopyTo(_combinedArray, i);
                            i += rdCount;

                            _SIGNHosts.CopyTo(_combinedArray, i);


                            // packageCommandWithFunctionID counts the items of this joined string
                            // for its header length. That count includes every segment's own two
                            // length items.
                            string command_DATA_Noparam = String.Join(",", _combinedArray);

                            // The PCB is the caller's functionID and the function item is
                            // SET_KEYS.
                            _commandString = packageCommandWithFunctionID(command_DATA_Noparam, functionID, SET_KEYS);

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The payload gets full Nonce framing: an outer length, LRC, CS and a trailing 0x76.
        /// </summary>
        public bool getCMDSetKeys(string _KeysRemaining, string _SKT, string _ASN, string _SIGNHost, string _RD, string _successCode, ref string _commandString)
        {

            if (!string.IsNullOrEmpty(_KeysRemaining))
            {
                if (!string.IsNullOrEmpty(_RD))
                {
                    if (!string.IsNullOrEmpty(_ASN))
                    {
                        if (!string.IsNullOrEmpty(_SIGNHost))
                        {
                            string _host_SKT = "0x00";
                            string[] _KeysRemainings = null;
                            string[] _RDs = null;
                            string[] _successCodes = null;
                            string[] _ASNs = null;
                            string[] _Host_SKTs = null;
                            string[] _SIGNHosts = null;
                            int keysRemainingCount = 0x00;
                            int successCodeCount = 0x00;
                            int hostSKTCount = 0x00;
                            int asnCount = 0x00;
                            int rdCount = 0x00;
                            int signHostCount = 0x00;
                            // The validation and segment layout match getCMDSetKeysWithFunctionID.
                            // Only the final packaging differs.
                            setStringDataCommand(_KeysRemaining, ref _KeysRemainings);
                            setStringDataCommand(_successCode, ref _successCodes);

                            if (!string.IsNullOrEmpty(_SKT))
                            {
                                _host_SKT = _SKT;
                            }

                            setStringDataCommand(_host_SKT, ref _Host_SKTs);
                            setStringDataCommand(_ASN, ref _ASNs);
                            setStringDataCommand(_RD, ref _RDs);
                            setStringDataCommand(_SIGNHost, ref _SIGNHosts);


                            keysRemainingCount = _KeysRemainings.Count();
                            successCodeCount = _successCodes.Count();
                            hostSKTCount = _Host_SKTs.Count();
                            asnCount = _ASNs.Count();
                            rdCount = _RDs.Count();
                            signHostCount = _SIGNHosts.Count();

                            int totalCount = keysRemainingCount + successCodeCount + hostSKTCount + asnCount + rdCount + signHostCount;


                            int i = 0;
                            string[] _combinedArray = new string[totalCount];
                            _KeysRemainings.CopyTo(_combinedArray, i);
                            i += keysRemainingCount;

                            _successCodes.CopyTo(_combinedArray, i);
                            i += successCodeCount;

                            _Host_SKTs.CopyTo(_combinedArray, i);
                            i += hostSKTCount;

                            _ASNs.CopyTo(_combinedArray, i);
                            i += asnCount;

                            _RDs.CopyTo(_combinedArray, i);
                            i += rdCount;

                            _SIGNHosts.CopyTo(_combinedArray, i);


                            string command_DATA_Noparam = String.Join(",", _combinedArray);

                            // The PCB is fixed to GET_UID and the function item is SET_KEYS.
                            // packageCommandNonce adds the header length, the 05 marker, the outer
                            // length, LRC, CS and the trailing 76.
                            _commandString = packageCommandNonce(command_DATA_Noparam, GET_UID, SET_KEYS);

                            return true;
                        }
                    }
                }
            }

            return false;

        }

        // This method is used to create the command string for get Key verification.
        public bool getCMDGetKeyVerification(string nonce_rkms, ref string _commandString)
        {
            bool result = false;

            string[] _data_byte = new string[0x00];


            result = setStringDataCommand(nonce_rkms, ref _data_byte);
            string _nonce_RKMS_1 = String.Join(",", _data_byte);
            // The function item is the literal "0x44" and the PCB is GET_UID, with full
            // packageCommandNonce framing.
            _commandString = packageCommandNonce(_nonce_RKMS_1, GET_UID, "0x44");

            result = true;

            return result;
        }

        /// <summary>
        /// Same as getCMDGetKeyVerification, with a caller-chosen PCB and no outer frame.
        /// </summary>
        public bool getCMDGetKeyVerificationWithFunctionID(string nonce_rkms, string functionID, ref string _commandString)
        {
            bool result = false;

            string[] _data_byte = new string[0x00];


            result = setStringDataCommand(nonce_rkms, ref _data_byte);
            string _nonce_RKMS_1 = String.Join(",", _data_byte);

            // The function item is still "0x44", but packageCommandWithFunctionID adds neither
            // checksums nor the outer frame.
            _commandString = packageCommandWithFunctionID(_nonce_RKMS_1, functionID, "0x44");

            result = true;

            return result;
        }

        // This method is used to create the command string for get Key verification IDG.
        public bool getCMDGetKeyVerificationIDG(string nonce_rkms, ref string _commandString, ref string responseLog)
        {
            string[] _data_byte = new string[0x00];


            // result is not checked. The items are high length, low length, then the nonce items,
            // all without a 0x prefix.
            bool result = setStringDataCommandIDG(nonce_rkms, ref _data_byte);

            // Only the concatenation is inside the try. An exception raised while splitting the
            // nonce above is not caught here.
            try
            {
                StringBuilder strBuilder_KeyVer = new StringBuilder();

                foreach (string str_keyVer in _data_byte)
                {
                    strBuilder_KeyVer.Append(str_keyVer);
                }

                _commandString = strBuilder_KeyVer.ToString();
                return true;
            }
            catch(Exception ex)
            {
                responseLog = "Exception : " + ex.Message.ToString();
                return false;
            }
        }

        // This method is used to create the command string from the data array.
        public bool createCMDString_2017_12_22(string[] _dataArray, string _task, string _function, ref string _commandString)
        {
            bool result = false;

            // _dataArray must not be null, because Length is read before any check.
            if (_dataArray.Length>0)
            {
                string command_DATA = "";
                string[] arraydata = null;
                int arrayCount = 0x00;
                int _totalDataCount = 0x00;

                // This first pass only sizes the combined array. Each entry is split again in the
                // second pass, and both passes must yield the same counts for CopyTo to fit.
                foreach (string _data in _dataArray)
                {
                    arraydata = null;
                    bool result2 = setStringDataCommand(_data, ref arraydata);
                    arrayCount = arraydata.Count();
                    _totalDataCount += arrayCount;

                }

                string[] _combinedArray = new string[_totalDataCount];
                int _paramCount = 0;

                foreach (string _data in _dataArray)
                {
                    arraydata = null;
                    bool result2 = setStringDataCommand(_data, ref arraydata);
                    arrayCount = arraydata.Count();
                    // Each entry is copied with its own "0x" length items at the running offset,
                    // so entries keep their array order.
                    arraydata.CopyTo(_combinedArray, _paramCount);
                    _paramCount += arrayCount;

                }

                command_DATA = String.Join(",", _combinedArray);

                // A single parameter goes to packageCommandOneParam, which has no header length
                // and no outer frame. Two or more go to packageCommandNonce with full framing.
                // Example: one nonce yields PCB, 0x76, function, its two length items, its data,
                // LRC and CS.
                if (_dataArray.Count() == 1)
                {
                    _commandString = packageCommandOneParam(command_DATA, _task, _function);
                }
                else
                {
                    _commandString = packageCommandNonce(command_DATA, _task, _function);
                }

                result = true;
            }
            else
            {
                // With an empty array the header-only command is still written, but the method
                // returns false.
                if (_dataArray.Count() == 0)
                {
                    // Here _dataArray is known to be empty, so this branch always runs when it is
                    // reached.
                    _commandString = packageCommandNO_Param("",_task, _function);
                }

                return false;
            }

            return result;
        }

        // This method isused to create command string for signing.
        public bool createCMDStringForSigning_2017_12_22(string[] _dataArray, string _task, string _function, ref string _commandString)
        {
            bool result = false;

            // A null array still writes the header-only signing packet but returns false. An empty
            // array passes this check, joins to "", takes the same header-only branch, and returns
            // true.
            if (_dataArray != null)
            {
                string command_DATA = "";
                string[] arraydata = null;
                int arrayCount = 0x00;
                int _totalDataCount = 0x00;

                foreach (string _data in _dataArray)
                {
                    arraydata = null;
                    bool result2 = setStringDataCommand(_data, ref arraydata);
                    arrayCount = arraydata.Count();
                    _totalDataCount += arrayCount;

                }

                string[] _combinedArray = new string[_totalDataCount];
                int _paramCount = 0;

                foreach (string _data in _dataArray)
                {
                    arraydata = null;
                    setStringDataCommand(_data, ref arraydata);
                    arrayCount = arraydata.Count();
                    arraydata.CopyTo(_combinedArray, _paramCount);
                    _paramCount += arrayCount;

                }

                command_DATA = String.Join(",", _combinedArray);


                // _task goes into the PCB position and _function into the function position of
                // packageCommandDataForSigning.
                _commandString = packageCommandDataForSigning(command_DATA, _task, _function);


                result = true;
            }
            else
            {
                // With no data, the result is PCB, 0x76, function and "AD", uppercased.
                _commandString = packageCommandDataForSigning("", _task, _function);
                return false;
            }

            return result;

        }

        // This method is used to create the command string with the result of signing.
        public bool createCMDStringWithSignData_2017_12_22(string[] _dataArray, string _task, string _function, ref string _commandString, string _signdata)
        {
            bool result = false;
            if (_dataArray != null)
            {
                string command_DATA = "";
                string[] arraydata = null;
                int arrayCount = 0x00;
                int _totalDataCount = 0x00;

                foreach (string _data in _dataArray)
                {
                    arraydata = null;
                    bool result2 = setStringDataCommand(_data, ref arraydata);
                    arrayCount = arraydata.Count();
                    _totalDataCount += arrayCount;

                }

                string[] _combinedArray = new string[_totalDataCount];
                int _paramCount = 0;

                foreach (string _data in _dataArray)
                {
                    arraydata = null;
                    bool result2 = setStringDataCommand(_data, ref arraydata);
                    arrayCount = arraydata.Count();
                    arraydata.CopyTo(_combinedArray, _paramCount);
                    _paramCount += arrayCount;

                }

                command_DATA = String.Join(",", _combinedArray);



                // _signdata is passed unsplit. The package method formats it with
                // ParseHexWithComma and places it after the "AD" item, inside the checksums.
                _commandString = packageCommandDataWithSignature(command_DATA, _task, _function, _signdata);

                result = true;
            }
            else
            {
                // Null input still produces a full signed packet, built from the header, "AD" and
                // the signature, but the method returns false.
                _commandString = packageCommandDataWithSignature("", _task, _function, _signdata);
                return false;
            }

            return result;

        }

        // This method is used to prepare the send certificates.
        // Host to Device
        public bool getCMDSendCertificates(string _signCert, string _encrCert, ref string _commandString)
        {
           bool result = false;

            // Both certificates are required. If either is null or empty the method returns false
            // and _commandString is left unchanged.
            if (!string.IsNullOrEmpty(_signCert) && !string.IsNullOrEmpty(_encrCert))
            {
                string command_DATA = "";
                string[] _signCertificate = null;
                string[] _encrCertificate = null;

                bool result2 = setStringDataCommand(_signCert, ref _signCertificate);
                bool result3 = setStringDataCommand(_encrCert, ref _encrCertificate);

                int signData_count = _signCertificate.Count();

                string[] _combinedArray = new string[_signCertificate.Count() + _encrCertificate.Count()];

                // The signing certificate comes first and the encryption certificate starts at
                // signData_count. Each one keeps its own length items, so the receiving side can
                // separate them by length.
                _signCertificate.CopyTo(_combinedArray, 0);
                _encrCertificate.CopyTo(_combinedArray, signData_count);

                command_DATA = String.Join(",", _combinedArray);

                // The PCB is GET_UID and the function item is the literal "0x2F", with full
                // packageCommandNonce framing.
                _commandString = packageCommandNonce(command_DATA, GET_UID, "0x2F");

                result = true;
            }
            else
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// This method is used to format the command string data.
        /// </summary>
        private string packageCommandDataForSigning(string command_DATA, string _functionID, string _taskID)
        {
            // _functionID becomes the PCB item and _taskID the function item. The header is PCB,
            // 0x76, function.
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                // Comma input is cleaned and split. Other input is split by StringToArray for
                // counting, and ParseHexWithComma gives the text placed in the packet.
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // The length is the data count plus 3, written low first. Example: 10 data items
                // give "0D" then "00".
                bool resultLength = getLenCommandWithSignature(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                // Empty data leaves out the length items entirely, so the header is followed
                // directly by "AD".
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t;
            }

            // "AD" is appended in both branches, so it is always the last item of the signing
            // layout.
            _commandString += ",AD";
            string[] allPackets = _commandString.Split(',');

            List<string> _commandPacket = allPackets.ToList<string>();

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            // There are no checksums and no outer frame. Joining the items without separators
            // removes the commas, and the result is uppercased.
            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// This method is used to format the command string data.
        /// </summary>
        private string packageCommandDataForSigningNonce(string command_DATA, string _functionID, string _taskID, string _CRNonce)
        {
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // This uses the same plus-3 length as packageCommandDataForSigning.
                bool resultLength = getLenCommandWithSignature(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                // Unlike packageCommandDataForSigning, empty data here still writes two zero
                // length items.
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_H + "," + _lenCommand_L;
            }

            // The nonce text is prefixed with no comma between it and the PCB. Because the items
            // are later joined without separators, the output is the nonce digits followed
            // directly by the header.
            _commandString = stringUtil.ParseHexWithComma(_CRNonce) + _commandString + ",AD";

            string[] allPackets = _commandString.Split(',');

            List<string> _commandPacket = allPackets.ToList<string>();

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// Builds the signing layout, then adds the signature items after "AD", and frames it as
        /// packageCommandNonce does: marker, outer length, the items, LRC, CS, 0x76.
        /// </summary>
        private string packageCommandDataWithSignature(string command_DATA, string _functionID, string _taskID, string _signData)
        {
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // The inner length is the data count plus 3, whatever the number of signature
                // items that follow "AD".
                bool resultLength = getLenCommandWithSignature(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t;
            }

            _commandString = _commandString + ",AD";

            //---sign data

            string str_signData = "";

            str_signData = stringUtil.ParseHexWithComma(_signData);

            _commandString = _commandString + "," + str_signData;

            string[] allPackets = _commandString.Split(',');

            string _packetLen_H = "0x00";
            string _packetLen_L = "0x00";
            // The outer length counts every item so far: header, inner length, data, "AD" and the
            // signature items.
            getLenCommand(allPackets, ref _packetLen_H, ref _packetLen_L);

            // Both checksums cover the same items as the outer length. The 05 marker and the outer
            // length are added after and are not included.
            int resLRC = calculateLRC(allPackets);
            int resCS = calculateCS(allPackets);

            // Example: with 20 inner items, the packet starts 05, 14, 00 and ends with LRC, CS and
            // 76.
            string cmdString = "05" + "," + _packetLen_L + "," + _packetLen_H + "," + _commandString;

            string[] allPackets_version = cmdString.Split(',');

            List<string> _commandPacket = allPackets_version.ToList<string>();
            _commandPacket.Add(string.Format("{0:X2}", resLRC));      // end of packet LRC
            _commandPacket.Add(string.Format("{0:X2}", resCS));      // end of packet CS
            _commandPacket.Add(string.Format("{0:X2}", HOST_TO_CHIPCARDREADER));

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// This method is used to packaging the command string
        /// </summary>
        private string packageCommandNonce(string command_DATA, string _functionID, string _taskID)
        {
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // The header length counts only the data items and is written low first. Example:
                // 4 data items give "04" then "00".
                bool resultLength = getLenCommand(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                // Empty data still writes two zero length items after the header. These stay
                // "0x00" text, and Convert.ToInt32 accepts that in the checksums.
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_H + "," + _lenCommand_L;
            }

            string[] allPackets = _commandString.Split(',');

            string _packetLen_H = "0x00";
            string _packetLen_L = "0x00";
            // The outer length counts every inner item, header included.
            bool resultPacketLength = getLenCommand(allPackets, ref _packetLen_H, ref _packetLen_L);

            // Both checksums cover only the inner items. The 0x05 marker and the outer length are
            // added after them and are not included.
            long resLRC = calculateLRC(allPackets);
            long resCS = calculateCS(allPackets);

            // Final order: marker, outer length low, outer length high, inner items, LRC, CS,
            // 0x76. The output is uppercased.
            string cmdString = "05" +  ","+_packetLen_L + "," + _packetLen_H + "," + _commandString;

            // Splitting again makes the marker and the two outer length items separate entries
            // before the checksums are appended. Example: 3 header items, 2 length items and 4
            // data items give an outer length of 9, so the packet starts 05, 09, 00.
            string[] allPackets_version = cmdString.Split(',');

            List<string> _commandPacket = allPackets_version.ToList<string>();
            _commandPacket.Add(string.Format("{0:X2}", resLRC));      // end of packet LRC
            _commandPacket.Add(string.Format("{0:X2}", resCS));      // end of packet CS
            // X2 formats the host byte as "76", so every Nonce-framed packet ends with it.
            _commandPacket.Add(string.Format("{0:X2}", HOST_TO_CHIPCARDREADER));

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            return strBuilder.ToString().ToUpper();
        }
        /// <summary>
        /// Layout: PCB, 0x76, function, data, then the LRC and CS of those items. This form has no
        /// length items.
        /// </summary>
        private string packageCommandOneParam(string command_DATA, string _functionID, string _taskID)
        {
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // The data follows the header directly with no length items, and the trailing ""
                // adds nothing to the string.
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + command_forLenDetermination + "";
                bool resultLength = getLenCommand(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
            }
            else
            {
                // Empty data leaves just the three header items, then their LRC and CS.
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t;
            }

            string[] allPackets = _commandString.Split(',');

            // Both checksums cover the header and the data items, and are appended after them as
            // two-digit hex.
            int resLRC = calculateLRC(allPackets);
            int resCS = calculateCS(allPackets);

            List<string> _commandPacket = allPackets.ToList<string>();
            _commandPacket.Add(string.Format("{0:X2}", resLRC));      // end of packet LRC
            _commandPacket.Add(string.Format("{0:X2}", resCS));      // end of packet CS

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// Same header and length layout as packageCommandNonce, but with no outer marker, length
        /// or checksums.
        /// </summary>
        private string packageCommandWithFunctionID(string command_DATA, string _functionID, string _taskID)
        {
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // The header length counts the data items and is written low then high, as in
                // packageCommandNonce.
                bool resultLength = getLenCommand(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_H + "," + _lenCommand_L;
            }

            // The items are only concatenated and uppercased, with no checksums appended.
            string[] allPackets = _commandString.Split(',');

            List<string> _commandPacket = allPackets.ToList<string>();

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// Same header layout as packageCommandWithFunctionID. The output is the inner items, then
        /// their LRC and CS, uppercased.
        /// </summary>
        private string packageCommandNO_Param(string command_DATA, string _functionID, string _taskID)
        {
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                // The length counts the data items only and is written low first.
                bool resultLength = getLenCommand(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                // In the empty case the two zero length items go through Formatx2, unlike the
                // other package methods, which append "0x00" as it is.
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + stringUtil.Formatx2(_lenCommand_H) + "," + stringUtil.Formatx2(_lenCommand_L);
            }

            string[] allPackets = _commandString.Split(',');

            // LRC and CS cover the header, the length items and the data. There is no 05 marker or
            // outer length in this form.
            int resLRC = calculateLRC(allPackets);
            int resCS = calculateCS(allPackets);

            List<string> _commandPacket = allPackets.ToList<string>();
            _commandPacket.Add(string.Format("{0:X2}", resLRC));      // end of packet LRC
            _commandPacket.Add(string.Format("{0:X2}", resCS));      // end of packet CS

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// Same framing as packageCommandNonce, but the result is not uppercased.
        /// </summary>
        private string packageCommand(string command_DATA, string _functionID, string _taskID)
        {
            // cmdGetUID calls this with "0x21" as data, PCB and function. The data has no comma,
            // so it goes through StringToArray and ParseHexWithComma.
            string _PCB = stringUtil.Formatx2(_functionID);
            string _functionID_t = stringUtil.Formatx2(_taskID);
            string _hostDefined = stringUtil.Formatx2("0x76");   // Host defined     
            string[] commandPacket = null;
            string command_forLenDetermination = "";
            string _commandString = "";
            string _lenCommand_H = "0x00";
            string _lenCommand_L = "0x00";

            if (!string.IsNullOrEmpty(command_DATA))
            {
                if (command_DATA.Contains(","))
                {
                    command_forLenDetermination = stringUtil.CleanStringArray(command_DATA);
                    commandPacket = command_forLenDetermination.Split(',');

                }
                else
                {
                    bool result = stringUtil.StringToArray(command_DATA, ref commandPacket);
                    command_forLenDetermination = stringUtil.ParseHexWithComma(command_DATA);
                }
                bool resultLength = getLenCommand(commandPacket, ref _lenCommand_H, ref _lenCommand_L);
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_L + "," + _lenCommand_H;
                _commandString = _commandString + "," + command_forLenDetermination;
            }
            else
            {
                _commandString = _PCB + "," + _hostDefined + "," + _functionID_t + "," + _lenCommand_H + "," + _lenCommand_L;
            }

            string[] allPackets = _commandString.Split(',');

            string _packetLen_H = "0x00";
            string _packetLen_L = "0x00";
            bool resultPacketLength = getLenCommand(allPackets, ref _packetLen_H, ref _packetLen_L);

            long resLRC = calculateLRC(allPackets);
            long resCS = calculateCS(allPackets);

            // The layout matches packageCommandNonce: marker, outer length low and high, inner
            // items, then LRC, CS and 76.
            string cmdString = "05" + "," + _packetLen_L + "," + _packetLen_H + "," + _commandString;

            string[] allPackets_version = cmdString.Split(',');

            List<string> _commandPacket = allPackets_version.ToList<string>();
            _commandPacket.Add(string.Format("{0:X2}", resLRC));      // end of packet LRC
            _commandPacket.Add(string.Format("{0:X2}", resCS));      // end of packet CS
            _commandPacket.Add(string.Format("{0:X2}", HOST_TO_CHIPCARDREADER));

            StringBuilder strBuilder = new StringBuilder();
            foreach (string str in _commandPacket)
            {
                strBuilder.Append(str);
            }

            // Items keep the case they were produced in, since nothing uppercases them.
            return strBuilder.ToString();
        }

        // This method is used to package teh command string.
        private bool setpackageData(string _hexstring, ref string _packagestring)
        {
            bool _result = false;

            string[] arrayData = null;
            // boolResult is not checked. A null arrayData makes the List constructor throw.
            bool boolResult = stringUtil.StringToArray(_hexstring, ref arrayData);
            List<string> arrayList = new List<string>(arrayData);

            int cnt = arrayList.Count;
            int h = (cnt & 0xFF00) >> 8;     // higher order byte
            int l = cnt & 0x00FF;        // lower order byte

            // The list needs at least six items, or Insert throws ArgumentOutOfRangeException. "X"
            // writes a single digit for values below 16. Example: items a0 to a7 (count 8) become
            // a0 to a4, "0x8", a5, "0x0", a6, a7. High goes in first at 6 and is pushed to 7 when
            // low is inserted at 5.
            arrayList.Insert(6, string.Format("0x{0}", h.ToString("X")));
            arrayList.Insert(5, string.Format("0x{0}", l.ToString("X")));

            _packagestring = String.Join(",", arrayList);

            _result = true;

            return _result;
        }

        // This methos is used to get the key requests.
        private bool cmdKeyRequest(ref string _commandString)
        {
            string[] _data_byte = new string[0x02];
            // The formatted GET_KEYREQUEST value is the single data parameter of this request.
            string trans_counter = stringUtil.Formatx2(GET_KEYREQUEST);

            // It is length-prefixed like any other parameter, so the data is "0x00", "0x01" and
            // the value, if StringToArray gives one item.
            bool result = setStringDataCommand(trans_counter, ref _data_byte);

            string command_DATA_Noparam = String.Join(",", _data_byte);

            // The PCB is GET_UID and the function item is SIGN_KEYREQUEST, with full
            // packageCommandNonce framing.
            _commandString = packageCommandNonce(command_DATA_Noparam, GET_UID, SIGN_KEYREQUEST);

            return true;
        }

        // This method is used to calculate the LRC of the package.
        private int calculateLRC(string[] _tppacket)
        {
            List<string> _chipArray = new List<string>(_tppacket);
            int myvalue = 0x00;
            string hexVal = "";
            int bval = 0x00;

            foreach (string data in _chipArray)
            {
                // Null or empty items are skipped. Every other item must parse as base-16, or
                // Convert.ToInt32 throws FormatException.
                if (!string.IsNullOrEmpty(data))
                {
                    hexVal = data.ToString();
                    bval = Convert.ToInt32(hexVal, 16);

                    // LRC is the XOR of all item values. Example: 0A, 05, 0F give 0A^05 = 0F, then
                    // 0F^0F = 00.
                    myvalue = myvalue ^ (Convert.ToInt32(data.ToString(), 16));
                }
            }

            return myvalue;
        }

        // This method is used to calculate the CS of the package
        private int calculateCS(string[] _tppacket)
        {
            List<string> _chipArray = new List<string>(_tppacket);
            int myvalue = 0x00;
            string hexVal = "";
            int bval = 0x00;

            foreach (string data in _chipArray)
            {
                // The same skipping and parsing rules as calculateLRC apply here.
                if (!string.IsNullOrEmpty(data))
                {
                    hexVal = data.ToString();
                    bval = Convert.ToInt32(hexVal, 16);

                    // CS is the plain sum, reduced to one byte below. Example: 80, 90, 10 sum to
                    // 0x120, which leaves 0x20.
                    myvalue += bval;
                }
            }

            // An int sum only overflows after millions of maximal items, so reducing once at the
            // end gives the same byte as reducing at each step.
            myvalue = myvalue % 0x100;
            myvalue = myvalue & 0xFF;

            return myvalue;
        }
        
    }
}
