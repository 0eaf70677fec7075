/*
 * Two static lookup tables map eight-character hexadecimal keys to four-character codes, one named
 * for USB 2 and one for USB 3, read through the class name.
 */
using System.Collections.Generic;

namespace IspVia
{
    public class ViaUsbCode
    {
        /// <summary>
        /// Does nothing; both tables are static and are filled when the class is first used.
        /// </summary>
        public ViaUsbCode()
        {
            
        }

        /// <summary>
        /// Keys match exactly with the default case-sensitive comparer, so "047d8124" does not find
        /// the "047D8124" entry. Several keys share one code.
        /// </summary>
        public static readonly Dictionary<string, string> ViaTargetIdUsb2 = new Dictionary<string, string>()
        {
            {"21092812", "0D12"},
            {"21092813", "0D12"},
            {"21092210", "0507"},
            {"21092816", "0531"},
            {"21092815", "0531"},
            {"21092820", "0518"},
            {"21092821", "0518"},
            {"21092822", "0518"},
            {"21092817", "0538"},
            {"21092211", "0545"},
            {"21092824", "0595"},
            {"047D8124", "0595"},
            {"047D8126", "0538"},
            {"047D812A", "0538"},
            {"047D812C", "0538"},
            {"047D812E", "0545"},
            {"047D8130", "0538"},
            {"047D8132", "0538"}
        };

        /// <summary>
        /// Each entry of ViaTargetIdUsb2 has a counterpart here with the same code (for example
        /// "047D8124" and "047D8125" both give "0595"), plus "21098110", which appears only here.
        /// </summary>
        public static readonly Dictionary<string, string> ViaTargetIdUsb3 = new Dictionary<string, string>()
        {
            {"21098110", "0D12"},

            {"21090812", "0D12"},
            {"21090813", "0D12"},
            {"21090210", "0507"},
            {"21090816", "0531"},
            {"21090815", "0531"},
            {"21090820", "0518"},
            {"21090821", "0518"},
            {"21090822", "0518"},
            {"21090817", "0538"},
            {"21090211", "0545"},
            {"21090824", "0595"},
            {"047D8125", "0595"},
            {"047D8127", "0538"},
            {"047D812B", "0538"},
            {"047D812D", "0538"},
            {"047D812F", "0545"},
            {"047D8131", "0538"},
            {"047D8133", "0538"}
        };
    }
}
