/*
 * Connection settings for one SECS link, covering both HSMS over TCP and serial ports, with
 * defaults set in the constructor.
 */
using System;
using System.Runtime.InteropServices;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core
{
	[Serializable]
	[Guid("51392628-9893-4C93-9522-B2DBF0E9ACCF")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ProgId("Dalravik.SECSFlow.Core.SFConfig")]
	public class SFConfig : IXmlModel
	{
		private readonly int timeout6 = 30;

		public SFConfig() {
			Id = "SECS";
			IpAddress = "127.0.0.1";
			Port = 5000;
			RetryCount = 3;
			IsHsms = true;
			CommPort = "COM1";
			BaudRate = 9600;
			Timeout1 = 1;
			Timeout2 = 1;
			Timeout3 = 45;
			Timeout4 = 10;
			Timeout5 = 10;
			Timeout7 = 10;
			Timeout8 = 10;
			TimeoutLink = 60;
		}

		public bool IsHideLogLink { get; set; }

		[Obsolete("IsAutoS9FX deplicated, Use SFManager OnErrorMessage")]
		public bool IsAutoS9FX { get; set; }

		public string IpAddress { get; set; }
		public int Port { get; set; }
		public int DeviceId { get; set; }
		public int BaudRate { get; set; }
		public string Id { get; set; }
		public bool IsHsms { get; set; }

		/// <summary>
		/// Inverse view of IsMaster: setting it true makes IsMaster false.
		/// </summary>
		[Obsolete("Use IsMaster")]
		public bool IsSecsHost {
			get { return !IsMaster; }
			set { IsMaster = !value; }
		}

		public bool IsMaster { get; set; }
		public int RetryCount { get; set; }
		public string CommPort { get; set; }
		public bool IsActive { get; set; }
		public int Timeout1 { get; set; }
		public int Timeout2 { get; set; }
		public int Timeout3 { get; set; }
		public int Timeout4 { get; set; }
		public int Timeout5 { get; set; }
		/// <summary>
		/// Reads always return 30, and assignments have no effect.
		/// </summary>
		public int Timeout6 {
			get { return timeout6; }
			set { }
		}
		public int Timeout7 { get; set; }
		public int Timeout8 { get; set; }
		public int TimeoutLink { get; set; }

		internal int MaxTimeOutMillis {
			// Gives -1 when TimeoutLink is below 1, otherwise Timeout6 in milliseconds, which is
			// 30000 with the fixed value.
			get { return TimeoutLink < 1 ? -1 : Timeout6 * 1000; }
		}

		public override string ToString() {
			// HSMS shows the IP address only for active connections and "*" otherwise; serial
			// shows the port, baud rate, T2 and T3.
			return IsHsms
				? "{0} {1}:{2} D{3} T3:{4} LINK:{5}".format(Id, IsActive ? IpAddress : "*", Port, DeviceId, Timeout3, TimeoutLink)
				: "{0} {1}:{2} T2:{3} T3:{4}".format(Id, CommPort, BaudRate, Timeout2, Timeout3);
		}
	}
}
