/*
 * Marks DelegateUtils obsolete; it only inherits from DlgUtils, adding nothing.
 */
#nullable enable
using System;

namespace Dalravik.Utils
{
    [Obsolete("Use DlgUtils")]
    public class DelegateUtils : DlgUtils
    {

    }
}
