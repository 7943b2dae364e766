/*
 * Wraps one TCP connection, opened either as a client that dials out or as a server that accepts a
 * single peer, with blocking binary reads and flushed writes on top of it. Connect picks the mode
 * from TcpComm.Active and retries with that object's timeouts. Both paths end in SetTcpClient,
 * which stores the Socket and builds Reader and Writer over one NetworkStream. Every read and
 * write helper needs a connection first, and writes are serialized by a private lock. State
 * messages go to OnTcpStateChanged when it has subscribers and to the logger otherwise.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using Dalravik.Utils;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik;
using Dalravik.Logging;
using System.Threading;
using System.Windows.Forms;

namespace Dalravik.TCP
{
	public class TcpConnector
	{
		static readonly Logger logger = Logger.GetLogger();
		public	event Action<string> OnTcpStateChanged;
		TcpListener listener;

		/// <summary>
		/// Defaults to the IPv4 loopback address; the setter below also maps "localhost" to it.
		/// </summary>
		string ipAddress = "127.0.0.1";
		/// <summary>
		/// Serializes writes so that buffers written from different threads are not interleaved on
		/// the stream.
		/// </summary>
		readonly object lockW = new object();

		internal	BinaryReader	Reader { get; set; }
		internal	BinaryWriter	Writer { get; set; }

		public	int			Port	{ get; set; }
		public	string		IpAddress
		{
			get { return						ipAddress;  }
			set	
			{
				// Rejects empty input; the stored value is trimmed and compared to "localhost"
				// ignoring case.
				AssertExt.assertFalse(	value.empty(), "IpAddress must not be null");       
				ipAddress	=	value.Trim();
				if ( ipAddress.eqic("localhost") ) 
					ipAddress	=	"127.0.0.1";
			}

		}


		/// <summary>
		/// Active mode dials comm.Ip with comm.T5 seconds per attempt and may roll the port.
		/// Passive mode listens on comm.PortNo. In both modes the receive timeout is set to comm.T6
		/// seconds once connected.
		/// </summary>
		public	void	Connect(TcpComm comm)
		{
			if ( comm.Active )
			{
				IpAddress		=	comm.Ip;
				// Keeps the configured port so each attempt can offset from it and the finally
				// block can restore it.
				var	save	=	Port	=	comm.PortNo;
				try
				{
					for ( var n = 0; n < comm.RetryCnt; n++ )
					{
						var	watch	=	QuickWatch.StartNew();
						// The port for attempt n is the base port plus n.modulo(comm.RollCnt).
						Port	=	save	+	n.modulo( comm.RollCnt );
						lock(this)	TryOnceConnectUntilTimeout( comm.T5 * 1000 );

						if ( Connected )
						{
							ChangeRecvTimeout( comm.T6 * 1000 );	//When live for receive
                            break;
						}

						// Pads each attempt out to about T5 seconds: with T5 = 5 and a 2 second
						// attempt, it waits 3 more seconds.
						MonitorExt.wait( TimeSpan.FromSeconds( comm.T5 - watch.Seconds ) );
					}
				}
				finally
				{
					// Restores the configured port even after a successful rolled attempt, so Port
					// need not be the port actually connected.
					Port	=	save;
				}
			}
			else
			{
				Port	=	comm.PortNo;
				for ( var n = 0; n < comm.RetryCnt; n++ )
				{
					TryToListen();
					if ( Connected ) 
					{
						ChangeRecvTimeout( comm.T6 * 1000 );	//When live for receive
						break;
					}

					MonitorExt.wait( TimeSpan.FromSeconds( comm.T5 ) );
				}
			}
		}

		public	void	WriteBeInt( int i )
		{
			// Swaps the int's byte order before sending, matching the big-endian read done by
			// ReadBeInt.
			WriteFlush( 			DalravikExt.bsOf(i).swap() );
		}

		public	void	WriteAscii( string s )
		{
			WriteAscii( s, Encoding.ASCII );
		}
		public	void	WriteAscii( string s, Encoding encode )
		{
			WriteFlush( 			s.bytesOf(	encode.CodePage ) );
		}

        public virtual	void	WriteFlush( byte[] bs )
		{
			WriteFlush( bs, 0, bs.Length );
		}

		/// <summary>
		/// Sends the whole memory stream of the buffer in one flush under the write lock, and warns
		/// when the write took longer than a second.
		/// </summary>
		internal virtual	void	WriteFlush( MemoryBuffer mb )
		{
			Assert.IsTrue( Connected, "Not connected" );
			var watch	=	QuickWatch.StartNew();

			lock ( lockW )
			{
				mb.MemStream.WriteTo( Writer.BaseStream );
				Writer.Flush();
			}

			if ( watch.Seconds > 1 )
				logger.W( "TcpWrite send delay {0} {1}byte", watch, mb.Length );
		}

		/// <summary>
		/// Asserts a connection, writes size bytes from offset under lockW, then flushes so the
		/// data leaves at once.
		/// </summary>
		public	void	WriteFlush( byte[] bs, int offset, int size )
		{
			Assert.IsTrue( Connected, "Not connected" );
			var watch	=	QuickWatch.StartNew();

			lock ( lockW )
			{
				Writer.Write( bs, offset, size );
			    Writer.Flush();
			}

			if ( watch.Seconds > 1 )
				logger.W( "TcpWrite delay {0} {1}byte offset:{2} total:{3}", watch, size, offset, bs.Length );
		}

		void WriteAsync( byte[] bs )
		{
		    Socket.BeginSend(bs, 0, bs.Length, SocketFlags.None, CbWriteAsync, Socket);
        }

		void CbWriteAsync(IAsyncResult iar )
		{
			var	client	=	(Socket)iar.AsyncState;
			var	nWrite	=	client.EndSend(iar);
		}

		/// <summary>
		/// Discards whatever bytes are already waiting on the socket and returns their count. It
		/// needs Socket to be set.
		/// </summary>
		public	int		CleanIn()
		{
			var	n	=	Socket.Available;
			if ( n > 0 ) 	ReadBytes(n);
			return	n;
		}

		public	int		Read1Byte()
		{
			return	ReadByte() & 0xFF;
		}

		public	byte	ReadByte()
		{
			return	Reader.ReadByte();
		}
		
		/// <summary>
		/// A size below 1 gives an empty array without touching the stream. A short read, which
		/// BinaryReader returns at end of stream, is turned into an EndOfStreamException.
		/// </summary>
		public virtual	byte[]	ReadBytes( int size )
		{
			if ( size < 1 ) return new byte[0];
			var	bytes	=	Reader.ReadBytes(size);
			if ( !bytes.Length.Equals(size) )
				throw	new EndOfStreamException( "EndOfStreamException exp[{0}] read[{1}]".format( size, bytes.Length ) );
			return	bytes;
		}

		public	MemoryBuffer	ReadBuf( int size )
		{
			var	buf		=	new MemoryBuffer(size);
			buf.Append(	ReadBytes(size) );
			return	buf >> 0;
		}

		/// <summary>
		/// Reads one byte at a time until the byte b arrives. The delimiter is consumed but left
		/// out of the result. It blocks until b arrives or the read times out or fails.
		/// </summary>
		public virtual	byte[]	ReadUntil( byte b )
		{
			MemoryBuffer	buf		=	new MemoryBuffer(512);

			while(true)
			{
				byte 	c		=	ReadByte();
				if (b.Equals(c)) break;
				buf.Append( new byte[]{ c } );
			}
			return	buf.ToBytes;
		}
		public	string	ReadUntilAscii(byte b)
		{
			var	bytes	=	ReadUntil(b);
			return	bytes.asciiOf();
		}

		public	string	ReadAscii( int size )
		{
			return	ReadAscii( size, Encoding.ASCII );
		}
		public	string	ReadAscii( int size, Encoding encoding )
		{
			return	ReadBuf(size).ReadAscii( size, encoding );
		}

		public int	ReadLeUshort()
		{
			return	Reader.ReadUInt16();
		}

        public int	ReadLeShort()
		{
			return	Reader.ReadInt16();
		}

        public int	ReadLeInt()
		{
			return	Reader.ReadInt32();
		}

        public int	ReadBeShort()
		{
			return	ReadBuf(2).ReadBeShort();
		}

        public int	ReadBeUshort()
		{
			return	ReadBuf(2).ReadBeUshort();
		}

        /// <summary>
        /// BinaryReader reads little-endian, and NetworkToHostOrder reorders that for the host. On
        /// a little-endian host, bytes 00 00 01 00 read as 65536 and come back as 256, their
        /// big-endian value.
        /// </summary>
        public int	ReadBeInt()
		{
			return	IPAddress.NetworkToHostOrder( ReadLeInt() );
		}

        public IPEndPoint		IPClient
        {
            get
            {
                try
			    {
				    return	new IPEndPoint( System.Net.IPAddress.Parse( IpAddress ), Port );
			    }
			    catch ( Exception e )
			    {
				    logger.E( e.Message );
				    return	ErrEp;
			    }
            }
        }

		IPEndPoint	ErrEp
		{
			get { return new IPEndPoint( System.Net.IPAddress.Any, 0 );  }
		}
		
		public	EndPoint	EpRemote
		{
			get
			{
				if ( Socket == null ) return	ErrEp;
				
				try 
				{
					 return	Socket.RemoteEndPoint;
				}
				catch ( Exception e )
				{
					logger.E( e.Message );
					return	ErrEp;
				}
			}
		}

		/// <summary>
		/// False while no socket has been stored; otherwise it reports the stored socket's state.
		/// </summary>
		public virtual	bool	Connected	
		{ 
			get 
			{ 
				return	Socket == null ? false : Socket.Connected; 
			} 
		}
	
		public	void	StopListen()
		{
			try
			{
			if ( listener != null ) 
				listener.Stop();
			}
			catch ( Exception e )
			{
				logger.E(e);
			}
		}
	
		/// <summary>
		/// Listens on all interfaces and blocks until one client connects. The listener is then
		/// stopped, so later clients are refused. Socket errors and other failures are logged
		/// rather than thrown.
		/// </summary>
		public	void	TryToListen()
		{
			try
			{		
			ChkTcpInfo();
			
			// for server = listen, client = connect
			var	ipaddr	=	IPAddress.Any;
			listener		=	new TcpListener( ipaddr, Port );
			listener.Start();

			LogOrEvent( "TCP LISTENING {0}", Port );
			var		client	=	listener.AcceptTcpClient();		// from multi client to a port
			LogOrEvent( "TCP CONNECTED {0}<{1}", Port, client.Client.RemoteEndPoint );

			SetTcpClient(client);
			StopListen();
			}
			catch ( SocketException e )
			{
				LogOrEvent( "TCP LISTEN ERROR PASSIVE({0}) ERRCODE:{1} {2}", Port, e.ErrorCode, e.Message );
			}
			catch ( ThreadAbortException )
			{
				// A thread abort is let through instead of being logged as a listen error.
				throw;
			}
			catch ( Exception e )
			{
				logger.E(e);
				LogOrEvent( "TCP LISTEN ERROR PASSIVE({0}) {1}", Port, e.Message );
			}
		}

		/// <summary>
		/// Set by SetTcpClient, even when the client did not connect.
		/// </summary>
		public Socket	Socket	{ get; private set; }		//null or socket connected

		/// <summary>
		/// Returns -1 when there is no socket or when querying it throws.
		/// </summary>
		public int		Available
		{
			get
			{ 
			try
			{ 
				return	Socket == null ? -1 : Socket.Available;
			}
			catch (Exception) 
			{
				return	-1;
			}
					
			}
		}
		/// <summary>
		/// Passes int.MaxValue as the retry count, so it keeps retrying until a connect succeeds.
		/// </summary>
		public virtual	void	TryToConnect(int sleep_ms)
		{
			TryToConnect( int.MaxValue, sleep_ms );
		}

		public virtual	void	TryToConnect( int retryCount, int sleep_ms )
		{
		try
		{
			Assert.IsTrue( retryCount > 0, "RetryCount > 0" );
			ChkTcpInfo();

			// A fresh TcpClient is made for each attempt, because a failed client is closed
			// through CloseSocket.
			for ( int n = 0; n < retryCount; n++ )
			{
				var		client		=	new TcpClient();
			try
			{
				LogOrEvent( "TCP {0} CONNECTING", IPClient );
				client.Connect( IPClient );
				SetTcpClient(client);
				LogOrEvent( "TCP {0}>{1} CONNECTED", client.Client.LocalEndPoint, IPClient );
				return;
			}
			catch ( SocketException e )
			{
				LogOrEvent( "TCP {0} CONNECT ERROR ERRCODE:{1} {2}", IPClient, e.ErrorCode, e.Message );
				CloseSocket();
				
				if ( n > retryCount - 1 ) continue;
				MonitorExt.wait(	TimeSpan.FromMilliseconds(sleep_ms) );
			}
			}
		}
		catch ( ThreadAbortException )
		{
			throw;
		}
		catch ( Exception e )
		{
			logger.E(e);
		}
		}
	
		void	ChkTcpInfo()
		{
			Assert.IsTrue( Port > 0, "TCP Port Not Set" );
		}

		/// <summary>
		/// Streams are only built for a connected client, and Reader and Writer share the same
		/// NetworkStream. Nagle is disabled so small writes go out immediately, and on close the
		/// socket lingers up to 1 second to send data still queued.
		/// </summary>
		public	void	SetTcpClient( TcpClient cl )
		{
			Socket		= cl.Client;
			if (Connected)
			{
				cl.NoDelay		=	true;  //disable nagle algorithm
				cl.LingerState			=	new LingerOption( true, 1 );
				NetworkStream	ns		=	cl.GetStream();
				Writer			=	new BinaryWriter(	ns );
				Reader			=	new BinaryReader(	ns );
			}
		}

		/// <summary>
		/// Makes a single synchronous connect attempt, which may block for as long as the OS
		/// connect takes; failures are only reported.
		/// </summary>
		public	void	TryOneConnect()
		{
		try
		{
			ChkTcpInfo();

			var		client		=	new TcpClient();

			LogOrEvent("TCP CONNECTING {0}", IPClient );
			client.Connect( IPClient );
			SetTcpClient(client);
			LogOrEvent( "TCP CONNECTED {0}>{1}", client.Client.LocalEndPoint, IPClient );
		}
		catch (SocketException e)
		{
			LogOrEvent( "TCP CONNECT ERROR {0} ({1}) {2}", IPClient, e.ErrorCode, e.Message );
			CloseSocket();
		}
		catch ( ThreadAbortException )
		{
			throw;
		}
		catch ( Exception e )
		{
			LogOrEvent( "TCP CONNECT ERROR {0} {1}", IPClient, e.Message );
		}
		}

		/// <summary>
		/// Bounds the connect wait with BeginConnect and WaitOne. A timeout below 1500 ms is raised
		/// to 1500, so T5 = 1 gives 1.5 seconds.
		/// </summary>
		public virtual	void	TryOnceConnectUntilTimeout( int timeout )
		{
			if ( timeout < 1500 ) 
			{
				timeout =	1500;
			}

			ChkTcpInfo();	

			LogOrEvent( "TCP {0} CONNECTING", IPClient );
			var		client		=	new TcpClient();
			var	qw	=	QuickWatch.StartNew();
			var		iasyncRes	=	client.BeginConnect( IpAddress, Port, null, null );
			var		waiter		=	iasyncRes.AsyncWaitHandle;

			var		connected	=	iasyncRes.AsyncWaitHandle.WaitOne(	timeout, false );

			try
			{	
				// Stores the socket before checking, since Connected reads the stored Socket.
				SetTcpClient( client );
			
				if (Connected)
				{
					LogOrEvent( "TCP {0}>{1} CONNECTED {2}", client.Client.LocalEndPoint, IPClient, qw );
					// Completes the asynchronous connect only after it is known to have succeeded.
					client.EndConnect(iasyncRes);
                }
				else
				{
					LogOrEvent( "TCP {0} CONNECT ERROR {1}", IPClient, qw );
					CloseSocket();
					client.Close();
					// Pauses one second after a failed attempt before returning to the caller's
					// retry loop.
					MonitorExt.wait( 1000 );
				}
			}
			catch ( ThreadAbortException )
			{
				throw;
			}
			catch ( Exception e )
			{
				logger.E( e );
			}
			finally
			{
				// Releases the wait handle of the asynchronous connect whether or not the attempt
				// succeeded.
				waiter.Close();
			}
		}

		/// <summary>
		/// Formats the message first, then either raises OnTcpStateChanged or logs it at info
		/// level.
		/// </summary>
		void	LogOrEvent( string format, params object[] args )
		{
			var	s	= format.format( args );
			if ( OnTcpStateChanged == null ) 
				logger.I( s );
			else
				DlgUtils.Invoke( OnTcpStateChanged, s );
		}

		public void	ChangeRecvTimeout( int ms )
		{
			QuietChgRecvTimeout( Socket, ms );
		}
		/// <summary>
		/// Sets both the receive and the send timeout, where ChangeRecvTimeout sets only the
		/// receive timeout.
		/// </summary>
		public void	ChangeTimeout( int ms )
		{
			QuietChgRecvTimeout( Socket, ms );
			QuietChgSendTimeout( Socket, ms );
		}

		/// <summary>
		/// Shuts down both directions and then closes the socket, ignoring errors from either step.
		/// The Socket property keeps its reference, and a close is logged only if the socket was
		/// connected before.
		/// </summary>
		public virtual	void	CloseSocket()
		{
			if ( Socket == null ) return;

			var connected = Connected;

			try{ Socket.Shutdown(	SocketShutdown.Both );	} catch (Exception) {}
			try{ Socket.Close();							} catch (Exception) {}

			if (connected)
				logger.I("TCP {0} CLOSED", IPClient);
		}

		/// <summary>
		/// Failures are logged instead of thrown; a disposed socket is logged as a failed connect.
		/// </summary>
		void	QuietChgRecvTimeout( Socket socket, int ms )
		{
		try
		{
			socket.assertNotNull( "Socket is null, timeout valid after conntected" );
			socket.ReceiveTimeout	=	ms;
        }
		catch ( ObjectDisposedException e )
		{
			logger.W("{0}/{1} connect fail, {2}",IpAddress, Port, e.Message );
		}
		catch ( Exception e )
		{
			logger.E( e );
		}

		}
		/// <summary>
		/// Same as the receive version, but every failure is ignored silently.
		/// </summary>
		void	QuietChgSendTimeout( Socket socket, int ms )
		{
		try
		{
			socket.assertNotNull( "Socket is null, timeout valid after conntected" );
			socket.SendTimeout	=	ms;
		}
		catch ( Exception ) {}

		}


	}

}
