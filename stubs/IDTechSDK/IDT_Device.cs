// Stand-in of the outside IDTechSDK's device object (the SDK can't be had): the selected device, the
// settings the parts read, the callbacks the app registers, and the SharedController's own commands,
// which go to the device stand-in like every other command.
using System;
using System.Collections.Generic;
using System.Text;

namespace IDTechSDK
{
    public delegate void FirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE rc, string ip);
    public delegate void RKICallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE rc, string ip);
    /// <summary>What the device sends unasked (transaction data, kernel callbacks, input events, signatures) and the data-sent notices.</summary>
    public delegate void MessageCallBack(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData cardData, string ip);

    public class IDT_Device
    {
        public static bool singleClassInstance;
        public static string _ip = "";
        public static IDT_DEVICE_Types _deviceType = IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN;
        public static ID_AUGUSTA_CONNECTION_Types _connectionType = ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_UNKNOWN;
        public static DEVICE_PROTOCOL_Types _protocolType = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN;
        /// <summary>The device's unique ID as hex, which some commands carry.</summary>
        public static string Spectrum_UID = "00000000";
        public static bool debug;
        public static int debugOption;
        public const int DEVICE_TIMEOUT = 2;
        public static int _timeout;
        public static bool sigEvent;
        public static bool _forceOnline;
        public static bool _allowFallback;
        public static bool _autoAuthenticate;
        public static byte[] _autoAuthenticateTags;
        public static bool _bypassCompletion;
        public static bool clearArrays;
        public static int insertTimeout;
        public static int removalTimeout;
        public static int transactionTimeout;

        static readonly Dictionary<string, FirmwareUpdateCallback> fwCallbacks = new Dictionary<string, FirmwareUpdateCallback>();
        static FirmwareUpdateCallback lastFwCallback;
        static RKICallback rkiCallback;
        static MessageCallBack messageCallback;

        /// <summary>The app's hook for the receipts that logXML is given.</summary>
        public static event Action<string> XmlLogged;

        public static IDT_Device SharedController { get; } = new IDT_Device();

        public static IDT_DEVICE_Types getDeviceType() => _deviceType;
        public static ID_AUGUSTA_CONNECTION_Types getConnectionType() => _connectionType;
        public static DEVICE_PROTOCOL_Types getProtocolType() => _protocolType;

        /// <summary>Selects the device: its type, connection, protocol and address.</summary>
        public static bool setDeviceType(IDT_DEVICE_Types type, ID_AUGUSTA_CONNECTION_Types conn, DEVICE_PROTOCOL_Types protocol, string ip = "")
        {
            _deviceType = type;
            _connectionType = conn;
            _protocolType = protocol;
            _ip = ip ?? "";
            return true;
        }

        public static void resetSDKStatus(string ip) { }

        public static bool ip_closeSocket(string ip, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol) => true;

        public bool ip_connectToSocket(string ip, bool secure, int attempts, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol) => StandInDevice.Answers(ip);

        // ---- callbacks ----

        public static void setCallback(MessageCallBack callback) => messageCallback = callback;
        public static void setRKICallback(RKICallback callback) => rkiCallback = callback;

        public static void setFWUpdateCallback(FirmwareUpdateCallback callback, string ip)
        {
            lock (fwCallbacks) { fwCallbacks[ip ?? ""] = callback; lastFwCallback = callback; }
        }

        /// <summary>Reaches the callback registered for the address, or the last one registered when none is named.</summary>
        public static void sendFirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE rc, string ip = "")
        {
            FirmwareUpdateCallback cb;
            lock (fwCallbacks) { if (!fwCallbacks.TryGetValue(ip ?? "", out cb) && string.IsNullOrEmpty(ip)) cb = lastFwCallback; }
            cb?.Invoke(type, data, rc, ip ?? "");
        }

        public static void sendRKICallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE rc, string ip) => rkiCallback?.Invoke(type, data, rc, ip);

        public static void sendDataSentCallback(IDT_DEVICE_Types type, byte[] data, string ip) => raise(type, DeviceState.DataSent, data, null, ip);

        internal static bool raise(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData card, string ip)
        {
            MessageCallBack cb = messageCallback;
            if (cb == null) return false;
            cb(type, state, data, card, ip);
            return true;
        }

        public static void logXML(string xml) => XmlLogged?.Invoke(xml);

        // ---- the SharedController's own commands ----

        /// <summary>Frames command + data as the device takes them (see Common.makeCommand); returns the frame's length.</summary>
        public int commandLength(byte[] command, byte[] data, ref byte[] cmdBuffer)
        {
            byte[] body = new byte[(command?.Length ?? 0) + (data?.Length ?? 0)];
            command?.CopyTo(body, 0);
            data?.CopyTo(body, command?.Length ?? 0);
            cmdBuffer = Common.makeCommand(body);
            return cmdBuffer.Length;
        }

        /// <summary>Cancels the transaction in progress: once the device takes the cancel, the connection leaves EMV processing.</summary>
        public RETURN_CODE device_cancelTransaction()
        {
            byte[] reply = new byte[0];
            RETURN_CODE rc = IDTechComm.sendCommand(Common.makeCommand(new byte[] { 0x05, 0x01 }), ref reply, false, "");
            IDTechComm comm = IDTechComm.currentComm();
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && comm != null)
            {
                comm.processingEMV = false;
                IDTechComm.cancelWaitForAdditionalData();
            }
            return rc;
        }

        /// <summary>Reads the device's serial number: the reply carries it as ASCII text.</summary>
        public RETURN_CODE config_getSerialNumber(ref string serial, string ip)
        {
            byte[] reply = new byte[0];
            RETURN_CODE rc = IDTechComm.sendCommand(Common.makeCommand(new byte[] { 0x12, 0x01 }), ref reply, false, ip);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS) serial = Encoding.ASCII.GetString(reply).TrimEnd('\0');
            return rc;
        }

        /// <summary>The device goes on with a KIII start after the part's own start: nothing more is sent.</summary>
        public static RETURN_CODE startKIII(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline) => RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        public static RETURN_CODE activateKIII(int timeout, byte[] tags, bool forceOnline) => RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        /// <summary>Reads a version-information reply: text fields after the status byte, split by ';': firmware, bootloader, hardware.</summary>
        public static void processSpectrum(byte[] reply, ref SpectrumInfoExt info)
        {
            if (info == null) info = new SpectrumInfoExt();
            if (reply == null || reply.Length < 6) return;
            string[] f = Encoding.ASCII.GetString(reply, 5, reply.Length - 5).TrimEnd('\0').Split(';');
            info.firmwareVersion = f.Length > 0 ? f[0] : "";
            info.bootloaderVersion = f.Length > 1 ? f[1] : "";
            info.hardwareVersion = f.Length > 2 ? f[2] : "";
        }

        /// <summary>Reads a GUID-addressed reply: AA 02 len UID(4) status, the version as ASCII, then the LRC.</summary>
        public static void processSpectrumGUID(byte[] reply, ref SpectrumInfo info)
        {
            if (info == null) info = new SpectrumInfo();
            info.firmwareVersion = reply == null || reply.Length < 10 ? "" : Encoding.ASCII.GetString(reply, 8, reply.Length - 9);
        }
    }
}
