/*
 * Checks whether the .1 address of this host's subnet answers a ping. It takes this host's first
 * non-loopback IPv4 address, replaces the last octet with 1, and sends one ICMP echo there. Any
 * failure along the way, from the host-name lookup to the ping itself, returns false instead of
 * throwing.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MauiApp1.Common
{
    public static class pingfun
    {
        public static bool PerformInitialPing()
        {
            try
            {
                string myip = GetLocalIpAddress();
                if (string.IsNullOrEmpty(myip))
                {
                    return false;
                }

                int lastDotIndex = myip.LastIndexOf('.');

                string targetIp = myip.Substring(0, lastDotIndex + 1) + "1";
                if (string.IsNullOrEmpty(targetIp))
                {
                    return false;
                }

                var ping = new Ping();
                try
                {
                    // Send blocks the calling thread until a reply arrives or the default timeout
                    // passes.
                    var result = ping.Send(targetIp);
                    return result.Status == IPStatus.Success;
                }
                catch (Exception exPing)
                {
                    return false;
                }
                finally
                {
                    ping.Dispose();
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static string GetLocalIpAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                // Returns the first IPv4 address that is not loopback; IPv6 entries are skipped and
                // none yields "".
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                {
                    return ip.ToString();
                }
            }
            return "";
        }
    }
}
