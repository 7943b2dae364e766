
using log4net;
using log4net.Config;


using Spring.Data.Common;
using Spring.Transaction;

using System.Data.Common;
using System.Linq;

namespace Dalravik.SQL
{
  /// <summary>
  /// Wraps one Spring transaction; ITS can be assigned only from within this assembly.
  /// </summary>
  public class NssTrx
  {
    /// <summary>
    /// ITransactionStatus instance from Spring, this handles transaction commit and rollback.
    /// </summary>
    public ITransactionStatus ITS { get; internal set; }
  }
}
