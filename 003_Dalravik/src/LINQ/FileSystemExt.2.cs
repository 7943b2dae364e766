using System;
using System.IO;

using Dalravik.Logging;

namespace Dalravik.LINQ
{
	public static class FileSystemExt
	{
		private static readonly Logger logger = Logger.GetLogger();

		/// <summary>
		/// 기준 디렉터리를 포함하는 상대 경로를 반환합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="baseDir"></param>
		/// <see cref="https://stackoverflow.com/a/4533138/7702329"/>
		/// <returns></returns>
		public static string getRelativePath(
		  this FileInfo source,
		  DirectoryInfo baseDir)
		{
			// Trailing separators are removed so that "C:\a\" and "C:\a" compare the same.
			var basePath =
				$"{baseDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}";
			var filePath = source.FullName;

			// A prefix match alone is not enough. The character after the base must be a
			// separator, so "C:\ab\f.txt" is rejected for the base "C:\a".
			if ( !filePath.startic(basePath)
				|| ( filePath.Length > basePath.Length
					&& filePath[basePath.Length] != Path.DirectorySeparatorChar
					&& filePath[basePath.Length] != Path.AltDirectorySeparatorChar ) )
			{
				throw new ArgumentException(
					$"File {source.FullName} is not inside base directory {baseDir.FullName}");
			}

			// If the file path equals the base, the result is an empty string.
			var relative = filePath.Substring(basePath.Length);
			return relative.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		/// <summary>
		/// 이 디렉터리에서 대상 이름으로 디렉터리와 모든 하위 디렉터리 및 파일을 재귀적으로 복사합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destinationDir"></param>
		public static void copyTree(
		  this DirectoryInfo source
		, string destinationDir)
		{
			CopyDir(source.FullName, destinationDir);
		}

		private static void CopyDir(string sourceDir, string destinationDir)
		{
			// Existing destination files are overwritten, and files already in the destination but
			// not in the source are left in place.
			var srcInfo = new DirectoryInfo(sourceDir);

			/// Create Dest Dir tree if it doesn't exist
			Directory.CreateDirectory(destinationDir);

			/// Copy Files
			foreach ( var fileInfo in srcInfo.GetFiles() )
			{
				var strDest = Path.Combine(destinationDir, fileInfo.Name);
				fileInfo.CopyTo(strDest, true);
			}

			/// Recursively copy dirs
			foreach ( var subDirInfo in srcInfo.GetDirectories() )
			{
				// The recursion has no depth limit and does not skip anything. If the destination
				// lies inside the source, newly created folders can be copied again.
				var strDest = Path.Combine(destinationDir, subDirInfo.Name);

				CopyDir(subDirInfo.FullName, strDest);
			}
		}

		/// <summary>
		/// 현재 디렉터리의 하위 디렉터리를 반환합니다. 하위 디렉터리도 반환합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="includeSubDirs"></param>
		/// <returns></returns>
		internal static DirectoryInfo[] getSubDirsEx(
		  this DirectoryInfo source,
		  bool includeSubDirs)
		{
			/// Exist check
			if ( !source.Exists ) return Array.Empty<DirectoryInfo>();
			/// Set search option
			var searchOp = includeSubDirs ?
				 SearchOption.AllDirectories
				: SearchOption.TopDirectoryOnly;
			/// Method return 하위 디렉터리를 포함합니다. 하위 디렉터리와 일치하는 파일 시스템 항목을 찾는 데 사용되는 검색 패턴을 지정합니다.
			return source.GetDirectories("*", searchOp);
		}

		/// <summary>
		/// 특정 검색 기준과 일치하는 현재 디렉터리의 파일을 반환합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="pattern"></param>
		/// <param name="includeSubDirs"></param>
		/// <returns></returns>
		internal static FileInfo[] getFilesEx(
		  this DirectoryInfo source,
		  string pattern,
		  bool includeSubDirs)
		{
			/// Exist check
			if ( !source.Exists ) return Array.Empty<FileInfo>();
			/// Set search option
			var searchOp = includeSubDirs ?
				  SearchOption.AllDirectories
				: SearchOption.TopDirectoryOnly;
			/// Method return 하위 디렉터리를 포함합니다. FileSystemInfo에 일치하는 파일 시스템 항목을 찾는 데 사용되는 검색 패턴을 지정합니다.
			return source.GetFiles(pattern, searchOp);
		}

		/// <summary>
		/// 파일의 액세스에 관하여 모든 권한을 갖고 있는지 확인합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		internal static bool isFullyAccessible(this FileInfo source)
		{
			// Any failure, including IO, permission or sharing errors, is reported as false, not
			// thrown.
			try
			{
				/// 파일 존재여부 확인
				if ( !source.Exists ) return false;
				/// 읽기 전용일 때 False
				if ( source.IsReadOnly ) return false;
				/// https://docs.microsoft.com/ko-kr/dotnet/api/system.io.file.open?view=netframework-4.8
				/// Open 작업이 성공했다면 using using되는 Stream은 바로 닫히게 됩니다.
				using ( source.Open(System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None) )
				{
				}
				/// can access this
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// 파일 또는 디렉터리를 삭제합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		internal static bool deleteEx(this FileSystemInfo source)
		{
			// Every failure, including a missing item, is logged and returned as false.
			try
			{
				logger.Ictx($"{source.FullName} delete");
				AssertExt.assertTrue(source.Exists, "File not exist");
				if ( source is FileInfo file ) File.Delete(file.FullName);
				else if ( source is DirectoryInfo directory ) Directory.Delete(directory.FullName);
				return true;
			}
			catch ( Exception e ) { logger.E($"{source.FullName}{Environment.NewLine}{e}"); return false; }
		}
	}
}
