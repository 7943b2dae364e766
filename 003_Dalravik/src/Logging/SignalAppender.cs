/*
 * A log4net appender that forwards each event, by default at Info level or above, to a Signal4
 * sender as KEY, the level name, the timestamp and the bare "%m" message.
 */
using System.Net.Sockets;
using log4net.Appender;
using log4net.Core;
using Dalravik.UDP;
using System.Security.Cryptography;

namespace Dalravik.Logging
{
	/// <summary>
	/// Signal Appender 클래스
	/// </summary>
	public class SignalAppender : AppenderSkeleton
	{
		private readonly Signal4 sign = new Signal4();
		public int PortNo
		{
			get { return sign.PortNo; }
			set { sign.PortNo = value; }
		}

		public SignalAppender()
		{
			Threshold = Level.Info;
			Layout = LogUtils.CreateLayout("%m");
		}

		public override void ActivateOptions()
		{
			base.ActivateOptions();
			// log4net calls this after setting configured properties such as PortNo, so Init sees
			// the configured port.
			sign.Init();
		}
		public const string KEY = "YOUR-SIGNAL-KEY";
		protected override void Append(LoggingEvent le)
		{
			var msg = RenderLoggingEvent(le);

			sign.Send(KEY, le.Level.ToString(), le.TimeStamp, msg);
		}
	}
}
