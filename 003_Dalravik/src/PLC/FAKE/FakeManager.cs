/*
 * A manager that always reports itself connected. Connect starts the event thread and logs only
 * when _commFlag.TrySetTrue yields true, and does nothing otherwise.
 */
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.FAKE {
	public class FakeManager : FpcManager {
		public override bool IsConnected { get { return true; } }

		internal override FpcConfig ChildConfig { get { return new FakeConfig(); } }

		public override void Connect() {
			if (_commFlag.TrySetTrue) {
				ThreadContext.Default.start(_ThEvent);
				logger.Ictx(ToString());
			}
		}
	}
}
