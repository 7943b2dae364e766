namespace LorreLor.Adapter;

using LorreLor.Adapter.Utils;
using Dalravik.Logging;
using Dalravik.MQ;

public static class LINQ
{

    private static Logger logger = Logger.GetLogger();

    public static SqlManager sql;

    public static SecsNode ParseSecs(this MQMessage mqm)
    {
        string data = mqm.GetField().ToString();
        return SecsParser.Parse(data);
    }
}
