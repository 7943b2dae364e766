/*
 * Serializable configuration and block types for the EIP layer: the config fixes its Id and
 * default port, and the block classes only subclass the shared models.
 */
using Dalravik.Logger;
using Dalravik.PLC.Model;
using Newtonsoft.Json;
using System;

namespace Dalravik.PLC.EIP
{
    [Serializable]
    public class EipConfig : FpcConfig
    {
        public EipConfig()
            : base()
        {
            this.Id = "EIP";
            // Assigned after base(), so it replaces any port the base constructor sets.
            Port = 44818;
        }
        public override string ToString()
        {
            return base.ToString();
        }
    }
    [Serializable]
    public class EipBitBlock : BitBlock { }
    [Serializable]
    public class EipWordBlock : WordBlock { }
}
