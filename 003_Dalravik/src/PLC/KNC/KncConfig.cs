/*
 * Serializable settings type deriving from FpcConfig, whose constructor sets the default port to
 * 5000.
 */
using System;
namespace Dalravik.PLC.KNC
{
    [Serializable]
    public class KncConfig : FpcConfig
    {
        public KncConfig()
        {
            Port = 5000;
        }
    }
}
