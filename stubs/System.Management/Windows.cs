// Stand-in for WMI on a Windows host: the providers of root\cimv2, storage, iSCSI and root\WMI.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal static partial class Providers
    {
        static void RegisterWindows()
        {
        }
    }
}
