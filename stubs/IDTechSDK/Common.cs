// Stand-in of the outside IDTechSDK's Common helpers (the SDK can't be had). Each helper does its
// real work: hex and text conversion, BER-TLV parsing and encoding, IDG error mapping, command
// framing with its check byte, version comparison.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IDTechSDK
{
    public static class Common
    {
        /// <summary>Hex text (spaces allowed, any case) to bytes; null gives an empty array.</summary>
        public static byte[] getByteArray(string hex)
        {
            if (hex == null) return new byte[0];
            hex = Regex.Replace(hex, @"\s", "");
            if (hex.Length % 2 != 0) throw new FormatException("Odd-length hex string: " + hex);
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            return b;
        }

        /// <summary>Bytes to upper-case hex with no separators; null gives "".</summary>
        public static string getHexStringFromBytes(byte[] data)
        {
            if (data == null) return "";
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte x in data) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>Text to the hex of its ASCII bytes.</summary>
        public static string stringToHexString(string s) => getHexStringFromBytes(EncodeStringToBytes(s));

        public static byte[] EncodeStringToBytes(string s) => s == null ? new byte[0] : Encoding.ASCII.GetBytes(s);

        /// <summary>Keeps the printable ASCII characters of a string (drops NULs, control bytes, padding).</summary>
        public static string filterString(string s) => s == null ? "" : new string(s.Where(c => c >= 0x20 && c < 0x7F).ToArray()).Trim();

        public static void pause(int ms) => Thread.Sleep(ms);

        /// <summary>
        /// Maps the device's IDG status byte and error byte to a return code. The codes sit in their own
        /// range (0x10000 + status * 256 + error), so an error never reads as success and both bytes
        /// can be read back; errorCode.getErrorString names them.
        /// </summary>
        public static RETURN_CODE getIDGError(byte status, byte error) => (RETURN_CODE)(IDG_ERROR_BASE + (status << 8) + error);

        public const int IDG_ERROR_BASE = 0x10000;

        /// <summary>A timeout in seconds as the 4-byte field the transaction commands carry: low byte first, the last two bytes 0.</summary>
        public static string getTimeout(int seconds) => (seconds & 0xFF).ToString("X2") + ((seconds >> 8) & 0xFF).ToString("X2") + "0000";

        /// <summary>XOR of all bytes: the check byte the SDK appends when a command asks for an LRC.</summary>
        public static byte lrc(byte[] data)
        {
            byte l = 0;
            foreach (byte x in data) l ^= x;
            return l;
        }

        /// <summary>The size of the device's reports: a framed command fills whole reports.</summary>
        public const int REPORT_SIZE = 64;

        /// <summary>
        /// Frames a raw command for the device: 7E, length (2 bytes, big-endian), the command, its
        /// LRC, 7E, then zeros up to a whole number of reports.
        /// </summary>
        public static byte[] makeCommand(byte[] command)
        {
            if (command == null) command = new byte[0];
            List<byte> f = new List<byte> { 0x7E, (byte)(command.Length >> 8), (byte)command.Length };
            f.AddRange(command);
            f.Add(lrc(command));
            f.Add(0x7E);
            while (f.Count % REPORT_SIZE != 0) f.Add(0);
            return f.ToArray();
        }

        /// <summary>A short P2 command: 02, length 2, command, sub-command, LRC, 03.</summary>
        public static byte[] grsiP2Command(byte command, byte subCommand)
        {
            byte[] body = { command, subCommand };
            return new byte[] { 0x02, 0x00, 0x02, command, subCommand, lrc(body), 0x03 };
        }

        /// <summary>Pulls the dotted version number out of a version text, such as "FW v3.03.0001 RT" gives "3.03.0001".</summary>
        public static string extractVersionString(string text)
        {
            if (text == null) return "";
            Match m = Regex.Match(text, @"\d+(\.\d+)+");
            if (m.Success) return m.Value;
            m = Regex.Match(text, @"\d+");
            return m.Success ? m.Value : "";
        }

        /// <summary>True when version a is earlier than version b, comparing dotted numbers part by part.</summary>
        public static bool version1Earlier2(string a, string b)
        {
            int[] x = versionParts(a), y = versionParts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p < q;
            }
            return false;
        }

        static int[] versionParts(string v) =>
            (v ?? "").Split('.').Select(s => int.TryParse(new string(s.Where(char.IsDigit).ToArray()), out int n) ? n : 0).ToArray();

        // ---------------- BER-TLV ----------------

        /// <summary>One TLV item read from data: its tag and value as upper-case hex, and whether it is constructed.</summary>
        public class TlvItem { public string Tag; public byte[] Value; public bool Constructed; }

        /// <summary>Reads a run of BER-TLV items; returns null when the data is not well-formed TLV.</summary>
        public static List<TlvItem> parseTLV(byte[] data)
        {
            List<TlvItem> items = new List<TlvItem>();
            if (data == null) return items;
            int i = 0;
            while (i < data.Length)
            {
                int start = i;
                bool constructed = (data[i] & 0x20) != 0;
                if ((data[i++] & 0x1F) == 0x1F)
                {
                    // FFE4, the device's group tag, is two bytes though E4 has the continuation bit.
                    if (data[start] == 0xFF && i < data.Length && data[i] == 0xE4) i++;
                    else
                    {
                        while (i < data.Length && (data[i] & 0x80) != 0) i++;
                        i++;
                    }
                }
                if (i >= data.Length) return null;
                string tag = getHexStringFromBytes(data.Skip(start).Take(i - start).ToArray());
                int len = data[i++];
                if (len > 0x80)
                {
                    int n = len & 0x7F;
                    if (n > 3 || i + n > data.Length) return null;
                    len = 0;
                    for (int k = 0; k < n; k++) len = (len << 8) | data[i++];
                }
                else if (len == 0x80) return null;
                if (i + len > data.Length) return null;
                items.Add(new TlvItem { Tag = tag, Value = data.Skip(i).Take(len).ToArray(), Constructed = constructed });
                i += len;
            }
            return items;
        }

        /// <summary>BER length bytes for a value length.</summary>
        public static byte[] berLength(int len)
        {
            if (len < 0x80) return new[] { (byte)len };
            if (len < 0x100) return new byte[] { 0x81, (byte)len };
            return new byte[] { 0x82, (byte)(len >> 8), (byte)len };
        }

        /// <summary>Tag to hex value for each top-level item; null when the data is not well-formed TLV, empty for empty data.</summary>
        public static Dictionary<string, string> processTLVUnencrypted(byte[] tlv)
        {
            List<TlvItem> items = parseTLV(tlv);
            if (items == null) return null;
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (TlvItem t in items) d[t.Tag] = getHexStringFromBytes(t.Value);
            return d;
        }

        /// <summary>
        /// Encodes tag (hex), BER length and value (hex) for each entry, in the dictionary's order; a
        /// named key (TAG_NAME, as processTLVByFFE4 gives) is encoded by its tag.
        /// </summary>
        public static byte[] encodeTags(Dictionary<string, string> tags)
        {
            List<byte> o = new List<byte>();
            if (tags == null) return o.ToArray();
            foreach (KeyValuePair<string, string> kv in tags)
            {
                byte[] v = getByteArray(kv.Value);
                o.AddRange(getByteArray(kv.Key.Split('_')[0]));
                o.AddRange(berLength(v.Length));
                o.AddRange(v);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Reads a transaction's TLV stream into its data: every tag, with the tags inside constructed
        /// tags too, goes into Tags.
        /// </summary>
        public static void processTLVStream(byte[] stream, ref IDTTransactionData data, bool encrypted)
        {
            if (data == null) data = new IDTTransactionData();
            addTags(parseTLV(stream), data.Tags);
        }

        static void addTags(List<TlvItem> items, Dictionary<string, string> into)
        {
            if (items == null) return;
            foreach (TlvItem t in items)
            {
                into[t.Tag] = getHexStringFromBytes(t.Value);
                if (t.Constructed) addTags(parseTLV(t.Value), into);
            }
        }

        /// <summary>Names that some tags carry as keys in processTLVByFFE4's records.</summary>
        static readonly Dictionary<string, string> tagNames = new Dictionary<string, string>
        {
            { "9F06", "9F06_AID" }, { "9F09", "9F09_APP_VERSION" }, { "5F2A", "5F2A_TRANS_CURRENCY_CODE" },
        };

        static string tagKey(string tag) => tagNames.TryGetValue(tag, out string n) ? n : tag;

        /// <summary>
        /// Splits a reply's data into records, one per top-level TLV. A record maps its tag to the
        /// tags inside it (tag to hex value). An FFE4 group is keyed by its first inner tag instead,
        /// and holds all of its inner tags, the first included. Tags with a name (9F06, 9F09, 5F2A)
        /// are keyed as TAG_NAME. Data that is not well-formed TLV gives no records.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>>[] processTLVByFFE4(byte[] data)
        {
            List<Dictionary<string, Dictionary<string, string>>> records = new List<Dictionary<string, Dictionary<string, string>>>();
            List<TlvItem> items = parseTLV(data);
            if (items == null) return records.ToArray();
            foreach (TlvItem item in items)
            {
                List<TlvItem> inner = parseTLV(item.Value);
                if (inner == null) continue;
                Dictionary<string, string> values = new Dictionary<string, string>();
                foreach (TlvItem t in inner) values[tagKey(t.Tag)] = getHexStringFromBytes(t.Value);
                string key = item.Tag == "FFE4" && inner.Count > 0 ? tagKey(inner[0].Tag) : tagKey(item.Tag);
                records.Add(new Dictionary<string, Dictionary<string, string>> { { key, values } });
            }
            return records.ToArray();
        }
    }

    /// <summary>Text for a return code, as the receipts print it.</summary>
    public static class errorCode
    {
        public static string getErrorString(RETURN_CODE rc)
        {
            int v = (int)rc;
            if (v >= Common.IDG_ERROR_BASE && v < Common.IDG_ERROR_BASE + 0x10000)
                return string.Format("Device error: status 0x{0:X2}, code 0x{1:X2}", (v >> 8) & 0xFF, v & 0xFF);
            return Enum.IsDefined(typeof(RETURN_CODE), rc) ? rc.ToString() : string.Format("Unknown error 0x{0:X4}", v);
        }
    }
}
