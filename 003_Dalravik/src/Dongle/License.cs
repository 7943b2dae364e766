/*
 * Decides whether this machine is licensed by reading the first line of a key file. The file is
 * looked for beside the executable first and then in the Windows folder. That line is compared
 * with the encryption of each network adapter's hardware address under a fixed key, and any single
 * match grants the license.
 */
using Dalravik.LINQ;
using Dalravik.Utils;

using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.IO;
using Microsoft.Win32;

namespace Dalravik.Dongle
{
	public static class License
	{
		private const string LIC_FILE = "fw.licx";

		public static bool Permit()
		{
			bool r = ChkKey();
			return r;
		}

		private static bool ChkKey()
		{
			string licpath = EnvironmentExt.getPath(SpecialPath.AppExecute) + LIC_FILE;
			if (!File.Exists(licpath))
				licpath = EnvironmentExt.getPath(SpecialPath.Windows) + LIC_FILE;
			if (!File.Exists(licpath)) return false;

			// Only the first line counts, trimmed. An empty file gives an empty array, so this
			// index throws rather than returning false.
			string key = File.ReadAllLines(licpath)[0].Trim();
			var macAdds = MacAddressList();
			foreach (var mac in macAdds)
			{
				// The comparison is exact and case-sensitive, so the key file must hold the
				// encrypted form of one address string exactly as MacAddressList formats it.
				string ef = CipherUtils.Encrypt(mac, "CIPHER_KEY_PLACEHOLDER");
				if (ef.Equals(key))
					return true;
			}
			return false;
		}

		private static List<string> MacAddressList()
		{
			List<string> macs = new List<string>();
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface adapter in nics)
			{
				// Tunnel adapters are skipped, and adapters with no address bytes produce an empty
				// string, which the length check below skips too.
				if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
				{
					continue;
				}
				PhysicalAddress address = adapter.GetPhysicalAddress();
				string s = string.Empty;
				byte[] bytes = address.GetAddressBytes();
				for (int i = 0; i < bytes.Length; i++)
				{
					// X2 gives two uppercase hex digits per byte, with hyphens only between bytes;
					// bytes {0x00, 0x1A, 0xFF} give "00-1A-FF".
					s = s + bytes[i].ToString("X2");
					if (i != bytes.Length - 1)
						s = s + "-";
				}

				if (s.Trim().Length < 1)
				{
					continue;
				}

				macs.Add(s.Trim());
			}
			return macs;
		}

		private static string GetMachineId()
		{
			string key = @"SOFTWARE\Microsoft\SQMClient";
			var lmachine = Registry.LocalMachine;
			RegistryKey rkey = lmachine.OpenSubKey(key, false);
			object v = rkey.GetValue("MachineId", string.Empty);
			return v.ToString();
		}
	}
}
