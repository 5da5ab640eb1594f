// Stand-in of the outside IDTechSDK's button-event handling (the SDK can't be had). A button press that
// the device sends unasked comes in the layout of the display part's button-event reply, led by that
// command's code D2 06; it reaches the button callback that the display part registered on the connection.
using System;
using System.Text;

namespace IDTechSDK
{
    internal static class ButtonEvent
    {
        /// <summary>
        /// Delivers a button-event frame: D2 06, 00 00, status, 00, screen ID (2), object ID (2), names
        /// flag (2; 00 00 = no names), names length (2), screen name 00, 00, object name 00, ..., the
        /// long-press byte (01 = long) and one last byte; more than 24 bytes in all. It calls the callback
        /// registered under screen name + object name. False when the frame is no button event.
        /// </summary>
        internal static bool deliver(byte[] d, IDTechComm comm)
        {
            if (comm == null || d == null || d.Length <= 24 || d[0] != 0xD2 || d[1] != 0x06) return false;
            string screen = "", obj = "";
            if (d[10] != 0 || d[11] != 0)
                name(d, Math.Min(name(d, 14, out screen) + 2, d.Length), out obj);
            comm.buttonFor(screen + obj)?.Invoke((ushort)((d[6] << 8) | d[7]), (ushort)((d[8] << 8) | d[9]), screen, obj, d[d.Length - 2] == 1);
            return true;
        }

        /// <summary>Reads the zero-terminated name at start; returns the index of its terminator.</summary>
        static int name(byte[] d, int start, out string s)
        {
            int i = start;
            while (i < d.Length && d[i] != 0) i++;
            s = Encoding.UTF8.GetString(d, start, i - start);
            return i;
        }
    }
}
