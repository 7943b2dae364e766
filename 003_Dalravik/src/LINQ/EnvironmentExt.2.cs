/*
 * Exposes the host name, the current CPU usage and the locations of well-known folders. The host
 * name is read once through DNS when the class is first initialized and is then cached. CPU usage
 * is not stored here: every read is forwarded to Pshell. getPath maps each SpecialPath value to a
 * framework folder lookup and ends the result with a backslash, so a file name can be appended
 * directly.
 */
using System;
using System.IO;
using System.Net;

using Dalravik.OSView;

namespace Dalravik.LINQ
{
	public static class EnvironmentExt
	{
		/// <summary>
		/// Fixed to a backslash instead of Path.DirectorySeparatorChar, so every path from getPath
		/// ends in Windows style.
		/// </summary>
		private const string PATH_SEPARATOR = "\\";

		/// <summary>
		/// Runs during static initialization, so an exception here surfaces as a
		/// TypeInitializationException on first use of the class.
		/// </summary>
		private static readonly string hostName = Dns.GetHostName();

		/// <summary>
		/// 호스트 이름 string 형식의 필드입니다.
		/// </summary>
		public static string HostName
		{
			get => hostName;
		}
		/// <summary>
		/// Total CPU(Intel) Load/CPU Usage 를 double 형식으로 반환합니다.(i.e (58.65527 == 58.65527%))
		/// </summary>
		public static double CpuUsage
		{
			get => Pshell.CpuUsage;
		}

		/// <summary>
		/// SpecialPath의 경로를 가지고 옵니다.
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public static string getPath(this SpecialPath source)
		{
			string path;
			switch ( source )
			{
				/// AppDomain(.exe) 경로
				case SpecialPath.AppExecute:
					path = AppDomain.CurrentDomain.BaseDirectory;
					break;
				case SpecialPath.MyDocuments:
					path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					break;
				case SpecialPath.Startup:
					path = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
					break;
				case SpecialPath.Desktop:
					path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
					break;
				case SpecialPath.System:
					path = Environment.GetFolderPath(Environment.SpecialFolder.System);
					break;
				case SpecialPath.Windows:
					// Read from the windir environment variable rather than from a SpecialFolder
					// value.
					path = Environment.GetEnvironmentVariable("windir");
					break;
				case SpecialPath.TempPath:
					path = Path.GetTempPath();
					break;
				default:
					// Returns immediately, so unmapped values get no separator appended.
					return string.Empty;
			}
			// Example: "C:\Temp" becomes "C:\Temp\", while "C:\Temp\" is returned unchanged.
			return (path.EndsWith(PATH_SEPARATOR)) ? path : path + PATH_SEPARATOR;
		}
	}
}
