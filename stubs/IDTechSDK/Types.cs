// Stand-in of the outside IDTechSDK (the SDK can't be had): the data types and the received-data
// parser that the parts use.
using System.Collections.Generic;

namespace IDTechSDK
{
    public delegate void buttonCallback(ushort screenID, ushort objectID, string screenName, string objectName, bool isLongPress);
    public delegate void tenKeyCallback(string screenName, byte key);

    /// <summary>A transaction's data as the device reported it: every tag (hex to hex).</summary>
    public class IDTTransactionData
    {
        public Dictionary<string, string> Tags = new Dictionary<string, string>();
    }

    /// <summary>Reads what the device sent unasked and hands it to the app's callback.</summary>
    public class IDTech_parse
    {
        /// <summary>
        /// A captured signature while one is awaited; the firmware update's status (first byte) while
        /// the connection takes an update, kept in fwResponseCode; transaction data while a
        /// transaction is in progress (the reply form: status at [4], length at [5..6] little-endian,
        /// TLV from [7]); anything else is an input event.
        /// </summary>
        public void processReceivedData(IDT_DEVICE_Types type, byte[] data, IDTechComm comm)
        {
            if (ButtonEvent.deliver(data, comm)) return; // a button press: to its button callback
            string ip = comm?.IP ?? "";
            if (IDT_Device.sigEvent)
            {
                IDT_Device.sigEvent = false;
                IDT_Device.raise(type, DeviceState.Signature, data, null, ip);
            }
            else if (comm != null && comm.firmwareUpdate && data != null && data.Length > 0)
            {
                comm.fwResponseCode = data[0];
            }
            else if (comm != null && comm.processingEMV && data != null && data.Length >= 7)
            {
                int len = data[5] | (data[6] << 8);
                byte[] tlv = new byte[System.Math.Min(len, data.Length - 7)];
                System.Array.Copy(data, 7, tlv, 0, tlv.Length);
                IDTTransactionData card = new IDTTransactionData();
                Common.processTLVStream(tlv, ref card, false);
                IDT_Device.raise(type, DeviceState.TransactionData, data, card, ip);
            }
            else
            {
                IDT_Device.raise(type, DeviceState.InputEvent, data, null, ip);
            }
        }
    }

    public class lcdItem
    {
        public string screenName;
        public string objectName;
        public ushort screenID;
        public ushort objectID;
        public ushort topLeftX;
        public ushort topLeftY;
        public ushort bottomRightX;
        public ushort bottomRightY;
    }

    public class SpectrumInfo
    {
        public string firmwareVersion = "";
    }

    public class SpectrumInfoExt
    {
        public string firmwareVersion = "";
        public string bootloaderVersion = "";
        public string hardwareVersion = "";
    }

    /// <summary>The settings of a remote key injection run: the server's addresses, token mode and kiosk.</summary>
    public class twsRecord
    {
        public string kioskLocation = "";
        public string kioskNumber = "";
        public string remoteKeyInjectionURL = "";
        public string remoteKeyInjectionDiscoveryURL = "";
        public string token = "";
        public string key = "";
        public string application = "";
        public string applicationProfile = "";
        public int connectionTimeout = 2;
        public bool useToken;
        public bool useCSS;
    }

    public class RequestCSR
    {
    }

    public class SigningRequest
    {
        public byte[] CSR;
        public string userName;
        public string userPassword;
        public string deviceSN;
        public string certSN;
        public string productName;
        public string errorMessage;
        public string responseXML;
    }
}
