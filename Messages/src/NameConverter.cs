using System;

namespace Messages
{
    // names and numbers of IP protocols (IANA "Assigned Internet Protocol Numbers")
    public static class NameConverter
    {
        // number, keyword; a number's first keyword is its name, the later ones are aliases
        private static readonly object[,] protocols =
        {
            { 0, "HOPOPT" },
            { 1, "ICMP" },
            { 2, "IGMP" },
            { 4, "IPv4" },
            { 6, "TCP" },
            { 8, "EGP" },
            { 9, "IGP" },
            { 17, "UDP" },
            { 27, "RDP" },
            { 33, "DCCP" },
            { 41, "IPv6" },
            { 43, "IPv6-Route" },
            { 44, "IPv6-Frag" },
            { 46, "RSVP" },
            { 47, "GRE" },
            { 50, "ESP" },
            { 51, "AH" },
            { 58, "IPv6-ICMP" },
            { 59, "IPv6-NoNxt" },
            { 60, "IPv6-Opts" },
            { 88, "EIGRP" },
            { 89, "OSPFIGP" },
            { 94, "IPIP" },
            { 97, "ETHERIP" },
            { 98, "ENCAP" },
            { 103, "PIM" },
            { 108, "IPComp" },
            { 112, "VRRP" },
            { 115, "L2TP" },
            { 132, "SCTP" },
            { 136, "UDPLite" },
            { 137, "MPLS-in-IP" },
            { 58, "ICMPv6" },
            { 89, "OSPF" }
        };

        // protocol name (not case sensitive) to its number, -1 when unknown
        public static short protocolNameToNumber(string protocolName)
        {
            for (int i = 0; i < protocols.GetLength(0); i++)
            {
                if (string.Equals((string)protocols[i, 1], protocolName, StringComparison.OrdinalIgnoreCase))
                {
                    return Convert.ToInt16(protocols[i, 0]);
                }
            }
            return -1;
        }

        // protocol number to its name, "" when unknown
        public static string protocolNoToString(short protocolNo)
        {
            for (int i = 0; i < protocols.GetLength(0); i++)
            {
                if ((int)protocols[i, 0] == protocolNo)
                {
                    return (string)protocols[i, 1];
                }
            }
            return "";
        }
    }
}
