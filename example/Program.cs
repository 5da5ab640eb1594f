// The start: plays the host. It selects the device in the SDK stand-in, then for one job of each
// part queues the device's reply, calls the part's public method and prints what it returns.
using System;
using IDTechSDK;
using RKIUtility;
using SpectrumPro_ctls;
using SpectrumPro_device;
using SpectrumPro_emv;
using SpectrumPro_lcd;
using SpectrumPro_ws;

namespace Example
{
    static class Program
    {
        static int Main()
        {
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, "");

            // Part 001: the contactless AIDs the device reports (21 header bytes, status 00, data from [27]).
            StandInDevice.QueueReply(new string('0', 54)
                + "DFEF2713" + "4F07A0000000031010" + "DFEF260100" + "DFDF230101"
                + "DFEF2713" + "4F07A0000000041010" + "DFEF260100" + "DFDF230102");
            byte[][] aids = null;
            RETURN_CODE rc = IDTech_ctls.ctls_retrieveAIDList(ref aids);
            Console.WriteLine("Contactless AID list: " + rc);
            foreach (byte[] aid in aids ?? new byte[0][])
                Console.WriteLine("  " + Common.getHexStringFromBytes(aid));

            // Part 002: a nonce request packet.
            string packet = "";
            new CommandHelper().getCMDGetNonce("0102030405060708", ref packet);
            Console.WriteLine("RKI nonce request packet: " + packet);

            // Part 005: create a screen; the device answers with its ID.
            ushort screenID = 0;
            StandInDevice.QueueReply("0200000000000000000000000005");
            rc = IDTech_lcd.lcd_createScreen("Main", ref screenID, "");
            Console.WriteLine("Display screen \"Main\" created: " + rc + ", ID " + screenID);

            // Part 004: the terminal ID the device reports.
            StandInDevice.QueueReply("7E00017C000800" + Common.stringToHexString("TERM0001") + "7E");
            string terminalID = "";
            rc = IDTech_emv.emv_getTerminalID(ref terminalID);
            Console.WriteLine("EMV terminal ID: " + terminalID + " (" + rc + ")");

            // Part 003: the firmware version the device reports (AA 02 len UID status version LRC).
            StandInDevice.QueueReply("AA020D0102030400" + Common.stringToHexString("1.01.010") + "A0");
            string version = "";
            rc = IDTech_device.device_getFirmwareVersion(ref version);
            Console.WriteLine("Device firmware version: " + version + " (" + rc + ")");

            // Part 006: a key request; the device answers with 3 keys, its nonce and signature.
            StandInDevice.QueueReply("7C8E820000030400AABBCCDD0002001122");
            int keys = 0;
            byte[] sign1 = null, nonceD = null;
            rc = IDTech_ws.ws_keyRequest(new byte[] { 1, 2, 3, 4 }, ref keys, ref sign1, ref nonceD);
            Console.WriteLine("Key request: " + rc + ", keys: " + keys + ", device nonce: " + Common.getHexStringFromBytes(nonceD));
            return 0;
        }
    }
}
