// Stand-in of the outside IDTechSDK's connection layer (the SDK can't be had). A connection object per
// device address; every send, by any route, goes to the device stand-in (StandInDevice), which records
// it and answers from the replies the caller queued. Frames the device sends unasked come back through
// parseData to the app's callbacks.
using System.Collections.Generic;

namespace IDTechSDK
{
    public class IDTechComm
    {
        public string IP = "";
        public bool emvEvent;
        public bool processingEMV;
        public bool firmwareUpdate;
        public int fwResponseCode;
        public bool hasNotifications;
        public bool captureMSR;
        public bool isPAE;
        public bool rkiUpdate;
        public bool getEvent;
        public IDTech_parse parse = new IDTech_parse();
        internal IDT_DEVICE_Types deviceType;
        readonly Dictionary<string, buttonCallback> buttons = new Dictionary<string, buttonCallback>();
        readonly Dictionary<string, tenKeyCallback> tenKeys = new Dictionary<string, tenKeyCallback>();

        public IDTechComm(string ip, IDT_DEVICE_Types type)
        {
            IP = ip ?? "";
            deviceType = type;
        }

        public IDT_DEVICE_Types getDeviceType() => deviceType;

        /// <summary>The connection of the selected device, or null when none is selected.</summary>
        public static IDTechComm currentComm() => currentComm("");

        /// <summary>The connection at this address; "" or null is the selected device's own address.</summary>
        public static IDTechComm currentComm(string ip) => Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

        // ---- sending: every overload goes to the device stand-in ----

        /// <summary>Sends a command and takes its reply; addLRC appends the XOR check byte to the frame.</summary>
        public static RETURN_CODE sendCommand(byte[] cmd, ref byte[] response, bool addLRC) => send(cmd, ref response, addLRC, "", "sendCommand");

        /// <summary>As above; option is the reply form or timeout the caller names, which the stand-in doesn't need.</summary>
        public static RETURN_CODE sendCommand(byte[] cmd, ref byte[] response, bool addLRC, int option) => send(cmd, ref response, addLRC, "", "sendCommand");

        public static RETURN_CODE sendCommand(byte[] cmd, ref byte[] response, bool addLRC, string ip) => send(cmd, ref response, addLRC, ip, "sendCommand");

        public static RETURN_CODE sendCommand(byte[] cmd, ref byte[] response, bool addLRC, int timeout, string ip) => send(cmd, ref response, addLRC, ip, "sendCommand");

        public static RETURN_CODE sendCommandKIII(byte[] cmd, ref byte[] response, bool addLRC, int timeout) => send(cmd, ref response, addLRC, "", "sendCommandKIII");

        static RETURN_CODE send(byte[] cmd, ref byte[] response, bool addLRC, string ip, string route)
        {
            IDTechComm comm = currentComm(ip);
            if (comm == null)
            {
                response = new byte[0];
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTED;
            }
            return comm.exchange(cmd, ref response, addLRC, route);
        }

        /// <summary>Sends a command on this connection; the flag makes it wait for the connection's lock, which the stand-in doesn't need.</summary>
        public RETURN_CODE executeCommand(byte[] cmd, ref byte[] response, bool applyExecuteLock) => exchange(cmd, ref response, false, "executeCommand");

        public RETURN_CODE executeCommand(byte[] cmd, ref byte[] response, bool addLRC, int timeout) => exchange(cmd, ref response, addLRC, "executeCommand");

        RETURN_CODE exchange(byte[] cmd, ref byte[] response, bool addLRC, string route)
        {
            byte[] frame = cmd ?? new byte[0];
            if (addLRC)
            {
                byte[] f = new byte[frame.Length + 1];
                frame.CopyTo(f, 0);
                f[frame.Length] = Common.lrc(frame);
                frame = f;
            }
            return StandInDevice.Exchange(frame, ref response, this, route);
        }

        /// <summary>Replaces buf with the device's next follow-up chunk, or an empty array when none is left.</summary>
        public static RETURN_CODE readAdditionalData(ref byte[] buf, int maxLength)
        {
            buf = StandInDevice.NextChunk();
            return buf.Length > 0 ? RETURN_CODE.RETURN_CODE_DO_SUCCESS : RETURN_CODE.RETURN_CODE_DO_TIMEOUT;
        }

