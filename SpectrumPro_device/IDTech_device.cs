/*
 * Routes device commands and firmware updates to one IDTech_device object per connection, stored
 * in a locked dictionary keyed by IP address or by a fixed key, so several readers can be driven
 * at once. The per-connection public methods turn an empty ip into the SDK's current IP, get that
 * connection's comm object from Profile.getComm, and pass both to a private instance method. That
 * method builds a command, sends it, and parses the reply bytes into a RETURN_CODE and an output
 * value. RT1050 firmware can go over TFTP on a background task: the instance fields carry the
 * target between the start of the update, the progress handler and the error handler, and the
 * results reach the caller through the SDK's firmware update callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using IDTechSDK;


namespace SpectrumPro_device
{
	/* These function calls will replace any functions or properties in the IDTech device layer,
     * which remain in the PKI DLL for backwards compatibility.
     * The code inside other PKI functions may need to be adjusted to call these as well;
     * The relevant tags are below:
     * MIGRATION   Original code is nearly identical but has been changed to support multiple connections.
     * ALTERED     Code within that function has been changed, usually to support multiple connections.
     * NEW CODE    Newly added, likely to reflect new functionality or old code no longer used.
     * NOTE        Any important additional information, such as an altered return code or change in function call.
     * INCOMPLETE  Unimplemented function, throws an error or returns the incorrect value.
     */
    internal partial class IDTech_device
    {
        /// <summary>
        /// Holds one instance per connection key. It is created on first use inside classDict and
        /// is read and written only while dictLock is held.
        /// </summary>
        private static Dictionary<string, IDTech_device> _classDict;
        /// <summary>
        /// Serialises the lookup and creation in classDict, so that two threads asking for the same
        /// key get the same instance.
        /// </summary>
        private static readonly object dictLock = new object();
        private static string deviceType = "";
        private static byte[] firmwareFile = null;
        private static Assembly aIDTechPKI = null;
        private static Assembly aIDTechPKI2 = null;
        private static Assembly aRKIUtility = null;
        private static Assembly aRKIWeb = null;
        private static Assembly aIDTechWebSvc = null;
        private static Assembly aPKIWeb = null;
        private static string _fileName = "";
        private static byte[] _file = null;
        private static double _amount = 0.00;
        private static double _amtOther = 0.00;
        private static int _exponent = 2;
        private static int _type = 1;
        private static int _timeout = 1000;
        private static byte[] _tags = null;
        private static byte[] _options = null;
        private static byte[] arrayData = null;

        // Support for TFTP
        private string transferIP = "";
        /// <summary>
        /// These transfer fields are set just before startTFTP runs. OnProgress and HandleException
        /// read them later on the transfer thread, so they must describe the update that is in
        /// progress.
        /// </summary>
        private IDT_DEVICE_Types transferType = IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN;
        private IDTechSDK.IDTechComm transferComm;
        private string transferPath;
        private Task task;
        private bool isSecure;
        /// <summary>
        /// This is the deadline for the post-transfer wait in OnProgress. It is reset when a
        /// transfer reaches its full size.
        /// </summary>
        private DateTime tftpClock = DateTime.Now;
        private byte[] fwFile;
        private IDTechSDK.IDTechComm fwComm;
        private FIRMWARE_TYPE fwType = FIRMWARE_TYPE.FWUT_UNKNOWN_FIRMWARE;

        // Support for multiconnect (raw IP sockets and Lightning)
        public static IDTech_device classDict(string ip)
        {
            // The whole lookup runs under the lock, because the check and the Add would otherwise
            // race, and the second Add would throw on a duplicate key.
            lock (dictLock)
            {
                // In single-instance mode the caller's ip is ignored. Every call maps to one of
                // two fixed keys chosen by the current device type, so all callers share one
                // instance.
                if (IDTechSDK.IDT_Device.singleClassInstance)
                {
                    ip = (IDTechSDK.IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_S) ? "_Augusta" : "_SPECTRUM";
                }

                // A null or empty key falls back to "_USB". A call such as classDict("") in
                // multi-instance mode therefore always reaches the USB instance.
                if (ip == null || ip.Length == 0)	// Should never happen, but added for safety
                {
                    ip = "_USB";
                }

                if (_classDict == null)
                {
                    _classDict = new Dictionary<string, IDTech_device>();
                }

                // The first request for a key creates and stores a fresh instance. Later requests
                // with the same key return that same object, along with its transfer fields.
                if (!_classDict.ContainsKey(ip))
                {
                    var idc = new IDTech_device();
                    _classDict.Add(ip, idc);
                    return idc;
                }

                return _classDict[ip];
            }
        }

        // MIGRATION: device_updateFirmwareType (Spectrum)
        public static RETURN_CODE device_updateFirmwareType(string path, FIRMWARE_TYPE type, FirmwareUpdateCallback callback, string ip)
        {
            // A null ip stays null, and only an empty string is replaced by the SDK's current IP.
            // The other public wrappers below resolve ip the same way.
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }

            var comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            // On any connection other than raw IP, the comm is fetched again with an empty address
            // and the USB-keyed instance is used. The resolved ip is still passed on for the
            // callbacks and the version check. Note that this branch reports DO_FAIL for a missing
            // comm, while the IP branch reports NO_DEVICE.
            if ((int)IDTechSDK.IDT_Device.getConnectionType() != (int)ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_IP)
            {
                comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), "");
                if (comm == null)
                {
                    return RETURN_CODE.RETURN_CODE_DO_FAIL;
                }

                return classDict("")._device_updateFirmwareType(path, type, callback, ip, comm);
            }

            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE;
            }

            return classDict(ip)._device_updateFirmwareType(path, type, callback, ip, comm);
        }

        private RETURN_CODE _device_updateFirmwareType(string path, FIRMWARE_TYPE type, FirmwareUpdateCallback callback, string ip, IDTechComm comm)
        {
            // Both checks run before the callback is registered. A bad path or a null callback
            // returns at once, with no callback raised.
            if (path == null || path.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BAD_FILE_PATH;
            }

            if (callback == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_CALLBACK;
            }

            // The callback is registered per ip first, because every later progress, status and
            // error report for this update goes through sendFirmwareUpdateCallback with the same
            // ip.
            IDTechSDK.IDT_Device.setFWUpdateCallback(callback, ip);

            byte[] file;
            // Only RT1050 firmware reads the current version first, over USB or over the given IP
            // to match the connection type. A failed query ends the update with that query's code.
            if (type == FIRMWARE_TYPE.FWUT_RT1050_FW)
            {
                string fwVersion = "";
                RETURN_CODE rc;

                if ((int)IDTechSDK.IDT_Device.getConnectionType() != (int)ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_IP)
                {
                    rc = device_getRT1050FirmwareVersion(ref fwVersion, "");
                }
                else
                {
                    rc = device_getRT1050FirmwareVersion(ref fwVersion, ip);
                }

                if (rc != RETURN_CODE.RETURN_CODE_OK)
                {
                    return rc;
                }

                string code = Common.extractVersionString(fwVersion);
                // The TFTP path is taken when version1Earlier2 ranks the running version before
                // 2.16, or ranks 3.02.0001 before it, and a non-empty ip is given. Inside that
                // path every branch returns.
                if (Common.version1Earlier2(code, "2.16") || Common.version1Earlier2("3.02.0001", code))
                {
                    if (ip != null)
                    {
                        if (ip.Length > 0)
                        {
                            if (ip == null || ip.Length == 0)
                            {
                                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
                            }

                            // The device must answer a ping within 1000 ms. Otherwise no state is
                            // stored and no command is sent.
                            if (!IDTechComm.ping(ip, false, 1000))
                            {
                                return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONTACTED_BUT_REQUIRED;
                            }

                            transferIP = ip;
                            transferComm = comm;
                            transferPath = path;
                            transferType = IDTechSDK.IDT_Device.getDeviceType();
                            byte[] recv = null;
                            // 01E1 readies the device for the firmware that follows over TFTP.
                            byte[] data = Common.makeCommand(Common.getByteArray("01E1"));

                            // The caller first receives a progress status, then a plain status
                            // once the device accepts the command. After that the remaining
                            // reports come from OnProgress or HandleException.
                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.RETURN_CODE_PROGRESS_STATUS, transferIP);

                            if (data.Length < 5)
                            {
                                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
                            }

                            RETURN_CODE status = IDTechComm.sendCommand(data, ref recv, false, transferIP);
                            if (status != RETURN_CODE.RETURN_CODE_OK)
                            {
                                return status;
                            }

                            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.RETURN_CODE_STATUS, transferIP);
                            // Setting firmwareUpdate and clearing fwResponseCode means a response
                            // code seen later by OnProgress belongs to this transfer and not to an
                            // earlier one.
                            comm.firmwareUpdate = true;
                            comm.fwResponseCode = 0;

                            // startTFTP returns as soon as the background task is queued.
                            // DO_SUCCESS here only means the transfer began, and the outcome
                            // arrives through the callback.
                            startTFTP();

                            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                        }
                    }
                }

                if (Common.version1Earlier2(code, "2.16") && (ip != null) && (ip.Length > 0))
                {
                    return RETURN_CODE.RETURN_CODE_NOT_SUPPORTED;
                }                
            }

            // ReadAllBytes throws if the file cannot be read, so that failure reaches the caller
            // as an exception. Only an empty file gives FAIL.
            file = File.ReadAllBytes(path);
            if (file == null || file.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_FAIL;
            }

            // Device firmware and every other firmware type take separate update routines, both
            // given the same file bytes, ip and comm.
            if (type == FIRMWARE_TYPE.FWUT_DEVICE_FW)
            {
                return _device_updateDeviceFirmware(file, ip, comm);
            }
            else
            {
                return _device_updateFirmwareType2(type, file, ip, comm);
            }
        }

        // Parses a server address into an endpoint (default TFTP port)
        private static IPEndPoint ResolveServer(string server)
        {
            // Returns the fallback r when the text is not a valid integer. A port such as "7x"
            // therefore quietly becomes 69.
            Func<string, int, int> convert_port = (s, r) => { int p; return int.TryParse(s, out p) ? p : r; };
            IPEndPoint endpoint = null;
            IPAddress address;
            int port = 69;

            // Bracket form handles IPv6 with a port, e.g. "[fe80::1]:70" splits to "fe80::1" and
            // ":70", whose colon is dropped before the port is read.
            string[] data = server.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            // An unbracketed address with no port, such as a plain IPv4 or IPv6 literal, splits
            // into one element, parses here and keeps port 69.
            if (data.Length != 0)
            {
                if (IPAddress.TryParse(data[0], out address))
                {
                    if (data.Length > 1)
                    {
                        port = convert_port(data[1].TrimStart(':'), 69);
                    }

                    endpoint = new IPEndPoint(address, port);
                }
            }

            if (endpoint == null)
            {
                // The second pass handles "host:port" and bare host names. For example, "host:70"
                // splits into "host" and "70" and gives port 70.
                data = server.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (data.Length != 0)
                {
                    if (data.Length > 1)
                    {
                        port = convert_port(data[1], 69);
                    }

                    if (IPAddress.TryParse(data[0], out address))
                    {
                        endpoint = new IPEndPoint(address, port);
                    }
                    else
                    {
                        // Name lookup goes through DNS and prefers the first IPv6 address, then
                        // the first IPv4 one. GetHostEntry throws if the name cannot be resolved.
                        IPAddress[] results = Dns.GetHostEntry(data[0]).AddressList;
                        address = results.Where((x) => x.AddressFamily == AddressFamily.InterNetworkV6).FirstOrDefault()
                            ?? results.Where((x) => x.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
                        if (address != null)
                        {
                            endpoint = new IPEndPoint(address, port);
                        }
                    }
                }
            }

            if (endpoint == null)
            {
                // This is reached when no form parses or resolves. In startTFTP the exception
                // lands in the catch and is reported through the callback.
                throw new ArgumentException("Invalid server address");
            }

            return endpoint;
        }

        // Support function for handling firmware update over TFTPClient
        private void startTFTP()
        {
            try
            {
                // Only one transfer per instance runs at a time; a call while one is active does
                // nothing, and a task that has ended (even one that failed at once) no longer counts.
                if (task == null || task.IsCompleted)
                {
                    // Endpoint parsing runs inside the try, so a bad address or a failed lookup is
                    // reported as an error callback and never thrown to the caller.
                    var endpoint = ResolveServer(transferIP);
                    string localFilename = transferPath;
                    // The device is sent only the file's name, while the full local path is read.
                    // isDownload being false makes this an upload to the device.
                    string remoteFilename = Path.GetFileName(transferPath);
                    bool isDownload = false;

                    // These settings give 1024-byte blocks, a 2 s response timeout with 3 retries,
                    // and progress reports every 500 ms to OnProgress.
                    var settings = new TFTPClient.Settings();
                    settings.OnProgress = OnProgress;
                    settings.ProgressInterval = TimeSpan.FromMilliseconds(500);
                    settings.BlockSize = 1024;
                    settings.DontFragment = false;
                    settings.ResponseTimeout = TimeSpan.FromSeconds(2);
                    settings.Retries = 3;
                    settings.Ttl = 64;

                    // NOTE: Any return code that would be returned from here is already being sent as a response to the callback, return code no longer necessary
                    task = Task.Factory.StartNew(() => TFTPClient.TransferFile(endpoint, remoteFilename, localFilename, isDownload, settings), TaskCreationOptions.LongRunning)
                        .ContinueWith(t => { if (t.Exception != null) { HandleException(t.Exception.InnerException); } task = null; });
                }
            }
            catch (Exception e)
            {
                // Synchronous failures are reported with the error message as ASCII bytes.
                // firmwareUpdate is cleared so the comm leaves update mode.
                byte[] error = Encoding.ASCII.GetBytes(e.Message);
                // Send callback
                IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, error, RETURN_CODE.RETURN_CODE_CONTACTLESS_ERROR, transferIP);
                transferComm.firmwareUpdate = false;
            }
        }

        // TFTP progress update
        private void OnProgress(object sender, IDTechSDK.TFTPClient.ProgressEventArgs e)
        {
            // Both counts are sent in thousands of bytes as two 16-bit big-endian values. For
            // example, 1,536,000 of 3,072,000 gives 1536 = 0x0600 and 3072 = 0x0C00, so the bytes
            // are 06 00 0C 00. Only the low 16 bits are kept, so a count of 65,536 thousand or
            // more wraps.
            byte[] progress = new byte[4];
            int bytesSent = (int)e.Transferred / 1000;
            int size = (int)e.TransferSize / 1000;

            // Pack into 4 bytes
            progress[0] = (byte)((bytesSent >> 8) & 0xFF);      // MSB of bytes sent
            progress[1] = (byte)(bytesSent & 0xFF);             // LSB of bytes sent
            progress[2] = (byte)((size >> 8) & 0xFF);           // MSB of total size
            progress[3] = (byte)(size & 0xFF);                  // LSB of total size

            // Send callback
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, progress, RETURN_CODE.RETURN_CODE_PROGRESS_STATUS, transferIP);
            // Completion handling runs only once the transferred count equals the total exactly,
            // and only when a total is known.
            if (e.TransferSize > 0)
            {
                if (e.Transferred == e.TransferSize)
                {
                    // The deadline for the post-transfer firmware check is measured from the end
                    // of the transfer.
                    tftpClock = DateTime.Now.AddSeconds(10.0);
                    // Send completion response
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.RETURN_CODE_STATUS, transferIP);
                    // The loop polls every 500 ms. A positive fwResponseCode, set elsewhere on the
                    // comm, is sent as a single byte with return code 0, and update mode is
                    // cleared. It then returns before the socket recycle and the final OK, so the
                    // caller receives either that code or OK, but not both.
                    while (DateTime.Now < tftpClock)   // Max wait of 10s after transfer is complete to verify firmware update is valid
                    {
                        if (transferComm != null)
                        {
                            if (transferComm.fwResponseCode > 0)
                            {
                                byte[] fwUpdateStatus = new byte[] { (byte)transferComm.fwResponseCode };
                                IDT_Device.sendFirmwareUpdateCallback(transferType, fwUpdateStatus, 0, transferIP);
                                transferComm.firmwareUpdate = false;
                                transferComm.fwResponseCode = 0;
                                return;
                            }
                        }

                        Common.pause(500);
                    }

                    // Recycle connection as needed (Raw IP socket firmware update closes connection as firmware may change response format).
                    if ((int)IDTechSDK.IDT_Device.getConnectionType() != (int)ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_BLACKCHIRP_USB)
                    {
                        // Stop using the TCP connection
                        IDTechSDK.IDT_Device.ip_closeSocket(transferIP, IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);
                        Common.pause(1000);

                        // Try to remake the socket

                        IDTechSDK.IDT_Device.SharedController.ip_connectToSocket(transferIP, isSecure, 1, IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);

                        // Set the device type back
                        IDTechSDK.IDT_Device.setDeviceType(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), IDTechSDK.IDT_Device.getProtocolType(), transferIP);
                        Common.pause(1000);
                    }
                    // OK is sent only after the wait ran out with no response code. The SDK status
                    // is then reset.
                    IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.RETURN_CODE_OK, transferIP);

                    IDTechSDK.IDT_Device.resetSDKStatus("");
                }
            }
        }

        // TFTP exception
        private void HandleException(Exception e)
        {
            // Faults from the transfer task arrive here by way of the continuation in startTFTP.
            // They are reported the same way as the synchronous failures, and update mode is
            // cleared.
            byte[] error = Encoding.ASCII.GetBytes(e.Message);
            IDTechSDK.IDT_Device.sendFirmwareUpdateCallback(transferType, error, RETURN_CODE.RETURN_CODE_CONTACTLESS_ERROR, transferIP);
            transferComm.firmwareUpdate = false;
        }

        // Support function for getting value from JSON
        private static string getJsonValue(string json, string tag)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            if (tag == null || tag.Length == 0)
            {
                return null;
            }

            // This is a plain split on colons, with no real JSON parsing. For "code:05,status:ok"
            // and tag "code", the nodes are "code", "05,status" and "ok", so "05,status" is
            // returned: everything up to the next colon.
            string[] nodes = json.Split(new char[] { ':' });

            bool bFound = false;
            foreach (string node in nodes)
            {
                // The value is taken from a node after the match and never from the matching node
                // itself, because bFound is set only at the end of the same pass. Nodes that start
                // with "status" or "message" are skipped.
                if (bFound)
                {
                    if (!node.StartsWith(":") && !node.StartsWith("status"))
                    {
                        if (!node.StartsWith("message"))
                        {
                            return node;
                        }
                    }
                }

                // The tag matches as a case-insensitive prefix of a node. Only the first match
                // counts. No match, or nothing acceptable after it, returns null.
                if (!bFound && node.ToUpper().StartsWith(tag.ToUpper()))
                {
                    bFound = true;
                }
            }

            return null;
        }

        public static string getHashSha256(string text)
        {
            string hash = "";

            // The string is encoded as UTF-8 before hashing. A null text makes GetBytes throw.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            SHA256Managed sha256 = new SHA256Managed();
            byte[] hashBytes = sha256.ComputeHash(bytes);

            hash = string.Empty;
            // Each hash byte becomes two lowercase hex digits, so the result is always 64
            // characters.
            foreach (byte x in hashBytes)
            {
                hash += string.Format("{0:x2}", x);
            }

            return hash;
        }

        public static string DLL_Version()
        {
            string dllName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string dllVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            return string.Format("{0} v{1}", dllName, dllVersion);
        }

        // MIGRATION: device_cardNotification (SpectrumPro)
        public static RETURN_CODE device_cardNotification(bool enable, byte option, bool captureMSR)
        {
            //NOTE - This function was added specifically for Control Panel. If an existing integration has to use this feature,
            //make sure to limit execution of this function to one connection, as this will set global command pause flags.

            bool addLRC = false;
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];

            // Only a USB connection is accepted. The commands below go out with an empty ip, and
            // the comm updated afterwards is the USB one.
            if ((int)IDTechSDK.IDT_Device.getConnectionType() != (int)ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_USB)
            {
                return RETURN_CODE.RETURN_CODE_NOT_SUPPORTED;
            }

            sendPacket = Common.getByteArray("5302");
            sendPacket = Common.makeCommand(sendPacket);

            RETURN_CODE status = RETURN_CODE.RETURN_CODE_OK;
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            // When captureMSR is set, an extra command is sent first. Its status is overwritten by
            // the next send, so only the second command decides the result.
            if (captureMSR)
            {
                status = IDTechComm.sendCommand(sendPacket, ref recv, addLRC, 2000, "");
            }

            sendPacket = Common.getByteArray("5303");

            // Disabling forces the option byte to zero, whatever the caller passed.
            if (!enable)
            {
                option = 0x00;
            }
            // The option follows the "5303" code in the framed command.
            sendPacket = Common.makeCommand(new byte[] { sendPacket[0], sendPacket[1], option });
            status = IDTechComm.sendCommand(sendPacket, ref recv, addLRC, 2000, "");
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            // A non-zero status byte at index 4 is a failure. A short reply that starts with 0x1B
            // carries the code in bytes 1 and 2 as big-endian: 1B 03 02 gives RETURN_CODE 0x0302.
            // Anything else gives DO_FAIL.
            if (recv[4] != 0x00 || recv.Length < 6)
            {
                if (recv.Length == 6 || recv.Length == 7) //Above the hardware layer so padded with 0x00 0x00.
                {
                    if (recv[0] == 0x1b)
                    {
                        return (RETURN_CODE)((recv[1] << 8) + recv[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            // We do not need to support IP sockets - there is one device type (USB)
            IDTechComm comm = IDTechSDK.Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM, IDTechSDK.IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                // The comm flags change only after the device accepted the command. Enabling
                // resumes the comm's listener, and disabling pauses it.
                comm.hasNotifications = enable;
                comm.captureMSR = captureMSR;

                if (enable)
                {
                    comm.resumeListen();
                }
                else
                {
                    comm.pauseListen(false);
                }
            }

            return status;
        }

        // MIGRATION: device_getVersions (Spectrum)
        public static RETURN_CODE device_getVersions(ref SpectrumInfoExt info)
        {
            bool addLRC = false;
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];

            sendPacket = Common.getByteArray("1906");
            sendPacket = Common.makeCommand(sendPacket);

            RETURN_CODE status = RETURN_CODE.RETURN_CODE_OK;
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            // This goes through the connection-wide sendCommand with an empty ip and not through a
            // per-connection comm. The reply check that follows matches device_cardNotification.
            status = IDTechComm.sendCommand(sendPacket, ref recv, addLRC, 2000, "");
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            if (recv[4] != 0x00 || recv.Length < 6)
            {
                if (recv.Length == 6 || recv.Length == 7) //Above the hardware layer so padded with 0x00 0x00.
                {
                    if (recv[0] == 0x1b)
                    {
                        return (RETURN_CODE)((recv[1] << 8) + recv[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            // info is replaced only after a good reply, so on failure the caller's object is left
            // as it was.
            info = new SpectrumInfoExt();
            IDT_Device.processSpectrum(recv, ref info);

            return status;
        }

        // MIGRATION: device_getFirmwareVersion (Spectrum)
        public static RETURN_CODE device_getFirmwareVersion(ref string version, string ip = "")
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }

            var comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE;
            }

            // The instance comes from classDict with the resolved ip. In multi-instance mode, a
            // null ip therefore uses the "_USB" instance while comm was looked up with null.
            return classDict(ip).device_getFirmwareVersion(ref version, ip, comm);
        }


        // MIGRATION: device_getBootloaderVersion
        public static RETURN_CODE device_getBootloaderVersion(ref string version, string ip = "")
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }

            var comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE;
            }

            return classDict(ip).device_getBootloaderVersion(ref version, ip, comm);
        }

        // MIGRATION: device_capturePinFromLast12
        public static RETURN_CODE device_capturePINFromLast12(int min, int max, int timeout, string last12)
        {
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];
            bool isLRC = false;

            // min and max must each be within 0 to 12, and the timeout within 0 to 360. last12
            // must be exactly 12 characters.
            if (min < 0 || min > 12)
            {
                return RETURN_CODE.RETURN_CODE_PARAMETER_OUT_OF_RANGE;
            }

            if (max < 0 || max > 12)
            {
                return RETURN_CODE.RETURN_CODE_PARAMETER_OUT_OF_RANGE;
            }

            if (timeout < 0 || timeout > 360)
            {
                return RETURN_CODE.RETURN_CODE_PARAMETER_OUT_OF_RANGE;
            }

            if (last12 == null)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            if (last12.Length != 12)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            // 6201, min, max, timeout (4 bytes, low byte first) and the 12 digits as ASCII.
            sendPacket = Common.makeCommand(Common.getByteArray("6201" + min.ToString("X2") + max.ToString("X2") + Common.getTimeout(timeout) + Common.stringToHexString(last12)));
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            // This uses the connection-wide sendCommand with an empty ip. The error reply check
            // here expects 7 or 8 bytes rather than the 6 or 7 used elsewhere.
            RETURN_CODE status = IDTechComm.sendCommand(sendPacket, ref recv, isLRC, "");
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            if (recv[4] != 0x00)
            {
                if (recv.Length == 7 || recv.Length == 8) //Above the hardware layer so padded with 0x00 0x00.
                {
                    if (recv[0] == 0x1b)
                    {
                        return (RETURN_CODE)((recv[1] << 8) + recv[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            return status;
        }

        private RETURN_CODE device_getBootloaderVersion(ref string version, string ip, IDTechComm comm)
        {
            bool isLRC = false;
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];

            // The reply is parsed by fixed offsets from start. It holds the length high byte at
            // start-4, the status bytes at start-3 and start-2, the length low byte at start-1,
            // and then the ASCII version.
            sendPacket = Common.makeCommand(Common.getByteArray("1907"));
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            RETURN_CODE status = comm.executeCommand(sendPacket, ref recv, isLRC, 2000);
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            // A single zero byte means the device gave no usable data.
            if (recv.Length == 1 && recv[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_FAIL;
            }

            // Without the TLV marker the reply is: length high byte, status (x2), length, version.
            int start = 4;
            if (recv.Length > 8)
            {
                // For replies longer than 8 bytes, a 0x0A at index 1 or 5 moves start to 12. The
                // status is then at index 10 and the length is built from bytes 8 and 11.
                if (recv[1] == 0x0A || recv[5] == 0x0A)		// This is bootloader data and TLV data is present
                {
                    start = 0x0C;	// 3 byte TLV data + 3 tag bytes + 6 (skipping length of TLV, Status (x2), Bootloader version Tag and Length)
                }
            }

            if (start < 4 || recv.Length < start)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            // A non-zero second status byte is turned into an IDG error using both status bytes.
            if (recv[start - 2] != 0x00)
            {
                return IDTechSDK.Common.getIDGError(recv[start - 3], recv[start - 2]);
            }

            // For example, the 8-byte reply 00 00 00 04 'V' '1' '.' '2' keeps start at 4, gives
            // length (0 << 8) + 4 = 4, passes the bounds check and yields "V1.2".
            int length = (recv[start - 4] << 8) + recv[start - 1];
            if (recv.Length - start < length)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            byte[] versionBytes = new byte[length];
            Array.Copy(recv, start, versionBytes, 0, versionBytes.Length);
            version = Encoding.ASCII.GetString(versionBytes);
            return status;
        }

        private RETURN_CODE device_getFirmwareVersion(ref string version, string ip, IDTechComm comm)
        {
            bool isLRC = false;
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];

            // This packet is built raw around the device UID rather than framed by makeCommand.
            // isLRC is set to true so executeCommand handles the check byte.
            sendPacket = Common.getByteArray("aa0207" + IDTechSDK.IDT_Device.Spectrum_UID + "680f");

            isLRC = true;
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            RETURN_CODE status = comm.executeCommand(sendPacket, ref recv, isLRC, 2000);
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            // The status byte sits at index 7 of this reply, and an error reply is 9 or 10 bytes
            // long, starting with 0x1B.
            if (recv[7] != 0x00 || recv.Length < 9)
            {
                if (recv.Length == 9 || recv.Length == 10) //Above the hardware layer so padded with 0x00 0x00.
                {
                    if (recv[0] == 0x1b)
                    {
                        return (RETURN_CODE)((recv[1] << 8) + recv[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            var info = new SpectrumInfo();
            // processSpectrumGUID fills a temporary SpectrumInfo. Only its firmwareVersion is
            // copied out.
            IDT_Device.processSpectrumGUID(recv, ref info);
            version = info.firmwareVersion;
            return status;
        }

        // NEW CODE: device_getRT1050FirmwareVersion (SpectrumPro)
        public static RETURN_CODE device_getRT1050FirmwareVersion(ref string version, string ip = "")
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }

            var comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE;
            }

            return classDict(ip).device_getRT1050FirmwareVersion(ref version, ip, comm);
        }

        private RETURN_CODE device_getRT1050FirmwareVersion(ref string version, string ip, IDTechComm comm)
        {
            bool isLRC = false;
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];

            // The RT1050 processor answers the firmware version query addressed by the UID, with
            // sub-command 10 in place of 0f.
            sendPacket = Common.getByteArray("aa0207" + IDTechSDK.IDT_Device.Spectrum_UID + "6810");

            isLRC = true;
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            RETURN_CODE status = comm.executeCommand(sendPacket, ref recv, isLRC, 2000);
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            // This uses the same reply layout and error handling as device_getFirmwareVersion.
            if (recv[7] != 0x00 || recv.Length < 9)
            {
                if (recv.Length == 9 || recv.Length == 10) //Above the hardware layer so padded with 0x00 0x00.
                {
                    if (recv[0] == 0x1b)
                    {
                        return (RETURN_CODE)((recv[1] << 8) + recv[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            var info = new SpectrumInfo();
            IDT_Device.processSpectrumGUID(recv, ref info);
            version = info.firmwareVersion;
            return status;
        }

        // MIGRATION: device_getDeviceTime (SpectrumPro)
        public static RETURN_CODE device_getDeviceTime(ref DateTime time, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }

            var comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE;
            }

            return classDict(ip).device_getDeviceTime(ref time, ip, comm);
        }

        private RETURN_CODE device_getDeviceTime(ref DateTime time, string ip, IDTechComm comm)
        {
            bool addLRC = false;
            byte[] recv = new byte[1024];
            byte[] sendPacket = new byte[1024];

            // Unlike the framed commands, this request is built by grsiP2Command and sent without
            // a check byte.
            sendPacket = Common.grsiP2Command(0x02, 0x02);
            if (sendPacket.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            RETURN_CODE status = comm.executeCommand(sendPacket, ref recv, addLRC, 2000);
            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            if (recv.Length == 1 && recv[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_FAIL;
            }

            int start = 0;
            if (recv.Length > 6)
            {
                // For replies longer than 6 bytes, a 0x0A at index 0 or 4 means a 12-byte header
                // comes before the status, so every later offset moves by 12.
                if (recv[0] == 0x0A || recv[4] == 0x0A)	// This is time data and TLV data is present
                {
                    start = 0x0C;	// 3 byte TLV data + 3 tag bytes + 6 (skipping length of TLV, Status (x2), Card Series Tag and Length)
                }
            }

            if (recv.Length < 3 + start)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            if (recv[0 + start] != 0x00)
            {
                // The status is at start and the error code uses bytes start and start+1.
                return IDTechSDK.Common.getIDGError(recv[start], recv[1 + start]);
            }

            // The length is big-endian in the two bytes after the status. For example, 00 00 13
            // followed by 19 ASCII bytes gives 0x13 = 19, and all 19 bytes are copied.
            int length = recv[1 + start] * 256 + recv[2 + start];
            if (recv.Length - (3 + start) < length)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            byte[] timeBytes = new byte[length];
            Array.Copy(recv, 3 + start, timeBytes, 0, timeBytes.Length);
            // The time bytes are ASCII text parsed against the date pattern; a parse failure sets
            // MinValue but still returns the command status.
            var stime = Encoding.ASCII.GetString(timeBytes);
            if (string.IsNullOrEmpty(stime))
            {
                time = DateTime.MinValue;
                return status;
            }

            try
            {
                // Formats as 2012-08-11T16:01:41
                time = DateTime.SpecifyKind(DateTime.ParseExact(stime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            catch (FormatException)
            {
                time = DateTime.MinValue;
            }

            return status;
        }

        // MIGRATION: device_sendPAE
        public static RETURN_CODE device_sendPAE(string command, ref string response, int timeout, string ip)
        {
            if (ip != null)
            {
                if (ip.Length == 0)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }

            var comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(), IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE;
            }

            return classDict(ip).device_sendPAE(command, ref response, timeout, ip, comm);
        }

        private RETURN_CODE device_sendPAE(string command, ref string response, int timeout, string ip, IDTechComm comm)
        {
            if (command == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_COMMAND;
            }

            bool isLRC = false;
            byte[] recv = new byte[1024];
            // The command is sent as ASCII with a carriage return appended. An empty command sends
            // just the CR, and a null one returns NO_COMMAND before anything is sent.
            byte[] sendPacket = new byte[command.Length + 1];
            byte[] sendBytes = Encoding.ASCII.GetBytes(command);
            Array.Copy(sendBytes, sendPacket, sendBytes.Length);
            sendPacket[sendPacket.Length - 1] = 0x0D;

            // isPAE is set only for this one exchange, so the comm handles the reply in PAE mode,
            // and it is cleared right after. The caller's timeout is passed straight through.
            comm.isPAE = true;
            RETURN_CODE status = comm.executeCommand(sendPacket, ref recv, isLRC, timeout);
            comm.isPAE = false;

            if (status != RETURN_CODE.RETURN_CODE_OK)
            {
                return status;
            }

            // The whole receive buffer is decoded as ASCII, and response is set only when the
            // exchange succeeded.
            response = Encoding.ASCII.GetString(recv);
            return status;
		}
    }
}
