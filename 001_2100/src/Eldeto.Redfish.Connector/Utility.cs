/*
 * Helpers for checking and classifying host addresses. getInterfaceType sorts an input into v4,
 * v6, fqdn, hostname or unknown, and falls back to a DNS lookup through getIP when the input is
 * not a literal IP. validateIP and validateURL strip characters from strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Eldeto.Redfish.Connector
{
    public class Utility
    {
        static Dictionary<string, string> CreateFortifyDictionaryforIP()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            // The dictionary maps each allowed character to itself: ASCII letters, digits, dot and
            // colon.
            for (char i = 'a'; i <= 'z'; ++i)
            {
                dict.Add(i.ToString(), i.ToString());
            }

            for (char j = 'A'; j <= 'Z'; ++j)
            {
                dict.Add(j.ToString(), j.ToString());
            }

            for (int k = 0; k < 10; k++)
            {
                dict.Add(k.ToString(), k.ToString());
            }

            dict.Add(".", ".");
            dict.Add(":", ":");

            return dict;
        }
        public static string validateURL(string url)
        {
            // Removes each .. pair in one pass. For example, a/../b becomes a//b, and a run such
            // as ... leaves one dot.
            url = url.Replace("..", "");

            return url;
        }

        public static string validateIP(string ip)
        {

            char[] tempFileNameChars = ip.ToCharArray();
            StringBuilder tempFileName = new StringBuilder();
            Dictionary<string, string> dict = CreateFortifyDictionaryforIP();
            for (int i = 0; i < tempFileNameChars.Length; i++)
            {
                char ch = tempFileNameChars[i];
                string c = String.Empty;
                if (dict.TryGetValue(ch.ToString(), out c))
                {
                    tempFileName.Append(c);
                }

            }

            return tempFileName.ToString();
        }
        public static string getIP(String HostName)
        {

            IPAddress[] ips;

            // Get the IP  
            try
            {
                // A SocketException from the lookup gives an empty string instead of propagating.
                ips = Dns.GetHostAddresses(HostName);
            }
            catch (SocketException)
            {
                return "";
            }

            // The first IPv4 address wins; IPv6 is used only when the lookup returns no IPv4
            // address.
            foreach (IPAddress ip in ips.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
            {
                return ip.ToString();
            }

            foreach (IPAddress ip in ips.Where(ip => ip.AddressFamily == AddressFamily.InterNetworkV6))
            {
                return ip.ToString();
            }

            return "";
        }

        public static string getInterfaceType(string input)
        {
            IPAddress address;
            // A literal address is classified without DNS.
            if (IPAddress.TryParse(input, out address))
            {
                switch (address.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        return "v4";
                    case AddressFamily.InterNetworkV6:
                        return "v6";
                    default:
                        return "unknown";
                }
            }

            string ip = getIP(input);
            if (ip.Equals("")) return "unknown";

            // A name that resolves and contains a dot is fqdn, such as bmc01.example.local; a
            // dotless one such as bmc01 is hostname.
            if (input.IndexOf(".", 0) >= 0) return "fqdn";

            return "hostname";
        }
    }
}