        /// <summary>Hands a command to the transaction in progress; false when none is in progress.</summary>
        public bool injectEMVCommand(byte[] cmd)
        {
            if (!processingEMV) return false;
            StandInDevice.Record(cmd, IP, "injectEMVCommand");
            return true;
        }

        /// <summary>Writes raw bytes to the device; returns the count written.</summary>
        public uint usb_com_Write(byte[] data)
        {
            StandInDevice.Record(data, IP, "usb_com_Write");
            return (uint)(data?.Length ?? 0);
        }

        /// <summary>The fixed acknowledgement frame a hybrid-MSR LCD answer sends.</summary>
        public void writeARResponsePacket() => StandInDevice.Record(Common.getByteArray("7E7E7E060101017E7E"), IP, "writeARResponsePacket");

        /// <summary>A frame the device sent unasked: the listener hands it to the parser.</summary>
        public void parseData(byte[] frame) => parse.processReceivedData(deviceType, frame, this);

        /// <summary>An EMV callback TLV from the kernel: handed to the app's callback.</summary>
        public bool parserEMVCallback(byte[] tlv)
        {
            IDTTransactionData data = new IDTTransactionData();
            Common.processTLVStream(tlv, ref data, false);
            return IDT_Device.raise(deviceType, DeviceState.EMVCallback, tlv, data, IP);
        }

        public bool pauseEMVListen() => true;
        public void resumeEMVListen() { }
        public void pauseListen(bool pause) { }
        public void resumeListen() { }

        // ---- buttons registered by the display part ----

        public void addButtonToDict(string key, buttonCallback callback) { lock (buttons) buttons[key] = callback; }
        public void removeButtonFromDict(string key) { lock (buttons) buttons.Remove(key); }
        public void removeTenKeyFromDict(string screenName) { lock (tenKeys) tenKeys.Remove(screenName); }

        internal buttonCallback buttonFor(string key) { lock (buttons) return buttons.TryGetValue(key, out buttonCallback cb) ? cb : null; }

        // ---- listener and bus controls ----

        // The stand-in's listener always hands on what the device sends unasked (StandInDevice delivers it
        // after the next reply), so waiting for it and cancelling the wait need no state of their own.
        public static void waitForAdditionalData() { }
        public static void cancelWaitForAdditionalData() { }
        public static void cancelWaitForAdditionalDataKIII() { }
        public static void setFastEMV(bool fast) { }
        public static void setListenTimeout(int ms) { }
        public static void noResponse() { }
        public static void possibleResponse() { }
        public static void forceResetUSBBus() => StandInDevice.Record(new byte[0], IDT_Device._ip, "forceResetUSBBus");
        public static void forceResetUSBBusKIII() => StandInDevice.Record(new byte[0], IDT_Device._ip, "forceResetUSBBusKIII");

        /// <summary>True when a device answers at this address.</summary>
        public static bool ping(string ip, bool secure, int timeoutMs) => StandInDevice.Answers(ip);
    }

    /// <summary>The SDK's connection registry: one connection per device address, for the selected device.</summary>
    public static class Profile
    {
        static readonly Dictionary<string, IDTechComm> comms = new Dictionary<string, IDTechComm>();

        /// <summary>The connection at the address ("" or null: the selected device's); null when no device is selected.</summary>
        public static IDTechComm getComm(IDT_DEVICE_Types type, ID_AUGUSTA_CONNECTION_Types conn, string ip = "")
        {
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN) return null;
            string key = string.IsNullOrEmpty(ip) ? IDT_Device._ip ?? "" : ip;
            lock (comms)
            {
                if (!comms.TryGetValue(key, out IDTechComm c)) comms[key] = c = new IDTechComm(key, IDT_Device.getDeviceType());
                return c;
            }
        }

        public static void resumeListen(IDTechComm comm) => comm?.resumeListen();

        /// <summary>Drops every connection (the device stand-in's Reset starts afresh).</summary>
        internal static void clear() { lock (comms) comms.Clear(); }
    }
}
