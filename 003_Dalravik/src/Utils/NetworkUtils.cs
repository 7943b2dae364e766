/*
 * Wraps System.Net.NetworkInformation to ping an address through one shared Ping, list adapter MAC
 * addresses as hyphenated hex, pick each adapter's first IPv4 address, and map an address string
 * to its adapter's IPv4 interface index. The static constructor sets up the logger and Ping before
 * any method runs, and both ping methods are synchronized around that shared Ping. The other
 * methods enumerate interfaces afresh on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;

using log4net;

namespace Dalravik.Utils {
	public static class NetworkUtils {
		private static readonly Logger logger;
		private static readonly Ping ping;

		static NetworkUtils() {
			logger = Logger.GetLogger();
			ping = new Ping();
            System.GC.KeepAlive(ping);
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so this method and PingLog never call
        /// Send on the shared Ping at the same time. IPAddress.Parse throws on a malformed or null
        /// ip, while a timeout returns a non-Success status that is logged and yields false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
		public static bool IsPingOK(string ip, int ms) {
			IPAddress _IPAddress = IPAddress.Parse(ip);
			PingReply _PingReply = ping.Send(_IPAddress, ms);
         
         if (!_PingReply.Status.Equals(IPStatus.Success))
            { 
                logger.W("[{0}] Ping Fail Within ({1}ms) ReasonCode [{2}]", ip, ms, _PingReply.Status);
            }

            return _PingReply.Status.Equals(IPStatus.Success);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void PingLog(string ip, int ms) {
			QuickWatch qw = QuickWatch.StartNew();
			IPAddress _IPAddress = IPAddress.Parse(ip);
			PingReply _PingReply = ping.Send(_IPAddress, ms);
			logger.I("{0} ({1} ms) {2}", ip, qw, _PingReply.Status);
		}

		public static List<string> GetAllMacAddress() {
			List<string> MACS = new List<string>();
			IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			if (nics == null || nics.Length < 1) {
				Assert.Fail("No network interfaces found.");
			}
			int networkInterfaces = nics.Length;
			for (int i = 0; i < networkInterfaces; i++) {
				NetworkInterface adapter = nics[i];
				IPInterfaceProperties properties = adapter.GetIPProperties();
				PhysicalAddress address = adapter.GetPhysicalAddress();
				byte[] bytes = address.GetAddressBytes();
				string mac = String.Empty;
				// Example: bytes 00 1A 2B become "00-1A-2B".
				for (int j = 0; j < bytes.Length; j++) {
					// Insert a hyphen after each byte, unless we are at the end of the 
					// address.
					mac += bytes[j].ToString("X2");
                    if (j != bytes.Length - 1) {
                        mac += "-";
                    }
				}

                // Adapters with an empty physical address give an empty string and are left out.
                if (mac.Trim().Length >= 1) {
                    MACS.Add(mac.Trim());
                }
            }

			return MACS;
		}

        /// <summary>
        /// Keeps non-loopback adapters, optionally only those that are Up, and takes each one's
        /// first IPv4 unicast address. Adapters without one give null and are dropped.
        /// </summary>
        public static List<IPAddressInformation> ListIPv4(bool operationUp = false) {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(x => !operationUp || x.OperationalStatus == OperationalStatus.Up)
                .Select(x => x.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(y => y.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                .Where(x => x != null)
                .OfType<IPAddressInformation>()
                .ToList();
        }

        public static int FindInfIdx(string ip) {
            int result = -1;
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                if (networkInterface.Supports(NetworkInterfaceComponent.IPv4)) {
                    var unicastIPAddressInformation = networkInterface.GetIPProperties().UnicastAddresses;
                    // The match is exact text, so ip must be written the way IPAddress.ToString
                    // writes it. The first matching adapter wins.
                    if (unicastIPAddressInformation.Any(x => x.Address.ToString().Equals(ip))) {
                        return result = networkInterface.GetIPProperties().GetIPv4Properties().Index;
                    }
                }
            }

            // Reached only when no adapter matched, so result is still -1.
            result.assertNotEqual(-1, "{0} find interface index fail", ip);


            return result;
        }
    }
}
