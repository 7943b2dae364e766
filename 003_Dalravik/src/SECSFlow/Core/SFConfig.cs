using System;

using Dalravik.LINQ;
using Dalravik.Utils;
using System.Runtime.InteropServices;

namespace Dalravik.SECSFlow.Core
{
	/// <summary>
	/// Configuration Object
	/// </summary>
	[Serializable]
	[Guid("51392628-9893-4C93-9522-B2DBF0E9ACCF")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ProgId("Dalravik.SECSFlow.Core.SFConfig")]
	public class SFConfig : IXmlModel
	{
		/// <summary>
		/// Fixed at 30; the Timeout6 setter ignores assignments.
		/// </summary>
		readonly int timeout6 = 30;
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Dalravik.SECSFlow.Core.SFConfig"/> class.
		/// </summary>
		public SFConfig()
		{
			// DeviceId defaults to 0 and IsActive to false. Timeout3 is in seconds, since
			// SFManager multiplies it by 1000.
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
		/// <summary>
		///     Client HeartBeat Message is HideLog
		/// </summary>
		public bool IsHideLogLink { get; set; }
		/// <summary>
		/// S9FX send
		/// </summary>
		[Obsolete("IsAutoS9FX deplicated, Use SFManager OnErrorMessage")]
		public bool IsAutoS9FX { get; set; }
		/// <summary>
		/// Gets or sets the ip address.
		/// </summary>
		public string IpAddress { get; set; }
		/// <summary>
		/// Gets or sets the port.
		/// </summary>
		public int Port { get; set; }
		/// <summary>
		/// Gets or sets the device identifier.
		/// </summary>
		public int DeviceId { get; set; }
		/// <summary>
		/// Gets or sets the baud rate.
		/// </summary>
		public int BaudRate { get; set; }
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		public string Id { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether is HSMS.
		/// </summary>
		public bool IsHsms { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether is secs host.
		/// </summary>
		[Obsolete("Use IsMaster")]
		public bool IsSecsHost
		{
			// Always the inverse of IsMaster, so setting either one changes the other.
			get => !IsMaster;
			set { IsMaster = !value; }
		}
		/// <summary>
		/// Gets or sets a value indicating whether is secs host.
		/// </summary>
		public bool IsMaster { get; set; }
		/// <summary>
		/// Gets or sets the connect retries count.
		/// </summary>
		/// <value>The connect retries count.</value>
		public int RetryCount { get; set; }
		/// <summary>
		/// Gets or sets the port.
		/// </summary>
		public string CommPort { get; set; }
		/// <summary>
		/// Gets or sets the mode.
		/// </summary>
		public bool IsActive { get; set; }
		/// <summary>
		/// Gets or sets the timeout1.
		/// </summary>
		public int Timeout1 { get; set; }
		/// <summary>
		/// Gets or sets the timeout2.
		/// </summary>
		public int Timeout2 { get; set; }
		/// <summary>
		/// Gets or sets the timeout3.
		/// </summary>
		public int Timeout3 { get; set; }
		/// <summary>
		/// Gets or sets the timeout4.
		/// </summary>
		public int Timeout4 { get; set; }
		/// <summary>
		/// Gets or sets the timeout5.
		/// </summary>
		public int Timeout5 { get; set; }
		/// <summary>
		/// Gets or sets the timeout6.
		/// </summary>
		public int Timeout6 { get => timeout6; set { } }
		/// <summary>
		/// Gets or sets the timeout7.
		/// </summary>
		public int Timeout7 { get; set; }
		/// <summary>
		/// Gets or sets the timeout8.
		/// </summary>
		public int Timeout8 { get; set; }
		/// <summary>
		/// Gets or sets the link timeout.
		/// </summary>
		public int TimeoutLink { get; set; }
		/// <summary>
		/// Depends on TimeoutLink being at least 1, but the value comes from Timeout6: 30 gives
		/// 30000 ms, otherwise -1.
		/// </summary>
		internal int MaxTimeOutMillis => (TimeoutLink >= 1) ? Timeout6 * 1000 : -1;
		/// <summary>
		/// To the string.
		/// </summary>
		/// <returns>The string.</returns>
		public override string ToString()
		{
			// When not active, the address prints as "*". The defaults give "SECS *:5000 D0 T3:45
			// LINK:60".
			return IsHsms ?
				StringExt.format("{0} {1}:{2} D{3} T3:{4} LINK:{5}", Id, IsActive ? IpAddress : "*", Port, DeviceId, Timeout3, TimeoutLink) :
				StringExt.format("{0} {1}:{2} T2:{3} T3:{4}", Id, CommPort, BaudRate, Timeout2, Timeout3);
		}
	}
}
