/*
 * Holds one TCP connection, made either by connecting out to IpAddress:Port or by accepting a
 * single client on a listener, and offers blocking binary reads and flushed writes over its
 * network stream. Connect runs either path from the TcpComm settings, with retries and pauses;
 * outgoing attempts also shift the port. The connect methods hand the new client to SetTcpClient,
 * which sets Socket, Reader and Writer, so the read and write methods need a successful connect
 * first. Writes are serialized on lockW and reads take no lock. State messages go to
 * OnTcpStateChanged when it has subscribers, otherwise to the log.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;

namespace Dalravik.TCP
{
	/// <summary>
	/// TCP통신 연결 지원.
	/// </summary>
	public class TcpConnector
	{
		private static readonly Logger logger = Logger.GetLogger();
		
		/// <summary>
		/// Defaults to loopback until IpAddress is set; IPClient parses this string, so it must
		/// stay an address literal.
		/// </summary>
		private string ipAddress = "127.0.0.1";

		public event Action<string> OnTcpStateChanged;

		public int Port { get; set; }

		public string IpAddress
		{
			get => ipAddress;
			set
			{
				AssertExt.assertFalse(value.empty(), "IpAddress must not be null");
				ipAddress = value.Trim();
				// "localhost" is swapped for the loopback literal because IPAddress.Parse in
				// IPClient takes no host names.
				if (ipAddress.eqic("localhost")) ipAddress = "127.0.0.1";
			}
		}

		TcpListener listener;
		internal BinaryReader Reader { get; set; }
		internal BinaryWriter Writer { get; set; }

		private readonly object lockW = new object();

		public void Connect(TcpComm comm)
		{
			if (comm.Active)
			{	// connect
				IpAddress = comm.Ip;
				// The base port is kept so the finally block can restore it after the rolling
				// attempts below have changed Port.
				int savePortNo = Port = comm.PortNo;
				try
				{
					for (int retryCount = 0; retryCount < comm.RetryCnt; retryCount++)
					{
						// Each attempt offsets the base port by retryCount.modulo(RollCnt), so the
						// attempts can move across RollCnt neighbouring ports.
						Port = savePortNo + retryCount.modulo(comm.RollCnt);
						QuickWatch watch = QuickWatch.StartNew();
						lock (this)
						{
							// T5 is in seconds; TryOnceConnectUntilTimeout raises any wait shorter
							// than 1500 ms to 1500 ms.
							TryOnceConnectUntilTimeout(comm.T5 * 1000);
						}
						if (Connected)
						{
							// On success the receive timeout becomes T6 seconds, so later blocking
							// reads fail instead of hanging.
							ChangeRecvTimeout(comm.T6 * 1000);
							return;
						}
						// Sleeps only for what is left of T5, so each attempt plus its pause takes
						// about T5 seconds. Nothing is left once T5 has passed: a remainder of -1 ms
						// would read as an endless wait.
						var rest = comm.T5 - watch.Seconds;
						if (rest > 0) MonitorExt.wait(TimeSpan.FromSeconds(rest));
					}
				}
				finally
				{
					Port = savePortNo;
				}
			}
			else
			{
				//accept
				Port = comm.PortNo;
				// Each attempt blocks in AcceptTcpClient until a client arrives; only failed
				// listens (for example a busy port) reach the T5 pause and another try on the same
				// port.
				for (int retryCount = 0; retryCount < comm.RetryCnt; retryCount++)
				{
					TryToListen();
					if (Connected)
					{
						ChangeRecvTimeout(comm.T6 * 1000);
						return;
					}
					MonitorExt.wait(TimeSpan.FromSeconds(comm.T5));
				}
			}
		}
		
		public void WriteBeInt(int i)
		{
			WriteFlush(DalravikExt.bsOf(i).swap());
		}

		public void WriteAscii(string s)
		{
			WriteAscii(s, System.Text.Encoding.ASCII);
		}
		
		/// <summary>
		/// The encoding is passed on by its code page to bytesOf.
		/// </summary>
		public void WriteAscii(string s, System.Text.Encoding encode)
		{
			WriteFlush(s.bytesOf(encode.CodePage));
		}
		
		public virtual void WriteFlush(byte[] bs)
		{
			WriteFlush(bs, 0, bs.Length);
		}
		
		/// <summary>
		/// MemoryStream.WriteTo copies the stream's whole contents whatever its position, so the
		/// entire buffer is sent.
		/// </summary>
		internal virtual void WriteFlush(MemoryBuffer mb)
		{
			Assert.IsTrue(Connected, "Not connected");
			QuickWatch watch = QuickWatch.StartNew();
			lock(lockW)
			{
				mb.MemStream.WriteTo(Writer.BaseStream);
				Writer.Flush();
			}
			// Writes lasting over a second are logged as warnings; this does not fail the write.
			if(watch.Seconds>1)
			{
				logger.W("TcpWrite send delay {0} {1}byte", watch, mb.Length);
			}
		}

		public void WriteFlush(byte[] bs, int offset, int size)
		{
			Assert.IsTrue(Connected, "Not connected");
			QuickWatch watch = QuickWatch.StartNew();
			lock (lockW)
			{
				Writer.Write(bs, offset, size);
				Writer.Flush();
			}
			if(watch.Seconds>1)
			{
				logger.W("TcpWrite delay {0} {1}byte offset:{2} total:{3}", watch, size, offset, bs.Length);
			}
		}

		/// <summary>
		/// Fire-and-forget send: the callback only completes it, so any EndSend error is raised on
		/// the callback thread.
		/// </summary>
		private void WriteAsync(byte[] bs)
		{
			Socket.BeginSend(bs, 0, bs.Length, SocketFlags.None, new AsyncCallback(CbWriteAsync), Socket);
		}

		private void CbWriteAsync(IAsyncResult iar)
		{
			((Socket) iar.AsyncState).EndSend(iar);
		}

		/// <summary>
		/// Drops the bytes already received but not yet read, and returns how many there were.
		/// </summary>
		public int CleanIn()
		{
			var available = Socket.Available;
			if(available>0) ReadBytes(available);
			return available;
		}

		public int Read1Byte()
		{
			return ReadByte() & 0xff;
		}

		public byte ReadByte()
		{
			return Reader.ReadByte();
		}

		/// <summary>
		/// BinaryReader.ReadBytes returns fewer bytes when the stream ends, so a short read becomes
		/// an EndOfStreamException; a size under 1 gives an empty array without reading.
		/// </summary>
		public virtual byte[] ReadBytes(int size)
		{
			if (size<1) return new byte[0];
			var bs = Reader.ReadBytes(size);
			if(!bs.Length.Equals(size))
			{
				throw new EndOfStreamException("EndOfStreamException exp["+size+"] read["+bs.Length+"]");	
			}
			return bs;
		}

		public MemoryBuffer ReadBuf(int size)
		{
			var buf = new MemoryBuffer(size);
			buf.Append(ReadBytes(size));
			return buf>>0;
		}

		/// <summary>
		/// Reads one byte at a time; the delimiter is consumed but not returned, and if the stream
		/// ends first ReadByte throws.
		/// </summary>
		public virtual byte[] ReadUntil(byte b)
		{
			var buf = new MemoryBuffer(512);
			while (true)
			{
				byte bvalue = ReadByte();
				if(b.Equals(bvalue)) break;
				buf.Append(new byte[] {bvalue});
			}
			return buf.ToBytes;
		}

		public string ReadUntilAscii(byte b)
		{
			return ReadUntil(b).asciiOf();
		}
		
		public string ReadAscii(int size)
		{
			return ReadAscii(size, System.Text.Encoding.ASCII);
		}
		
		public string ReadAscii(int size, System.Text.Encoding encoding)
		{
			return ReadBuf(size).ReadAscii(size, encoding);
		}

		/// <summary>
		/// BinaryReader always reads little-endian, which is why these Le readers use it directly.
		/// </summary>
		public int ReadLeUshort()
		{
			return Reader.ReadUInt16();
		}

		public int ReadLeShort()
		{
			return Reader.ReadInt16();
		}

		public int ReadLeInt()
		{
			return Reader.ReadInt32();
		}

		public int ReadBeShort()
		{
			return ReadBuf(2).ReadBeShort();
		}

		public int ReadBeUshort()
		{
			return ReadBuf(2).ReadBeUshort();
		}

		public int ReadBeInt()
		{
			// Reads little-endian, then NetworkToHostOrder reverses it on a little-endian host:
			// bytes 00 00 01 02 read as 0x02010000 and become 0x00000102, which is 258.
			return IPAddress.NetworkToHostOrder(ReadLeInt());	
		}

		public IPEndPoint IPClient
		{
			get
			{
				try
				{
					return new IPEndPoint(IPAddress.Parse(IpAddress), Port);
				}
				catch(Exception ex)
				{
					logger.E(ex.Message);
					// A bad address gives Any:0 instead of throwing, so connect attempts fail and
					// are reported rather than crashing.
					return ErrEp;
				}
			}
		}

		IPEndPoint ErrEp => new IPEndPoint(IPAddress.Any, 0);

		public EndPoint EpRemote
		{
			get
			{
				if (Socket == null) return ErrEp;
				try
				{
					return Socket.RemoteEndPoint;
				}
				catch (Exception x)
				{
					logger.E(x.Message);
					return ErrEp;
				}
			}
		}

		/// <summary>
		/// Socket.Connected reflects the socket's last operation, not a live check of the peer.
		/// </summary>
		public virtual bool Connected => Socket == null ? false : Socket.Connected;

		public void StopListen()
		{
			try
			{
				if (listener != null)
				{
					listener.Stop();
				}
			}
			catch (Exception ex)
			{
				logger.E(ex);
			}
		}
		
		/// <summary>
		/// Binds on all interfaces and takes exactly one client, then stops the listener. Errors
		/// are only reported, so callers must check Connected afterwards.
		/// </summary>
		public void TryToListen()
		{
			try
			{
				ChkTcpInfo();
				listener = new TcpListener(IPAddress.Any, Port);
				listener.Start();
				LogOrEvent("TCP LISTENING {0}", Port);
				TcpClient client = listener.AcceptTcpClient();
				LogOrEvent("TCP CONNECTED {0}<{1}", Port, client.Client.RemoteEndPoint);
				SetTcpClient(client);
				StopListen();
			}
			catch (SocketException ex)
			{
				LogOrEvent("TCP LISTEN ERROR PASSIVE({0}) ERRCODE:{1} {2}", Port, ex.ErrorCode, ex.Message);
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.E(ex);
				LogOrEvent("TCP LISTEN ERROR PASSIVE({0}) {1}", Port, ex.Message);
			}
		}
		
		public Socket Socket { get; private set; }

		public int Available
		{
			// -1 means there is no socket or the query failed.
			get { try { return Socket == null ? -1 : Socket.Available; } catch (Exception) { return -1; }}
		}
		
		/// <summary>
		/// TcpClient.Connect()는 너무 오랜시간이 걸린다.
		///  차라리 Non-Blocking Asynchronous Sockets를 지원하는 Socket 클래스 사용을 고려할 것.
		/// </summary>
		public virtual void TryToConnect(int sleep_ms)
		{
			// int.MaxValue attempts, so this keeps trying until it connects or an exception
			// outside SocketException stops it.
			TryToConnect(int.MaxValue, sleep_ms);
		}

		/// <summary>
		/// Each failed attempt closes the socket and waits sleep_ms, including after the last
		/// attempt; other errors, such as the argument assert, are logged and end the loop.
		/// </summary>
		public virtual void TryToConnect(int retryCount, int sleep_ms)
		{
			try
			{
				Assert.IsTrue(retryCount > 0, "RetryCount > 0");
				ChkTcpInfo();
				for (int i = 0; i < retryCount; i++)
				{
					var cl = new TcpClient();
					try
					{
						LogOrEvent("TCP {0} CONNECTING", IPClient);
						cl.Connect(IPClient);
						SetTcpClient(cl);
						LogOrEvent("TCP {0}>{1} CONNECTED", cl.Client.LocalEndPoint, IPClient);
						return;
					}
					catch (SocketException ex)
					{
						LogOrEvent("TCP {0} CONNECT ERROR ERRCODE:{1} {2}", IPClient, ex.ErrorCode, ex.Message);
						CloseSocket();
						if(i <= retryCount - 1) MonitorExt.wait(TimeSpan.FromMilliseconds(sleep_ms));
					}
				}
			}
			catch(ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.E(ex);
			}
		}

		
		private void ChkTcpInfo()
		{
			Assert.IsTrue(Port > 0, "TCP Port Not Set");
		}

		public void SetTcpClient(TcpClient cl)
		{
			// Socket is set even when the client is not connected, so Connected reads false and
			// CloseSocket can still close it.
			Socket = cl.Client;
			if(Connected)
			{
				// NoDelay sends small writes at once; linger of one second lets queued data go out
				// on close. Reader and Writer share one NetworkStream.
				cl.NoDelay = true;
				cl.LingerState = new LingerOption(true, 1);
				NetworkStream ns = cl.GetStream();
				Writer = new BinaryWriter(ns);
				Reader = new BinaryReader(ns);
			}
		}

		/// <summary>
		/// One blocking connect; failures only produce state messages, so check Connected
		/// afterwards.
		/// </summary>
		public void TryOneConnect()	
		{
			try
			{
				ChkTcpInfo();
				var cl = new TcpClient();
				LogOrEvent("TCP CONNECTING {0}", IPClient);
				cl.Connect(IPClient);
				SetTcpClient(cl);
				LogOrEvent("TCP CONNECTED {0}>{1}", cl.Client.LocalEndPoint, IPClient);
			}
			catch (SocketException ex)
			{
				LogOrEvent("TCP CONNECT ERROR {0} ({1}) {2}", IPClient, ex.ErrorCode, ex.Message);
				CloseSocket();
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				LogOrEvent("TCP CONNECT ERROR {0} {1}", IPClient, ex.Message);
			}
		}

		/// <summary>
		/// BeginConnect plus a bounded wait caps each attempt at timeout ms; after the wait the
		/// client is adopted either way, and Connected decides whether to finish the connect or to
		/// close and pause one second. The wait handle is closed in every case.
		/// </summary>
		public virtual void TryOnceConnectUntilTimeout(int timeout)
		{
			if (timeout < 1500) timeout = 1500;
			
			ChkTcpInfo();
			LogOrEvent("TCP {0} CONNECTING", IPClient);
			var cl = new TcpClient();
			QuickWatch watch = QuickWatch.StartNew();
			IAsyncResult arConnection = cl.BeginConnect(IpAddress, Port, null, null);
			WaitHandle whConnect = arConnection.AsyncWaitHandle;
			arConnection.AsyncWaitHandle.WaitOne(timeout, false);
			try
			{
				SetTcpClient(cl);
				if(Connected)
				{
					LogOrEvent("TCP {0}>{1} CONNECTED {2}", cl.Client.LocalEndPoint, IPClient, watch);
					cl.EndConnect(arConnection);
				}
				else
				{
					LogOrEvent("TCP {0} CONNECT ERROR {1}", IPClient, watch);
					CloseSocket();
					cl.Close();
					//blocking 방지를 위해
					MonitorExt.wait(1000);
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch(Exception ex)
			{
				logger.E(ex);
			}
			finally
			{
				whConnect.Close();
			}
		}

		void LogOrEvent(string format, params object[] args)
		{
			// Message text is built with the format extension before it is sent to either target.
			var s = format.format(args);
			if(OnTcpStateChanged == null)
				logger.I(s);
			else
				DlgUtils.Invoke(OnTcpStateChanged, s);
		}
		
		public void ChangeRecvTimeout(int ms)
		{
			QuietChgRecvTimeout(Socket, ms);
		}

		/// <summary>
		/// Unlike ChangeRecvTimeout, this also sets the send timeout.
		/// </summary>
		public void ChangeTimeout(int ms)
		{
			QuietChgRecvTimeout(Socket, ms);
			QuietChgSendTimeout(Socket, ms);
		}

		public virtual void CloseSocket()
		{
			var socket = Socket;
			if (socket == null) return;
			// Read before closing, so that only a socket that was connected logs CLOSED.
			var connected = Connected;
			try
			{
				// Shutdown and Close are each tried separately and their exceptions ignored, so a
				// half-dead socket still gets closed.
				socket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception)
			{
			}

			try
			{
				socket.Close();
			}
			catch (Exception)
			{
			}

			//social messenger 등과 같타구 일시적으로 발생하는 것 재외하고, 이력을 남기자.
			if(connected) logger.I("TCP {0} CLOSED", IPClient);
		}

		/// <summary>
		/// A null socket trips the assert and is logged here; a disposed socket is only a warning,
		/// so changing the timeout never throws to the caller.
		/// </summary>
		private void QuietChgRecvTimeout(Socket socket, int ms)
		{
			try
			{
				socket.assertNotNull("Socket is null, timeout valid after conntected");
				socket.ReceiveTimeout = ms;
			}
			catch (ObjectDisposedException x)
			{
				logger.W("{0}/{1} connect fail, {2}", IpAddress, Port,x.Message);
			}
			catch (Exception x)
			{
				logger.E(x);
			}
		}

		private void QuietChgSendTimeout(Socket socket, int ms)
		{
			try
			{
				socket.assertNotNull("Socket is null, timeout valid after conntected");
				socket.SendTimeout = ms;
			}
			catch (Exception)
			{
			}
		}
	}
}
