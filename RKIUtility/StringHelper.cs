using System.Collections.Generic;
using System.Linq;

namespace RKIUtility
{
    /// <summary>
    /// Splits and reformats the hex strings that CommandHelper builds its packets from. Every item
    /// comes out as exactly two upper-case hex digits with no "0x" prefix.
    /// </summary>
    public class StringHelper
    {
        /// <summary>One item as two hex digits: "0x21" gives "21", "0x5" gives "05".</summary>
        public string Formatx2(string item)
        {
            string s = item.StartsWith("0x") ? item.Substring(2) : item;
            return s.PadLeft(2, '0').ToUpper();
        }

        /// <summary>
        /// Splits a hex string into two-digit items: "0102AB" gives {"01","02","AB"}, "0x21" gives
        /// {"21"}. An empty string gives an empty array; null gives an empty array and false.
        /// </summary>
        public bool StringToArray(string hex, ref string[] items)
        {
            if (hex == null)
            {
                items = new string[0];
                return false;
            }
            string s = hex.Replace("0x", "");
            List<string> list = new List<string>();
            for (int i = 0; i < s.Length; i += 2)
            {
                list.Add(s.Substring(i, 2).ToUpper());
            }
            items = list.ToArray();
            return true;
        }

        /// <summary>A hex string as comma-separated items: "0102AB" gives "01,02,AB".</summary>
        public string ParseHexWithComma(string hex)
        {
            string[] items = null;
            StringToArray(hex, ref items);
            return string.Join(",", items);
        }

        /// <summary>
        /// Cleans a comma-separated list: each item trimmed, without "0x", two digits; empty items
        /// dropped. "01,0x8,,0x00" gives "01,08,00".
        /// </summary>
        public string CleanStringArray(string csv)
        {
            return string.Join(",", csv.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(Formatx2));
        }
    }
}
