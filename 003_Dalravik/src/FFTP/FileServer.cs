/*
 * Server side of the same protocol. Open starts a thread that listens on the inherited Port,
 * accepts connections forever and hands each one to a pool thread running PoolWhatAction. That
 * loop reads four-byte action codes until the link fails, sending code 1 to ClientDwReq, which
 * sends a file, and code 2 to ClientUpReq, which receives one, so a single connection can carry
 * many requests in turn. Each client path passes through InFolder before any file is touched.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Dalravik.Concurrent;
using Dalravik.FileSystem;
using Dalravik.LINQ;
using Dalravik.TCP;
using Dalravik.Utils;

using static Dalravik.FileSystem.FileUtils;

namespace Dalravik.FFTP
{
	/// <summary>
	/// FFTP Dedicated server
	/// </summary>
	public class FileServer : FF
	{
		private static readonly Logging.Logger logger = Logging.Logger.GetLogger();

		/// <summary>
		/// The folder whose files the server writes and reads: a client's path is taken within it,
		/// and one that leads out of it is refused.
		/// </summary>
		public string Folder { get; set; } = Environment.CurrentDirectory;

		/// <summary>
		/// The full path of a client's path within Folder; one out of it throws, and the link closes.
		/// </summary>
		private string InFolder(string path)
		{
			// The added separator stops a sibling such as "C:\data2" from passing a prefix test
			// against "C:\data". Example: with Folder "C:\data", the path "..\x" resolves to
			// "C:\x", which lacks the prefix "C:\data\" and is refused; the comparison ignores
			// case.
			string root = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(Path.Combine(root, path.Replace('\\', Path.DirectorySeparatorChar)));
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new IOException("FileServer refuses a path out of its folder [" + path + "]");
			return full;
		}

		public void Open()
		{
			ThreadExt.thread(false, () =>
			{
				try
				{
					TcpListener serv = new TcpListener(IPAddress.Any, Port);
					serv.Start();
					logger.I("TCP LISTENING {0}", Port);

					while (true)
					{
						try {
							TcpClient client = serv.AcceptTcpClient();
							logger.I("TCP ACCEPTED {0} < {1}", Port, client.Client.RemoteEndPoint);
							Tcp4 tcp = new Tcp4
							{
								MaxBufSize = ByteUnit.Mega.intOf(100)
							};
							tcp.Comm.T6 = Timeout;
							tcp.DefSckOpt(client);
							ThreadUtils.InvokePool<Tcp4>(PoolWhatAction, tcp);
						}
						catch (SocketException e)
						{
							logger.E(e.Message);
							// A socket error on accept pauses one second before the next try, so a
							// lasting failure does not spin the thread.
							MonitorExt.wait(1000);
						}
						catch (Exception e)
						{
							logger.E(e);
						}
					} // while
				}
				catch (Exception e)
				{
					logger.E(e);
				}
			});
		}

		private void PoolWhatAction(Tcp4 tcp)
		{
			try
			{
				while (true)
				{
					int actionCode = tcp.Read(4).ReadBeInt();
					switch (actionCode)
					{
						case 1: ClientDwReq(tcp); break;
						case 2: ClientUpReq(tcp); break;
						default:
							// An unknown code is logged but the connection is kept, and the next
							// four bytes are read as a new code.
							logger.W("FileServer unk action code [{0}]", actionCode);
							break;
					}
				} // while
			}
			catch (SocketException)
			{
				// Socket and IO errors, including InFolder's refusal, close the link. Any other
				// exception is only logged, and the pool thread then ends.
				tcp.Close();
			}
			catch (IOException)
			{
				tcp.Close();
			}
			catch (Exception e)
			{
				logger.E(e);
			}
			finally { }
		}

		/// <summary>
		/// client XXXXYZZZZ...
		/// X - command code
		/// Y - path length
		/// Z - path ascii
		/// </summary>
		private void ClientUpReq(Tcp4 tcp)
		{
			long t1 = SwUtils.T;

			int pathlen = tcp.Read(4).ReadBeInt();
			string path = InFolder(tcp.Read(pathlen).ReadAscii(pathlen, PathEncoding));

			// When an existing file cannot be deleted, the upload goes to a new name made of a
			// suffix and a unique id, instead of failing.
			if (File.Exists(path) &&
				!File.GetAttributes(path).HasFlag(FileAttributes.Directory))
				if (!DeleteFileIfExist(path))
					path += "_FFS_DelFail" + DalravikExt.make(UUID.Hyphenless);
			FileUtils.CreateFolder(path, true);

			// Deleting or renaming above guarantees OpenWrite starts on an empty file, so
			// fsw.Length counts only received bytes.
			int filesize = tcp.ReadInt(4);

			using (var fsw = File.OpenWrite(path))
			{
				while (fsw.Length < filesize)
				{
					// Mirrors the client's upload loop: a four-byte chunk length, then that many
					// bytes.
					int r = tcp.Read(4).ReadBeInt();
					byte[] bs = tcp.Read(r).ToBytes;
					fsw.Write(bs, 0, r);
					fsw.Flush();
				}
				logger.I("{0} ({1}kb) FileServer receive from client complete [{2}]",
					SwUtils.F(t1), filesize / ByteUnit.Kilo.intOf(), path);
			}
			// The end packet goes once the file is closed, so the client can open it at once.
			tcp.Send(0); //종료패킷
		}

		/// <summary>
		/// client XXXXYZZZZ...
		/// X - command code
		/// Y - path length
		/// Z - path ascii
		/// </summary>
		private void ClientDwReq(Tcp4 tcp)
		{
			long t1 = SwUtils.T;

			int pathlen = tcp.ReadInt(4);
			string path = InFolder(tcp.Read(pathlen).ReadAscii(pathlen, PathEncoding));

			using (var fsr = FileUtils.OpenRead(path, BufferSize))
			{
				int filesize = (int)fsr.Length;
				tcp.Send(filesize);

				int read_accum = 0;
				while (read_accum < filesize)
				{
					byte[] buf = new byte[BufferSize];
					if (!fsr.CanRead)
					{
						MonitorExt.wait(100);
						continue;
					}

					int r = fsr.Read(buf, 0, buf.Length);
					tcp.Send(r);
					tcp.send(buf, 0, r);
					read_accum += r;
				}
				logger.I("{0} ({1}kb) FileServer push to client completely [{2}]",
					SwUtils.F(t1), filesize / ByteUnit.Kilo.intOf(), path);
			}
			// Skips the client's zero end packet, which the client sends after closing its file,
			// so the next action code is read in step.
			tcp.Ignore(4);
		}
	}
}
