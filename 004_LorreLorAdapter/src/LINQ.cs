namespace LorreLor.Adapter;

using LorreLor.Adapter.Utils;
using Dalravik.Logging;
using Dalravik.MQ;
using System.Collections.Generic;
using System.Linq;

public static class LINQ
{

    private static Logger logger = Logger.GetLogger();

    public static SqlManager sql;

    /// <summary>
    /// "WAFERBIN,HOSTNAME=H1,WAFER=W02,BIN=0/0/1,0/1/1": the first token is the bin type, then
    /// KEY=VALUE tokens; a token without '=' continues the value before it, as BIN holds commas.
    /// </summary>
    public static void ParseBindata(string data, out string typename, out Dictionary<string, string> dict)
    {
        var tokens = data.Split(',');
        typename = tokens[0].Trim();
        dict = new Dictionary<string, string>();
        string key = null;
        foreach (var token in tokens.Skip(1))
        {
            var eq = token.IndexOf('=');
            if (eq > 0)
            {
                key = token.Substring(0, eq).Trim();
                dict[key] = token.Substring(eq + 1).Trim();
            }
            else if (key != null) dict[key] += "," + token.Trim();
        }
    }

    public static SecsNode ParseSecs(this MQMessage mqm)
    {
        return SecsParser.Parse(mqm.GetField().ToString());
    }
}
