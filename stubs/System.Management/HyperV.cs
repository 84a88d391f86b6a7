// Stand-in for WMI on a Windows Hyper-V host: the Hyper-V provider (root\virtualization\v2), v2 only.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal static partial class Providers
    {
        static void RegisterHyperV()
        {
        }
    }
}
