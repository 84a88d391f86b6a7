// Stand-in for System.ServiceProcess.ServiceController (Mono's throws NotImplementedException): the services are the
// local stand-in host's Win32_Service instances, read and changed through the System.Management stand-in.
using System.Management;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        readonly string name;

        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The service name is empty.", "name");
            this.name = name;
        }

        ManagementObject Service
        {
            get
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", null);
                string query = "select * from Win32_Service where Name = '" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                foreach (ManagementObject service in new ManagementObjectSearcher(scope, new ObjectQuery(query)).Get())
                    return service;
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                // Each read queries WMI again, whereas the .NET class caches the status until
                // Refresh; any state other than the four listed, such as Continue Pending or Pause
                // Pending, comes out as Stopped.
                switch ((string)Service["State"])
                {
                    case "Running": return ServiceControllerStatus.Running;
                    case "Start Pending": return ServiceControllerStatus.StartPending;
                    case "Stop Pending": return ServiceControllerStatus.StopPending;
                    case "Paused": return ServiceControllerStatus.Paused;
                    default: return ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start() { Control("StartService"); }

        public void Stop() { Control("StopService"); }

        void Control(string method)
        {
            uint result = (uint)Service.InvokeMethod(method, null, null)["ReturnValue"];
            if (result != 0) throw new InvalidOperationException("Cannot " + method + " " + name + ": " + result);
        }
    }
}
