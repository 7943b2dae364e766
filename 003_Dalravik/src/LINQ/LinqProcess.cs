/*
 * Extension helpers on Process for scheduling, resource reporting, single-instance checks and
 * startup registration. realtime sets the priority class, then the processor affinity from a
 * binary mask string. The three startup methods share one Run key under HKEY_LOCAL_MACHINE, using
 * a value named after the process name plus .exe. autoStartOn writes that value, autoStarted looks
 * for it and autoStartOff deletes it.
 */
namespace Dalravik.LINQ
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Windows.Forms;
	using Microsoft.Win32;

	/// <summary>
	/// LinqProcess
	/// </summary>
	public static class LinqProcess
	{
		private const string REG_CURR_VER_RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

		public static void realtime(this Process source, string bitmask) {
			source.priority();
			source.affinity(bitmask);
		}

		public static void affinity(this Process source, string bitmask) {
			// The mask is read as base 2 with the rightmost character as CPU 0. "0101" gives 5,
			// selecting CPUs 0 and 2.
			int dec = Convert.ToInt32(bitmask, 2);
			source.ProcessorAffinity = new IntPtr(dec);
		}

		public static void priority(this Process source, ProcessPriorityClass ppc = ProcessPriorityClass.RealTime) {
			source.PriorityClass = ppc;
		}

		/// <summary> cpu usage % (0.0 ~ 100.0)
		/// </summary>
		public static float cpuUse(this Process source)
		{
			return OSView.Mgnt.ProcCpu1UseRate(source.ProcessName);
		}

		/// <summary> memory (private :: peak paged) in MB
		/// </summary>
		public static string memUse(this Process source)
		{
			var procview = Process.GetProcessById(source.Id);
			// A fresh Process is read by Id so the counters are current. Bytes divided by mb give
			// megabytes shown with one decimal in a four-character field.
			return StringExt.format("{0,4:f1}/{1,4:f1}", procview.PrivateMemorySize64 / mb, procview.PeakPagedMemorySize64 / mb);
		}

		/// <summary>
		/// It is a float so the divisions above keep fractions. Its value comes from ByteUnit.Mega.
		/// </summary>
		private static readonly float mb = ByteUnit.Mega.intOf(1);

		public static string workTime(this Process source)
		{
			var t = DateTime.Now - source.StartTime;
			return StringExt.format("({0:MM-dd HH:mm})[{1:f2}days]", source.StartTime, t.TotalDays);
		}

		public static bool onlyOne(this Process source)
		{
			// True when exactly one running process has this name, which counts source itself if
			// it is running.
			return Process.GetProcessesByName(source.ProcessName).Length == 1;
		}

		#region Auto startup

		public static void autoStartOn(this Process source, params object[] args)
		{
			try {
				RegistryKey localMachine = Registry.LocalMachine;
				RegistryKey rk = localMachine.OpenSubKey(REG_CURR_VER_RUN, true);
				var path = Application.ExecutablePath.ToString();
				var dir = FileSystem.FileUtils.GetFolderName(path);
				// The command starts the executable through cmd with its folder as the working
				// directory. The args are joined with spaces and appended right after the quoted
				// path.
				var task = StringExt.format("cmd /c start \"\" /d \"{0}\" \"{1}\"{2}", dir, path, args.join(" "));
				rk.SetValue(source.ProcessName + ".exe", task);
			} catch (Exception) {
			}
		}

		public static void autoStartOff(this Process source)
		{
			RegistryKey localMachine = Registry.LocalMachine;
			RegistryKey rk = localMachine.OpenSubKey(REG_CURR_VER_RUN, true);
			// Passing false means a missing value raises no error.
			rk.DeleteValue(source.ProcessName + ".exe", false);
		}

		public static bool autoStarted(this Process source)
		{
			try {
				RegistryKey localMachine = Registry.LocalMachine;
				RegistryKey rk = localMachine.OpenSubKey(REG_CURR_VER_RUN, true);
				return rk.GetValueNames().ToList().Contains(source.ProcessName + ".exe");
			} catch (Exception) {
				// Any exception while opening or reading the key is reported as not registered.
				return false;
			}
		}

		#endregion
	}
}
