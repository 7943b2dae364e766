using System.Linq;
using Dalravik.LINQ;

namespace Dalravik.Utils
{
    public static class AssemblyUtils
    {
        /// <summary>
        /// The type name, then each readable public property as Name=value, joined by separator.
        /// </summary>
        public static string MakeToString(string separator, object obj)
            => string.Join(separator, new[] { obj.GetType().Name }.Concat(obj.GetType().getCachedPubProps()
                .Where(pi => pi.CanRead && pi.GetIndexParameters().Length == 0)
                .Select(pi => $"{pi.Name}={pi.GetValue(obj) ?? Foco.NULL}")));
    }
}
