/*
 * Client side of a small file-transfer protocol over one kept-open Tcp4 connection to IpAddress
 * and the inherited Port. Download and Upload connect on first use, then run the transfer on
 * another thread and report through OnProgressChanged and OnCompleted, while the Sync variants run
 * on the caller's thread and rethrow failures. Each request sends a header holding an action code
 * (1 download, 2 upload) and the path. The file then travels as its size followed by
 * length-prefixed chunks, and the receiver replies with a closing four-byte value.
 */
using System;
using System.IO;

using Dalravik.Concurrent;
using Dalravik.FFTP;
using Dalravik.FileSystem;
using Dalravik.LINQ;
using Dalravik.TCP;
using Dalravik.Utils;

using static Dalravik.FileSystem.FileUtils;

namespace Dalravik.FFTP
{
	public class FileClient : FF
	{
		private static readonly Logging.Logger logger = Logging.Logger.GetLogger();

		public event Action<ProgressInfo> OnProgressChanged;

		public event Action<string, string> OnCompleted;

		public string IpAddress { get; set; }

		/// <summary>
		/// Every transfer from this client shares this one connection, which stays open across
		/// calls until Close.
		/// </summary>
		private readonly Tcp4 _tcp = new Tcp4
		{
			MaxBufSize = ByteUnit.Mega.intOf(100)
		};

		public FileClient()
		{
			IpAddress = "127.0.0.1";
		}

		public void Download(string remotepath, string localpath)
		{
			Dalravik.Utils.Assert.IsFalse(remotepath.emptyNull(), "remotepath must not be null");
			Dalravik.Utils.Assert.IsFalse(localpath.emptyNull(), "localpath must not be null");

			// File.OpenWrite does not truncate, and _download loops until the file's length
			// reaches the size. Deleting first makes that length count only the bytes received.
			DeleteFileIfExist(localpath);
			TryTcp1();
			ThreadUtils.Invoke<string, string>((remote, local) => _download(remote, local, false),
				remotepath, localpath);
		}

		public void DownloadSync(string remotepath, string localpath)
		{
			Dalravik.Utils.Assert.IsFalse(remotepath.emptyNull(), "remotepath must not be null");
			Dalravik.Utils.Assert.IsFalse(localpath.emptyNull(), "localpath must not be null");
			// The Sync variants refuse attached handlers, so a caller cannot expect events from
			// them.
			Dalravik.Utils.Assert.IsNull(OnCompleted,
				"DownloadSync not support OnCompleted");
			Dalravik.Utils.Assert.IsNull(OnProgressChanged,
				"DownloadSync not support OnProgressChanged");

			DeleteFileIfExist(localpath);
			TryTcp1();
			_download(remotepath, localpath, true);
		}

		public void Upload(string remotepath, string localpath)
		{
			Dalravik.Utils.Assert.IsFalse(remotepath.emptyNull(), "remotepath must not be null");
			Dalravik.Utils.Assert.IsFalse(localpath.emptyNull(), "localpath must not be null");
			Dalravik.Utils.Assert.IsTrue(File.Exists(localpath),
				"Not exist localpath file [{0}]", localpath);

			TryTcp1();
			ThreadUtils.Invoke<string, string>((remote, local) => _upload(remote, local, false),
				remotepath, localpath);
		}

		public void UploadSync(string remotepath, string localpath)
		{
			Dalravik.Utils.Assert.IsFalse(remotepath.emptyNull(), "remotepath must not be null");
			Dalravik.Utils.Assert.IsFalse(localpath.emptyNull(), "localpath must not be null");
			Dalravik.Utils.Assert.IsTrue(File.Exists(localpath),
				"Not exist localpath file [{0}]", localpath);
			Dalravik.Utils.Assert.IsNull(OnCompleted,
				"UploadSync not support OnCompleted");
			Dalravik.Utils.Assert.IsNull(OnProgressChanged,
				"UploadSync not support OnProgressChanged");

			TryTcp1();
			_upload(remotepath, localpath, true);
		}

		private void TryTcp1()
		{
			// The connection is made only once. Changing IpAddress while connected has no effect
			// on later calls.
			if (_tcp.Connected) return;

			_tcp.Comm.Ip = IpAddress;
			_tcp.Comm.PortNo = Port;
			_tcp.Comm.T6 = Timeout;
			_tcp.Init();

			Dalravik.Utils.Assert.IsTrue(_tcp.Connected,
				"FileClient [{0}/{1}] connect fail", IpAddress, Port);
		}

