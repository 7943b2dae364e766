/*
 * An empty FpcConfig subtype, returned as a new instance by FakeManager.ChildConfig.
 */
using Dalravik.PLC.Model;
namespace Dalravik.PLC.FAKE {
	public class FakeConfig : FpcConfig {
	}
}
