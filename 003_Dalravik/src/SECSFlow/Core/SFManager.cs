using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Dalravik.SECSFlow.Core;
using Dalravik.SECSFlow.Core.Object;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.HSMS;
using Dalravik.Utils;
using Dalravik.LINQ;
using Dalravik.Quartz;
using Dalravik.Callback;
using Dalravik.Logging;
namespace Dalravik.SECSFlow.Core
{
	/// <summary>
	/// SECS manager library
	/// </summary>
	public class SFManager
	{
		static readonly Logger logger = Logger.GetLogger();
		public delegate void DelegateOnLog(string log);
		public delegate void DelegateOnTimeout(SFTimeout timeout, SFMessage msg);
		public delegate void DelegateOnConnect(string id);
		public delegate void DelegateOnDisconnect(string id, Exception e);
		public delegate void DelegateOnMessage(SFMessage msg);

		public event DelegateOnConnect OnConnect;
		public event DelegateOnDisconnect OnDisconnect;
		public event DelegateOnLog OnLog;
		public event DelegateOnTimeout OnTimeout;
		public event DelegateOnMessage OnSendComplete;
		public event DelegateOnMessage OnReceive;
		public event DelegateOnMessage OnErrorMessage;


		/// <summary>
		/// Gets or sets a value indicating whether invoke org thread.
		/// </summary>
		public bool InvokeOrgThread { get; set; }
		#region members
		/// <summary>
		/// Gets or sets the h m l.
		/// </summary>
		private HsmsMsgLib HML { get; set; }
		/// <summary>
		/// Incremented only through Interlocked, so the first generated system byte is 1.
		/// _OnDiscontd resets it to 0, so numbering starts again at 1 on each new connection.
		/// </summary>
		private long sysbyte = 0;
		/// <summary>
		/// T3 reply timers, keyed by system byte. Stop returns the attached request, which is how a
		/// reply picks up its Correlation.
		/// </summary>
		internal TimerTemplate<long, SFMessage> quzT3 = new TimerTemplate<long, SFMessage>();
		/// <summary>
		/// Single event queue drained by _ThPullQueue, so events reach handlers in the order they
		/// were queued. A null entry is the stop marker.
		/// </summary>
		private readonly TsQueue<QueueObject> _qEvent = new TsQueue<QueueObject>(Int32.MaxValue);
		private readonly SECS s1 = new _Secs1();
		private readonly SECS h1 = new _Hsms();
		private CommState commState = CommState.DISABLE;
		private readonly AtomicBool _commFlag = AtomicBool.Create();
		/// <summary>
		/// Callers blocked in ReqReply, keyed by the system byte of their request. _OnReadComplete
		/// hands a matching secondary straight to them.
		/// </summary>
		private readonly TsMap<long, Latch<SFMessage>> _mapReq = new TsMap<long, Latch<SFMessage>>();
		#endregion
		#region constructor
		public SFManager()
		{
			HML = new HsmsMsgLib();
			Config = new SFConfig();
			// Both transports get a back-reference, so either one can be chosen later through
			// HsmsOrSECS1.
			quzT3.OnTimeout += _OnTimeout;
			s1.mgr = this;
			h1.mgr = this;
			ReadMessages = new Dictionary<string, SFMessage>(512);
			ComparedMessages = new List<SFMessage>();
		}
		#endregion
		#region property

		/// <summary>
		/// defined stream numbers
		/// </summary>
		public ICollection<int> GetReadStreamNumbers => HML.streams.ToList();

		/// <summary>
		/// The setter is empty, so assignments are ignored. The getter returns HML's own
		/// dictionary, not a copy.
		/// </summary>
		public IDictionary<string, SFMessage> AutoReplies { get => HML.kvAutoRep; private set { } }