		private void _upload(string remote, string local, bool rethrow)
		{
			try
			{
				long t1 = SwUtils.T;

				var fphead = new MemoryBuffer(64);
				// Header layout: a big-endian action code, four zero bytes reserved for the path
				// length, then the path bytes. The position moves back to 4 and Length - 8 is
				// written there. For example, a 10-byte path makes Length 18, so 10 is stored.
				fphead.AppendBeInt(2);
				fphead.Fill(4, 0);
				fphead.AppendAscii(remote, PathEncoding);
				fphead.PosChange(4);
				fphead.AppendBeInt(fphead.Length - 8);
				_tcp.Send(fphead);

				using (var fsr = FileUtils.OpenRead(local, BufferSize))
				{
					// The size is sent as an int, so files must be smaller than int.MaxValue
					// bytes.
					int filesize = (int)fsr.Length;
					_tcp.Send(filesize);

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
						// Each chunk goes as its byte count and then exactly that many bytes, the
						// pair the server's receive loop reads.
						_tcp.Send(r);
						_tcp.send(buf, 0, r);
						read_accum += r;

						InvokeState(filesize, read_accum);
					}
					logger.I("{0} ({1}kb) FileClient upload complete [{2}]",
						SwUtils.F(t1), filesize / ByteUnit.Kilo.intOf(), local);
				} //using

				// Discards the server's four-byte end packet, which the server sends only after
				// closing the file. This keeps the next request aligned and delays OnCompleted
				// until the server holds the whole file.
				_tcp.Ignore(4);
				DlgUtils.Invoke(OnCompleted, remote, local);
			}
			catch (TimeoutException e)
			{
				logger.W("FileClient upload timeout {0}", e.Message);
				// Without rethrow, an asynchronous failure is only logged and OnCompleted is not
				// raised.
				if (rethrow) throw;
			}
			catch (IOException e)
			{
				logger.W("FileClient upload IOException {0}", e.Message);
				if (rethrow) throw;
			}
			catch (Exception e)
			{
				logger.E(e);
				if (rethrow) throw;
			}
			finally
			{
			}
		}

		private void _download(string remote, string local, bool rethrow)
		{
			try
			{
				long t1 = SwUtils.T;

				var fphead = new MemoryBuffer(64);
				fphead.AppendBeInt(1);
				fphead.Fill(4, 0);
				fphead.AppendAscii(remote, PathEncoding);
				fphead.PosChange(4);
				fphead.AppendBeInt(fphead.Length - 8);
				_tcp.Send(fphead);

				FileUtils.CreateFolder(local, true);

				// The loop runs on the written file's own length. Each chunk is written and
				// flushed before progress is reported.
				int filesize = _tcp.Read(4).ReadBeInt();
				using (var fsw = File.OpenWrite(local))
				{
					while (fsw.Length < filesize)
					{
						int r = _tcp.Read(4).ReadBeInt();
						byte[] bs = _tcp.Read(r).ToBytes;
						fsw.Write(bs, 0, r);
						fsw.Flush();

						InvokeState(filesize, (int)fsw.Length);
					}
					logger.I("{0} ({1}kb) download comp. [{2}]",
					SwUtils.F(t1), filesize / ByteUnit.Kilo.intOf(), local);
					// This zero answers the server's ClientDwReq, which skips these four bytes
					// before reading the next action code.
					_tcp.Send(0); //종료패킷
					MonitorExt.wait(100);
				} //using

				DlgUtils.Invoke(OnCompleted, remote, local);
			}
			catch (IOException e)
			{
				logger.W("FileClient download IOException {0}", e.Message);
				if (rethrow) throw;
			}
			catch (Exception e)
			{
				logger.E(e);
				if (rethrow) throw;
			}
			finally
			{
			}
		}

		/// <summary>
		/// Reports the total and the bytes moved so far after every chunk, on whichever thread runs
		/// the transfer.
		/// </summary>
		private void InvokeState(int all, int accm)
		{
			ProgressInfo pi = new ProgressInfo()
			{
				TotalSize = all,
				AccumSize = accm
			};
			DlgUtils.Invoke(OnProgressChanged, pi);
		}

		public void Close()
		{
			_tcp.Close();
		}
	}
}
