// The start: plays the host. It selects the device in the SDK stand-in, then for one job of each
// part queues the device's reply, calls the part's public method and prints what it returns.
using System;
using IDTechSDK;
using RKIUtility;

namespace Example
{
    static class Program
    {
        static int Main()
        {
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, "");

            // Part 002: a nonce request packet.
            string packet = "";
            new CommandHelper().getCMDGetNonce("0102030405060708", ref packet);
            Console.WriteLine("RKI nonce request packet: " + packet);

            // Part 004: the terminal ID the device reports.
            StandInDevice.QueueReply("7E00017C000800" + Common.stringToHexString("TERM0001") + "7E");
            string terminalID = "";
            RETURN_CODE rc = SpectrumPro_emv.IDTech_emv.emv_getTerminalID(ref terminalID);
            Console.WriteLine("EMV terminal ID: " + terminalID + " (" + rc + ")");
            return 0;
        }
    }
}