		/// <summary>
		/// last X All Compared List Count = 0 = NG
		/// </summary>
		public IList<SFMessage> ComparedMessages { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this instance is connected.
		/// </summary>
		public bool IsConnected => commState.IsCommunicating;

		/// <summary>
		/// Gets a value indicating whether is spool active state.
		/// </summary>
		public bool IsSpoolActiveState => commState.IsSpoolActiveState;

		/// <summary>
		/// deprecated
		/// </summary>
		[Obsolete("LastCompare deplicated, Use ComparedMessages")]
		public SFMessage LastCompare => new SFMessage();
		#endregion
		#region DelegateImpl
		/// <summary>
		/// Every T3 expiry queues an S9F9 error before the timeout event. Both branches report T3;
		/// only the attached message differs.
		/// </summary>
		void _OnTimeout(long id, SFMessage attachment)
		{
			var timeout3 = SFTimeout.T3;
			//T-Over no Reporter, TIMEOUT S9F9 Auto Reply
			S9F9(attachment);
			if(id > 0)
			{
				if(attachment == null)
					attachment = new SFMessage();
				_qEvent.Enqueue(new QoTimeout() { Arg0 = SFTimeout.T3, Arg1 = attachment });
			}
			else
				_qEvent.Enqueue(new QoTimeout() { Arg0 = timeout3, Arg1 = new SFMessage() });
		}
		#endregion
		#region InitMessages
		public IDictionary<string, SFMessage> ReadMessages { get => HML.kvMsgName; private set { } }

		public SFMessage this[string msgName] => GetDefinedMessage(msgName);
		/// <summary>
		/// Gets the defined message.
		/// </summary>
		/// <returns>The defined message.</returns>
		/// <param name="msgName">Message name.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public SFMessage GetDefinedMessage(string msgName)
		{
			Assert.IsTrue(ReadMessages.Count > 0, "SFM not loaded");
			Assert.IsTrue(ReadMessages.ContainsKey(msgName), "{0} not exist in loaded messages", msgName);
			var msg = ReadMessages[msgName];
			Assert.NotNull(msg, "{0} value is null", msg.Name);
			return (SFMessage)msg.Clone();
		}

		/// <summary>
		/// Reloads the messages.
		/// </summary>
		/// <param name="path">Path.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ReloadMessages(string path)
		{
			// Checked before clearing, so a missing file leaves the current definitions in place.
			Assert.IsTrue(System.IO.File.Exists(path), "{0} not exist", path);
			ClearReadMessages();
			ReadDefinedMessages(path);
		}
		/// <summary>
		/// Clears the read messages.
		/// </summary>
		public void ClearReadMessages()
		{
			HML.Clear();
		}
		/// <summary>
		/// Reads the defined messages.
		/// </summary>
		/// <param name="path">Path.</param>
		public void ReadDefinedMessages(string path)
		{
			Assert.IsTrue(System.IO.File.Exists(path), "{0} not exist", path);
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			XmlElement root = doc.DocumentElement;
			// Cleared only after the XML has loaded. A ReadNode failure partway through leaves
			// only the definitions read so far.
			ClearReadMessages();
			// Each child of the root element is one message definition.
			foreach(XmlNode node in root.ChildNodes)
			{
				SFMessage msg = new SFMessage();
				msg.ReadNode(node);
				AddDefinedMessage(msg);
			}
		}
		/// <summary>
		/// Adds the defined message.
		/// </summary>
		/// <param name="msg">Message.</param>
		public void AddDefinedMessage(SFMessage msg)
		{
			HML.AddNew(msg);
		}
		/// <summary>
		/// Removes the defined message.
		/// </summary>
		/// <param name="name">Name.</param>
		public void RemoveDefinedMessage(string name)
		{
			// Only the by-name map is touched; stream and auto-reply lookups in HML stay as they
			// are.
			HML.kvMsgName.Remove(name);
		}
		/// <summary>
		/// Finds the well known message.
		/// </summary>
		/// <returns><c>true</c>, if well known message was found, <c>false</c> otherwise.</returns>
		/// <param name="msg">Message.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool FindWellKnownMessage(SFMessage msg)
		{
			if(msg == null)
				return false;
			S9F135OrAbortMsg(msg);
			if(msg.UnkCode != 0)
				return false;
			ComparedMessages = HML.FindMatch(msg, Config.DeviceId);
			if(msg.UnkCode == 0)
				return true;
			_OnLogEnqueue(StringExt.format("Unknown Message, Compared Messages Count [{0}]", ComparedMessages.Count));
			_OnLogEnqueue(ComparedMessagesLogFormat(msg));
			_OnErrorMessage(MessageSupport.MakeS9FX(msg.UnkCode, msg));
			return false;
		}
		/// <param name="recd"></param>
		public string ComparedMessagesLogFormat(SFMessage recd)
		{
			// The received message is written first, then each compared candidate.
			const int DEFAULT_CAPACITY = 8192;
			Ztring sb = (Ztring)DEFAULT_CAPACITY;
			sb.Add(recd);
			foreach(SFMessage msg in ComparedMessages)
				sb.Add(msg);
			return (string)sb;
		}
		#endregion

		/// <summary>
		/// Chosen on every access from Config.IsHsms. Changing IsHsms after connecting sends
		/// through the other transport.
		/// </summary>
		private SECS HsmsOrSECS1 => Config.IsHsms ? h1 : (SECS)s1;

		public SFConfig Config { get; set; }

		/// <summary>
		/// 1. `SFManager.Request(SFMessage?)`
		/// 1. Save the information in the SFMessage argument to message database.
		/// Set wbit = true and call the send function of message database.
		/// </summary>
		/// <param name="msg"></param>
		public void Request(SFMessage msg, int afterMillis)
		{
			// Returns at once; the send happens on a pool thread after afterMillis.
			Task.Run(() =>
			{
				MonitorExt.wait(afterMillis);
				Request(msg);
			});
		}
		/// <summary>
		/// 1. `SFManager.Request(SFMessage?)`
		/// 1. Save the information in the SFMessage argument to message database.
		/// Set wbit = true and call the send function of message database.
		/// </summary>
		/// <param name="msg"></param>
		public void Request(SFMessage msg)
		{
			// Only primaries without a preset system byte get a new one. Secondaries keep the
			// primary's value so the peer can pair them.
			if(msg.IsPrimary && msg.NeedSetSysbyte)
				msg.Systembyte = Interlocked.Increment(ref sysbyte);
			Reply(msg);
		}

		/// <summary>
		///  `SFManager.ReqReply()` function performs a service equivalent to blocking REQ-RSP
		/// scheme but doesn't have a native function in the message database. This function
		/// always waits for the response message until T3 timeout and returns null if the
		/// response message doesn't arrive within the time range. Note: since the
		/// implementation is fully dependent on asynchronous event handling, the use of
		/// this function in the main thread may invoke the deadlock.Note that the REQ-RSP
		/// scheme has many constraints defined in SEMI-E4.
		/// ReqReply( SFMessage  ret, int millisecond ) )
		/// </summary>
		/// <param name="req"></param>
		/// <returns></returns>
		public SFMessage ReqReply(SFMessage req)
		{
			// Timeout3 is in seconds, so the default of 45 waits 45000 ms.
			return ReqReply(req, Config.Timeout3 * 1000);
		}
		/// <summary>
		/// `SFManager.ReqReply()` function performs a service equivalent to blocking REQ-RSP
		/// scheme but doesn't have a native function in the message database. This function
		/// always waits for the response message until T3 timeout and returns null if the
		/// response message doesn't arrive within the time range. Note: since the
		/// implementation is fully dependent on asynchronous event handling, the use of
		/// this function in the main thread may invoke the deadlock.Note that the REQ-RSP
		/// scheme has many constraints defined in SEMI-E4.
		/// </summary>
		/// <returns>received Reply(ret)</returns>
		/// <param name="req">Req.</param>
		/// <param name="ms">Ms.</param>
		public SFMessage ReqReply(SFMessage req, int ms)
		{
			Assert.IsTrue(req.IsPrimary, "ReqReply Support Primary");
			Assert.IsTrue(req.IsWbit, "ReqReply Have To Wbit");
			if(IsConnected == false)
				return null;
			// The system byte is fixed before the latch is registered, so a reply arriving at once
			// finds its entry.
			long key = req.Systembyte = req.NeedSetSysbyte ? Interlocked.Increment(ref sysbyte) : req.Systembyte;
			var t = _mapReq.GetOrAdd(key, _ => new Latch<SFMessage>());
			try
			{
				// The latch is entered before sending, so a reply that arrives before wait is
				// called can still be handed over.
				t.enter();
				Request(req);
				t.wait(ms);
				return t.Payload;
			}
			finally
			{
				// Removed before exit, so a late secondary goes through the normal OnReceive path
				// instead.
				_mapReq.Remove(key);
				t.exit();
			}
		}

		/// <summary>
		///   Reply primary with secondary
		/// </summary>
		/// <param name="msg"></param>
		public void Reply(SFMessage msg)
		{
			if(msg.HasCorrelation)
			{
				Assert.IsTrue(msg.IsPrimary, "Correlation valid on primary message");
				Assert.IsTrue(msg.IsWbit, "Correlation valid on wbit true");
			}
			// Device id precedence: SendDeviceId if set, otherwise the id a received message
			// carries, otherwise Config.DeviceId.
			msg.DeviceId = msg.SendDeviceId ?? (msg.IsRecd ? msg.DeviceId : Config.DeviceId);
			// When the transport is down, the message is logged and dropped. No exception is
			// thrown and OnSendComplete is not raised.
			if(HsmsOrSECS1.Connected == false) {
				logger.W("{0} NOT CONNECTED {1}", Config.Id, msg.LogHeader);
				return;
			}
			HsmsOrSECS1.Send(msg);
		}
		public void Connect()
		{
			Assert.NotNull(Config, "SFConfig is null");
			// Repeated Connect calls while open do nothing. The consumer thread starts before the
			// transport, so connect events get dispatched.
			if(_commFlag.TrySetTrue)
			{
				ThreadContext.Default.start(_ThPullQueue);
				_OnLogEnqueue("CONNECT REQUEST " + Config?.ToString());
				HsmsOrSECS1.Connect();
			}
		}
		public void Disconnect()
		{
			if(_commFlag.TrySetFalse)
			{
				// trace log
				_OnLogEnqueue(Config.Id + " DISCONNECT REQUEST");
				// Timers stop before the link closes, so no T3 timeout follows a disconnect
				// request.
				quzT3.StopAll();
				HsmsOrSECS1.Disconnect();
				// Queued last, so the consumer thread exits only after handling the earlier
				// events.
				_qEvent.Enqueue(null);
			}
		}
		public bool IsOpened => _commFlag.IsTrue;

		#region On DelegateHandle
		internal void _OnContd()
		{
			commState = CommState.COMMUNICATING;
			_qEvent.Enqueue(new QoComm());
		}
		internal void _OnDiscontd(Exception e)
		{
			commState = CommState.NOT_COMMUNICATING;
			_qEvent.Enqueue(new QoNotComm() { Arg0 = e });
			quzT3.StopAll();
			sysbyte = 0;
			// Wakes every caller blocked in ReqReply so it does not wait out its full timeout.
			_mapReq.Values.each(x => x.notifyFalse());
		}
		#endregion
		#region Handled Recd Message send S9Fy
		/// <summary>
		/// Checks run in this order: device id (S9F1), stream (S9F3), function (S9F5). The first
		/// failure sets UnkCode, queues the error and stops. An abort message whose SxFy is not
		/// defined skips the stream and function checks.
		/// </summary>
		void S9F135OrAbortMsg(SFMessage recd)
		{
			if(recd.DeviceId != Config.DeviceId)
			{
				recd.UnkCode = 1;
				string ret1 = StringExt.format("DeviceID Mismatch Config:{0} {1}", Config.DeviceId, recd.LogHeader);
				logger.W(ret1);
				_OnLogEnqueue(ret1);
				_OnErrorMessage(MessageSupport.MakeS9FX(1, recd));
				return;
			}
			if(recd.IsAbortMessage && HML.HasSxFy(recd.SxFy) == false)
				return;
			if(HML.HasStream(recd.Stream) == false)
			{
				recd.UnkCode = 3;
				string log = StringExt.format("Unknown Stream {0}", recd.LogHeader);
				logger.W(log);
				_OnLogEnqueue(log);
				//unk stream
				_OnErrorMessage(MessageSupport.MakeS9FX(3, recd));
				return;
			}
			if(HML.HasSxFy(recd.SxFy) == false)
			{
				recd.UnkCode = 5;
				string log = StringExt.format("Unknown Function {0}", recd.LogHeader);
				logger.W(log);
				_OnLogEnqueue(log);
				_OnErrorMessage(MessageSupport.MakeS9FX(5, recd));
				return;
			}
		}
		void S9F9(SFMessage msg)
		{
			_OnErrorMessage(MessageSupport.MakeS9FX(9, msg));
		}
		void _OnErrorMessage(SFMessage msg)
		{
			// Only stream 9 messages may be reported through OnErrorMessage.
			Assert.IsTrue(msg.Stream.Equals(9), "Error message only S9Fy, but {0}", msg.LogHeader);
			msg.Id = Config.Id;
			_qEvent.Enqueue(new QoError() { Arg0 = msg });
		}
		/// <summary>
		/// Auto replies go only to primaries with the W-bit set that have an auto-reply definition.
		/// The reply copies the system byte and device id so the peer can pair it.
		/// </summary>
		void AutoRepMsg(SFMessage recd)
		{
			if(recd.IsSecondary) return;
			if(recd.IsWbit == false) return;
			if(HML.HasAutoRep(recd.SxFyAutoReply) == false) return;
			SFMessage msg = HML.GetAutoRep(recd.SxFyAutoReply);
			msg.Systembyte = recd.Systembyte;
			msg.DeviceId = recd.DeviceId;
			Reply(msg);
		}
		#endregion
		#region Helper
		internal void _OnLogEnqueue(string log)
		{
			_qEvent.Enqueue(new QoLog() { Arg0 = log });
		}
		internal void _OnSentEnqueue(SFMessage msg)
		{
			msg.Id = Config.Id;
			_qEvent.Enqueue(new QoSent() { Arg0 = msg });
		}
		void _ThPullQueue()
		{
			logger.Dctx($"[{Thread.CurrentThread.ManagedThreadId}] Start");
			foreach(var obj in _qEvent.Consume())
			{
				try
				{
					// Null ends the thread. A handler exception is logged and the loop goes on
					// with the next event.
					if(obj == null)
						return;
					else if(obj is QoError)
						OnErrorMessage.InvokeT(InvokeOrgThread, obj.Arg0);
					else if(obj is QoComm)
						OnConnect.InvokeT(InvokeOrgThread, Config.Id);
					else if(obj is QoNotComm)
						OnDisconnect.InvokeT(InvokeOrgThread, Config.Id, obj.Arg0);
					else if(obj is QoLog)
						OnLog.InvokeT(InvokeOrgThread, obj.Arg0);
					else if(obj is QoRecd)
						OnReceive.InvokeT(InvokeOrgThread, obj.Arg0);
					else if(obj is QoTimeout)
						OnTimeout.InvokeT(InvokeOrgThread, obj.Arg0, obj.Arg1);
					else if(obj is QoSent)
						OnSendComplete.InvokeT(InvokeOrgThread, obj.Arg0);
					else
						Assert.Fail("Unk Object {0}", obj);
				}
				catch(Exception e)
				{
					logger.E($"{Config} {e}");
				}
			}
		}
		#endregion
		#region private

		public string AssemblyVersion() => AssemblyUtils.GetVersion(this);
		#endregion
		#region recd

		/// <summary>
		/// readFinished
		/// </summary>
		/// <param name="recd"></param>
		internal void _OnReadComplete(SFMessage recd)
		{
			recd.IsRecd = true;
			// On SECS-I only, header bytes 4 and 5 are cleared before the T3 lookup and decoding.
			// HSMS headers stay as received.
			if(Config.IsHsms == false)
			{
				recd.Header[4] = 0;
				recd.Header[5] = 0;
			}
			T3OffAndCorrelationMapping(recd);
			recd.Decoding();
			recd.IsHsms = Config.IsHsms;
			recd.Id = Config.Id;
			// A reply awaited by ReqReply goes only to that caller. It raises no OnReceive and
			// gets no auto reply.
			if(recd.IsSecondary && _mapReq.ContainsKey(recd.Systembyte))
			{
				_mapReq[recd.Systembyte].NotifyWith(recd);
				return;
			}
			// OnReceive is queued before any auto reply is sent.
			_qEvent.Enqueue(new QoRecd() { Arg0 = recd });
			AutoRepMsg(recd);
		}
		private void T3OffAndCorrelationMapping(SFMessage recd)
		{
			// T3 runs only for data transactions, so control messages and primaries leave timers
			// untouched.
			if(recd.IsCtrlMessage) return;
			if(recd.IsPrimary) return;
			// When no timer exists for the system byte, Correlation becomes null.
			recd.Correlation = quzT3.Stop(recd.Systembyte)?.Correlation; // T3 off
		}
		#endregion
	}
}
