using Dalravik.LINQ;

namespace Dalravik.RFID {
	/// <summary>I통신모듈</summary>
	public abstract class IffComm {
		#region ASCII CUAA // Control Character at bytes
		/// <summary>조회</summary>
		protected const byte ENQ = 5;
		/// <summary>정보 개시</summary>
		protected const byte STX = 2;
		/// <summary>정보 종료</summary>
		protected const byte ETX = 3;
		/// <summary>수신 양호</summary>
		protected const byte ACK = 6;
		/// <summary>수신 불량</summary>
		protected const byte NAK = 21;
		#endregion

		/// <summary>읽기</summary>
		/// <param name="iff">I인터페이스 객체</param>
		public abstract void Read(IffObject iff);

		/// <summary>
		/// 문자열 송-수신 감시 시간 <para />
		/// 통신 대상 장치와 충분한 타협이 필요
		/// </summary>
		public int T5 { get; set; }
		/// <summary>
		/// 송-수신 사이 대기 첫자 감시 시간 <para />
		/// 기본값: 2초 <para />
		/// 통신 대상 장치와 충분한 타협이 필요
		/// </summary>
		public int T6 { get; set; }
		/// <summary>
		/// 자동 문자열 송-수신 감시 시간 <para />
		/// 통신 대상 장치와 충분한 타협이 필요
		/// <para />
		/// TELLEDEX: 2000부터 시작하기 <br />
		/// Zebra: 1000부터 시작하기
		/// </summary>
		public int T8 { get; set; }
		/// <summary>
		/// 자동 문자열 수신 시 감시 포트 번호 <para />
		/// [주의] 자동 문자열 수신 중, 아래와 같은 예외가 발생하면 Open() 시도 <para />
		/// InvalidOperationException
		/// </summary>
		public int PortNo { get; set; }

		/// <summary>Constructs an instance</summary>
		public IffComm() {
			// T6 is stored in seconds: AdjTimeout turns this 2 into 2000 ms. Values from 1 to 10
			// are taken as seconds and multiplied by 1000, values above 10 are taken as
			// milliseconds (2000 stays 2000), and values below 1 become -1, which SerialPort
			// treats as no timeout.
			T6 = 2;
		}

		/// <summary>쓰기</summary>
		/// <param name="iff">I인터페이스 객체</param>
		public virtual void Write(IffObject iff) { }

		/// <summary>1 미만이면 -1, 1-10초 사이면 1000배 한 밀리초 값, 그렇지 않으면 그대로</summary>
		protected int AdjTimeout(int i) { return i < 1 ? -1 : i.btw(1, 10) ? i * 1000 : i; }

		/// <summary>Logger</summary>
		protected static Logging.Logger logger = Logging.Logger.GetLogger();
	}
}
