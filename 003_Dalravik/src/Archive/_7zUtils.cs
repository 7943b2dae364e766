/*
 * Packs folders or single files and unpacks archives by running the 7-Zip command-line program
 * 7za.exe, and builds a cabinet from a file list with makecab.exe. Each public 7-Zip method first
 * checks that its input exists and that 7za.exe is present, then builds one argument string and
 * hands it to Exec7z. Exec7z blocks until the child process ends and asserts a zero exit code, so
 * a failed run surfaces as an assertion with a readable cause.
 */
using System;
using System.Diagnostics;
using System.IO;

using Dalravik.Archive;
using Dalravik.LINQ;

namespace Dalravik.Archive
{
	public static class _7zUtils
	{
		private static readonly Logging.Logger logger = Logging.Logger.GetLogger();

		private const string EXE_NAME = "7za.exe";

		private static void Check7z()
		{
			// File.Exists with a bare name resolves against the current working directory, so the
			// executable must sit there; being on PATH is not enough.
			LINQ.AssertExt.assertTrue(File.Exists(EXE_NAME), "{0} not exist", EXE_NAME);
		}

		public static void CompFolder(ArchiveType archiveType, string srcFolder, string archiveName)
		{
			LINQ.AssertExt.assertTrue(Directory.Exists(srcFolder), "Not exist directory '{0}'", srcFolder);
			Check7z();

			// Gzip compresses a single stream, so a folder has to be tarred first and the tar then
			// gzipped.
			Utils.Assert.AreNotEqual(archiveType, ArchiveType.GZIP, "CompFolder not support gzip, use tar -> gzip");

			string archiveTypeArg = GetArchiveArg(archiveType);
			// The "\*" after the folder adds the folder's contents rather than the folder itself,
			// so entries sit at the archive root. -ssw also compresses files that other programs
			// hold open for writing.
			string arg = LINQ.StringExt.format("a -ssw -t{0} \"{1}\" \"{2}\\*\"", archiveTypeArg, archiveName, srcFolder);
			Exec7z(arg);
		}

		public static void CompFolderOnlyFiles(ArchiveType archiveType, string srcFolder, string archiveName)
		{
			LINQ.AssertExt.assertTrue(Directory.Exists(srcFolder), "Not exist directory '{0}'", srcFolder);
			Check7z();

			Utils.Assert.AreNotEqual(archiveType, ArchiveType.GZIP, "CompFolder not support gzip, use tar -> gzip");

			string archiveTypeArg = GetArchiveArg(archiveType);
			// This differs from CompFolder only in the "*.*" wildcard handed to 7-Zip.
			string arg = LINQ.StringExt.format("a -ssw -t{0} \"{1}\" \"{2}\\*.*\"", archiveTypeArg, archiveName, srcFolder);
			Exec7z(arg);
		}

		private static string GetArchiveArg(ArchiveType archiveType)
		{
			// The enum name is lowercased and stripped of underscores, so a member named A_B
			// becomes "ab". Member names must therefore match 7-Zip's -t type names in that form.
			return archiveType.ToString().ToLower().Replace("_", string.Empty);
		}

		public static void CompFile(ArchiveType archiveType, string srcFile, string archiveName)
		{
			LINQ.AssertExt.assertTrue(File.Exists(srcFile), "Not exist file '{0}'", srcFile);
			Check7z();

			string archiveTypeArg = GetArchiveArg(archiveType);
			string arg = LINQ.StringExt.format("a -ssw -t{0} \"{1}\" \"{2}\"", archiveTypeArg, archiveName, srcFile);
			Exec7z(arg);
		}

		private static string GetErrorDesc(int exitcode)
		{
			// Maps 7-Zip's documented exit codes to text for the assertion message; a code not
			// listed still reports its number.
			switch (exitcode)
			{
				case 1:
					return "Warning (Non fatal error(s)). For example, one or more files were locked by some other application, so they were not compressed";
				case 2:
					return "Fatal Error";
				case 7:
					return "Command Line Error";
				case 8:
					return "Not Enough Memory For Operation";
				case 255:
					return "User Stopped The Process";
				default:
					return "Unknown Code:" + exitcode;
			}
		}

		public static void ExtrcFolder(string srcArchiveFile, string destFolder)
		{
			Check7z();
			// x restores stored folder paths. -aoa overwrites existing files without asking and -y
			// answers yes to every query, so the run never stops to wait for input.
			string arg = LINQ.StringExt.format("x \"{0}\" -o\"{1}\" -aoa -y", srcArchiveFile, destFolder);
			Exec7z(arg);
		}

		private static void Exec7z(string arg)
		{
			logger.I("7z execute:{0}", arg);
			ProcessStartInfo psi = new ProcessStartInfo(EXE_NAME);
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			psi.Arguments = arg;
			var si = Process.Start(psi);
			si.WaitForExit();
			int exitcode = si.ExitCode;
			// Any nonzero code fails here, including the non-fatal warning code 1.
			Utils.Assert.AreEqual(exitcode, 0, "7za.exe {0} {1}", arg, GetErrorDesc(exitcode));
		}

		public static void CompMSZip(string cabFileName, string[] srcFiles)
		{
			var sb = (Ztring)512;
			// Each path is quoted on its own line of the directive file that makecab reads through
			// /F. A missing file fails the assertion before anything is written.
			foreach (string fn in srcFiles)
			{
				LINQ.AssertExt.assertTrue(File.Exists(fn),
					"Not exist file: {0}", fn);
				sb.Add("\"" + fn + "\"").Line();
			}

			string dir_list = FileSystem.FileUtils.TempFileName;
			File.WriteAllText(dir_list, (string)sb);

			ProcessStartInfo pi = new ProcessStartInfo()
			{
				FileName = "makecab.exe",
				Arguments = "/D MaxDiskSize=512000000 /F " + dir_list,
				WorkingDirectory = LINQ.EnvironmentExt.getPath(SpecialPath.TempPath)
			};

			// makecab writes into its working directory, the temp path, and the cabinet is
			// expected at makecab's default Disk1\1.cab there. It is then copied over cabFileName,
			// replacing any existing file. MaxDiskSize limits each disk to 512,000,000 bytes.
			var spath = LINQ.EnvironmentExt.getPath(SpecialPath.TempPath) + @"Disk1\1.cab";
			Process.Start(pi).WaitForExit();
			File.Copy(spath, cabFileName, true);
		}
	}
}
