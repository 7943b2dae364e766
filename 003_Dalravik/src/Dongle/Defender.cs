/*
 * When the license check fails, starts a separate thread that waits three days (259,200,000 ms)
 * and logs a license-needed message. It then invokes the caller's callback once and goes on
 * logging that message every ten seconds for as long as the process runs.
 */
using System;

using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.Utils;

namespace Dalravik.Dongle
{
	public static class Defender
	{
		private static Logger logger = Logger.GetLogger();

		private const string LICENSE_NEED_PERMIT = "Licence Expired. ZALDALOR";

		public static bool IsLicensed(Action method)
		{
			// A licensed machine returns true at once; false means the trial timer has just been
			// started.
			if (License.Permit()) return true;

			logger.F("CONNECT LOCK:3 Days Trial");
			ThreadUtils.Invoke<Action>(CheckTrial, method);
			return false;
		}

		private static void CheckTrial(Action method)
		{
			LockUtils.Wait(259200000); //3일
			logger.F(LICENSE_NEED_PERMIT);
			DlgUtils.Invoke(method);

			while (true)
			{
				LockUtils.Wait(10000);
				logger.F(LICENSE_NEED_PERMIT);
			}
		}
	}
}
