/*
 * Abstract base for device descriptors. Subclasses set the protected code and maxPoint fields, and
 * the read-only properties expose them.
 */
using System;

namespace Dalravik.PLC.Model
{
    [Serializable]
    public abstract class Device
    {
        protected byte code;
        protected int maxPoint;

        public virtual bool IsBit { get; set; }
        public virtual bool HexAddrType { get; set; }
        public int MaxPoint => maxPoint;
        public virtual byte Code => code;
        /// <summary>
        /// Throws NotImplementedException unless a subclass overrides it.
        /// </summary>
        internal virtual byte BitCode => throw new NotImplementedException();
    }
}
