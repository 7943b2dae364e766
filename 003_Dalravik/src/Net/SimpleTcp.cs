/*
 * Holds one TCP link, opened either by Connect (outbound, with a timeout) or by Listen (accepts a
 * single inbound client, then stops listening). Both hand the TcpClient to AssignSocket, which
 * builds a BinaryReader and BinaryWriter over its NetworkStream. Read and Send move raw bytes
 * through those streams, report socket and I/O failures as text through StateChanged, then
 * rethrow. Connect and Listen report their outcome only through StateChanged and do not throw for
 * connection failures. Close shuts the socket down and disposes the streams; Disconnect,
 * CleanupIOEx and CleanupCore all end there.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using Dalravik.Common;
using Dalravik.Logging;
using Dalravik.LINQ;
using Dalravik.Utils; 

namespace Dalravik.Net
{
    /// <summary>
    /// overly simple TCP/IP connection wrapper
    /// </summary>
    public class SimpleTcp
    {
        static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Default connect timeout, used when Connect is given less than one second.
        /// </summary>
        static readonly TimeSpan _5second = TimeSpan.FromSeconds(5);
        #region NET STREAM

        BinaryReader _reader;
        BinaryWriter _writer;
        TcpListener _listener;
        /// <summary>
        /// The local endpoint for an outbound link and the remote endpoint for an accepted one.
        /// Error and state messages include it.
        /// </summary>
        EndPoint _epContd;
        private Socket _socket { get; set; }

        /// <summary>
        /// False when no socket has been assigned yet.
        /// </summary>
        public bool Connected { get => _socket?.Connected ?? false; }

        public int ReadBeInt()
        {
            // Reads the same 4 bytes as ReadLeInt and passes the value through NetworkToHostOrder,
            // which reverses its byte order on a little-endian host.
            return IPAddress.NetworkToHostOrder(ReadLeInt());
        }
        public int ReadLeInt()
        {
            return Read(4).intOf();
        }
        public event Action<string> StateChanged;
        public virtual byte[] Read(int size)
        {
            // Zero or negative sizes return an empty array without touching the stream, so this
            // works even with no link.
            if (size < 1) return new byte[0];

            try
            {
                byte[] bs = _reader.ReadBytes(size);
                int read = bs.Length;
                // ReadBytes returns fewer bytes only when the stream ends. A peer closing mid-read
                // gives, for example, "exp[4] read[0]". EndOfStreamException is an IOException, so
                // the catch below reports it before it propagates.
                if (!read.Equals(size))
                {
                    throw new EndOfStreamException(string.Format("EndOfStreamException exp[{0}] read[{1}]", size, bs.Length));
                }

                return bs;
            }
            catch (SocketException ex)
            {
                // ExDetail for a SocketException also stores its code in LastSocketError.
                StateChanged.call(ExDetail(ex));
                throw;
            }
            catch (IOException ex) when (ex.InnerException as SocketException is SocketException se)
            {
                // The socket error code is reported and kept in LastSocketError; the IOException
                // goes on, so callers take a reset or a read timeout as a lost link.
                StateChanged.call(ExDetail(se));
                throw;
            }
            catch (IOException ex)
            {
                StateChanged.call(ExDetail(ex));
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                // Seen when Close has already disposed the reader.
                StateChanged.call(ExDetail(ex));
                throw;
            }
        }

        public virtual void Send(byte[] bs)
        {
            QuickWatch w = QuickWatch.StartNew();
            try
            {
                // The writer is flushed after each message so the bytes reach the socket before
                // Send returns.
                _writer.Write(bs);
                _writer.Flush();
            }
            catch (SocketException ex)
            {
                StateChanged.call(ExDetail(ex));
                throw;
            }
            catch (IOException ex) when (ex.InnerException as SocketException is SocketException se)
            {
                StateChanged.call(ExDetail(se));
                throw;
            }
            catch (IOException ex)
            {
                StateChanged.call(ExDetail(ex));
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                StateChanged.call(ExDetail(ex));
                throw;
            }
            // A write that blocks for more than a second is logged as a warning, with the size
            // sent.
            if (w.Seconds > 1)
                logger.W($"TCP send delay {w} {bs.Length}byte");
        }
        private string EmptyOrEndPoint { get => _epContd == null ? string.Empty : $"({_epContd}) "; }
        #region socket error exception
        private string ExDetail(ObjectDisposedException e)
        {
            return "SOCKET ERROR " + EmptyOrEndPoint + nameof(ObjectDisposedException) + "/" + e.Message;
        }

        /// <summary>
        /// OS Last error
        /// </summary>
        public SocketError LastSocketError { get; private set; }
        private string ExDetail(SocketException e)
        {
            LastSocketError = e.SocketErrorCode;
            // Yields, for example, "SOCKET ERROR (ep) (10054) WSAE_ConnectionReset/..." with the
            // numeric code first and the enum name after.
            return $"SOCKET ERROR {EmptyOrEndPoint}({e.ErrorCode}) WSAE_{e.SocketErrorCode}/{e.Message}";
        }

        private string ExDetail(IOException e)
        {
            return "SOCKET ERROR " + EmptyOrEndPoint + nameof(IOException) + "/" + e.Message;
        }
        #endregion
        #endregion

        #region connection
        public TimeSpan ReadTimeout
        {
            // Reports -1 ms when there is no socket.
            get => TimeSpan.FromMilliseconds(_socket?.ReceiveTimeout ?? -1);
            set
            {
                // TimeSpan.Zero and MaxValue both become -1, meaning no timeout; 2.5 s becomes
                // 2500. The value is applied only while connected, so setting it before Connect
                // has no effect.
                int millis = (value == TimeSpan.Zero) || (value == TimeSpan.MaxValue) ? -1 : (int)value.TotalMilliseconds;
                if (Connected && (_socket.ReceiveTimeout != millis))
                    _socket.ReceiveTimeout = millis;
            }
        }
        readonly Lockable _connectCancelLock = new Lockable();

        public void Connect(string ipOrHost, int port, TimeSpan connTimeout = default(TimeSpan))
        {
            string remote = $"{ipOrHost}:{port}";
            if (connTimeout.TotalSeconds < 1) connTimeout = _5second;
            StateChanged.call("TCP " + remote + " CONNECTING");
            QuickWatch cw = QuickWatch.StartNew();
            TcpClient client = new TcpClient();
            try
            {
                var ctask = client.ConnectAsync(ipOrHost, port);
                // WaitAny returns 0 when ConnectAsync finished first. Otherwise the timeout wait
                // won, or it was ended by the notify call in Close.
                int first = Task.WaitAny(ctask, Task.Run(() => _connectCancelLock.wait(connTimeout)));
                if (first == 0)
                {
                    // A finished connect that is not connected failed. Wait rethrows its error as
                    // an AggregateException, handled below.
                    if (client.Connected)
                    {
                        AssignSocket(client, true);
                        StateChanged.call($"TCP {_epContd}>{remote} CONNECTED {cw}");
                    }
                    else ctask.Wait();
                }
                else
                {
                    // On timeout or cancel the new client is closed. _socket and the streams keep
                    // whatever they held before.
                    StateChanged.call($"TCP {remote} CONNECT TIMEOUT or CANCEL {cw}");
                    client.Close();
                }
            }
            catch (AggregateException ex)
            {
                // The base exception picks which detail text is reported. Only SocketException
                // updates LastSocketError.
                var be = ex.GetBaseException();
                if (be is SocketException se) StateChanged.call($"TCP {remote} CONNECT {cw} {ExDetail(se)}");
                else if (be is IOException ioe) StateChanged.call($"TCP {remote} CONNECT {cw} {ExDetail(ioe)}");
                else if (be != null) StateChanged.call($"TCP {remote} CONNECT ERROR {cw} {be.Message}");
                else StateChanged.call($"TCP {remote} CONNECT ERROR {cw}");
                client.Close();
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
            finally
            {
                // Runs on every outcome, so the wait started for WaitAny is released even when the
                // connect won the race.
                _connectCancelLock.notify();
            }
        }

        /// <summary>
        /// Blocks until one client is accepted, then stops the listener, so each call yields at
        /// most one link. Errors are reported, not thrown.
        /// </summary>
        public void Listen(int port)
        {
            try
            {
                IPEndPoint me = new IPEndPoint(IPAddress.Any, port);
                _listener = new TcpListener(me);
                _listener.Start();
                StateChanged.call($"TCP LISTENING {me}");
                var client = _listener.AcceptTcpClient();
                AssignSocket(client, false);
                StateChanged.call($"TCP CONNECTED {port}<{_epContd}");
                StopListener();
            }
            catch (SocketException ex)
            {
                StateChanged.call($"TCP LISTEN port={port} {ExDetail(ex)}");
            }
            catch (Exception ex) { logger.E(ex); }
        }
        /// <summary>
        /// active is true for outbound links and picks which endpoint is stored in _epContd.
        /// </summary>
        public void AssignSocket(TcpClient client, bool active)
        {
            _socket = client.Client;

            // If the socket is not connected, the reader, writer and endpoint keep their previous
            // values even though _socket has been replaced.
            if (Connected)
            { 
                _epContd = active ? _socket.LocalEndPoint : _socket.RemoteEndPoint;
                // NoDelay sends small writes at once instead of batching them. Linger of 1 second
                // lets unsent data drain briefly on close.
                client.NoDelay = true;
                client.LingerState = new LingerOption(true, 1);
                NetworkStream strm = client.GetStream();
                _writer = new BinaryWriter(strm);
                _reader = new BinaryReader(strm);
            }
        }
        void StopListener()
        {
            try
            {
                _listener?.Stop();
                _listener = null;
            }
            catch { }
        }

        /// <summary>
        /// Reports CLOSED only while connected, then releases any pending Connect wait, stops a
        /// listener, and shuts down and closes the socket before disposing the streams. Each step
        /// swallows its own errors, so repeated calls do no harm. The fields are not cleared.
        /// </summary>
        public void Close()
        {
            if (Connected)
                StateChanged.call($"TCP {_epContd} CLOSED");
            _connectCancelLock.notify();
            StopListener();
            try { _socket?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { _socket?.Close(); } catch (Exception) {}
            try { _reader?.Dispose(); } catch (Exception) { }
            try { _writer?.Dispose(); } catch (Exception) { }
        }


        /// <summary>
        /// The link is given up on purpose.
        /// </summary>
        public void Disconnect() => Close();

        /// <summary>
        /// The link broke with ex: reported, then closed, so the next Connect makes a new one.
        /// </summary>
        public void CleanupIOEx(IOException ex)
        {
            // Reports the error first, while the endpoint is still known, then closes.
            StateChanged.call(ExDetail(ex));
            Close();
        }

        /// <summary>
        /// The worker stops: the link is closed.
        /// </summary>
        public void CleanupCore() => Close();

        #endregion
    }
}
