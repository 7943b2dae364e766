/*
 * Only holds a NativeSqlSupport set through Nss; Init does nothing.
 */
namespace LorreLor.Adapter;

using Dalravik.Logging;
using Dalravik.SQL;

public class SqlManager
{
    protected static readonly Logger logger = Logger.GetLogger();

    public NativeSqlSupport Nss { get; set; }

    public void Init()
    {

    }
}
