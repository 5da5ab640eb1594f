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

            // Part 006: a key request; the device answers with 3 keys, its nonce and signature.
            StandInDevice.QueueReply("7C8E820000030400AABBCCDD0002001122");
            int keys = 0;
            byte[] sign1 = null, nonceD = null;
            RETURN_CODE rc = SpectrumPro_ws.IDTech_ws.ws_keyRequest(new byte[] { 1, 2, 3, 4 }, ref keys, ref sign1, ref nonceD);
            Console.WriteLine("Key request: " + rc + ", keys: " + keys + ", device nonce: " + Common.getHexStringFromBytes(nonceD));
            return 0;
        }
    }
}
