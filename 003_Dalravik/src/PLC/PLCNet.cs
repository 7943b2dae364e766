/*
 * Base for a connection that reads and writes groups of PLC devices. Subclasses supply PekenRW,
 * and CatchSlowIO times one group's I/O, logging every pass at debug level and warning when it
 * exceeds a limit.
 */
using Dalravik.Logging;
using Dalravik.PLC.Model;
using Dalravik.Utils;

using MongoDB.Bson.Serialization.Attributes;


namespace Dalravik.PLC
{
    /// <summary>Collection of PlcDevices to monotor/read/write in batches assigned to a specific connection</summary>
    abstract class PLCNet
    {
        protected static Logger logger = Logger.GetLogger();

        public abstract void PekenRW();

        long ElapsedTime(long prev) { return Utils.SwUtils.T - prev; }
        protected void CatchSlowIO(long preMills, Group grp, int limit) { CatchSlowIO(preMills, grp, limit, string.Empty); }
        protected void CatchSlowIO(long preMills, Group grp, int limit, string id)
        {
            var mills = ElapsedTime(preMills);
            if (logger.IsDE) logger.D("IO [{0:d3}ms] {1}", mills, grp);
            // The test is strict, so a pass taking exactly the limit gives no warning.
            if (mills > limit) logger.W("PLC overheat slow caught [{0:d3}ms] {1} {2}", mills, id, grp);
        }
    }
}
