// Stand-in for RezoomMount.exe, the product's mount program that HypOperations.CheckAndRunRezoomMnt starts beside itself:
// it mounts nothing and runs until it is killed.
using System.Threading;

internal static class Program
{
    private static void Main()
    {
        Thread.Sleep(Timeout.Infinite);
    }
}
