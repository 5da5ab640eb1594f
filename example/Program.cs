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

            // Part 003: the firmware version the device reports (AA 02 len UID status version LRC).
            StandInDevice.QueueReply("AA020D0102030400" + Common.stringToHexString("1.01.010") + "A0");
            string version = "";
            SpectrumPro_device.IDTech_device.device_getFirmwareVersion(ref version);
            Console.WriteLine("Device firmware version: " + version);
            return 0;
        }
    }
}
