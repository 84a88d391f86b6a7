// Stand-in for WMI on a Windows host: the providers of root\cimv2 (shares, processes, services, the operating system),
// root\Microsoft\Windows\Storage (disks, iSCSI portals and targets) and root\WMI (iSCSI sessions). Nothing is executed
// and nothing is connected: the host's OS, its disks and the iSCSI servers it names are state in memory.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal static partial class Providers
    {
        static uint lastProcessId = 4000;

        static void RegisterWindows()
        {
            On("Win32_Share", "Create", ShareCreate);
            On("Win32_Share", "Delete", c => { c.Ns.Remove(c.Target); return 0; });
            On("Win32_Process", "Create", ProcessCreate);
            On("Win32_Service", "StartService", c => ServiceChange(c, "Running", 10));
            On("Win32_Service", "StopService", c => ServiceChange(c, "Stopped", 5));
            // Shutdown only marks the in-memory host as down; no machine is turned off.
            On("Win32_OperatingSystem", "Shutdown", c => { c.Ns.Host.Down = true; return 0; });
            // Reboot only resets LastBootUpTime; unlike a real reboot, the host never goes down
            // and its processes and sessions remain.
            On("Win32_OperatingSystem", "Reboot", c => { c.Target["LastBootUpTime"] = CimNow(); return 0; });
            On("MSFT_Disk", "Online", c => { c.Target["IsOffline"] = false; return 0; });
            On("MSFT_Disk", "Offline", c => { c.Target["IsOffline"] = true; return 0; });
            // Clear only sets PartitionStyle to 0 (RAW); no partitions or data are wiped.
            On("MSFT_Disk", "Clear", c => { c.Target["PartitionStyle"] = (ushort)0; return 0; });
            On("MSFT_Disk", "Initialize", DiskInitialize);
            On("MSFT_iSCSITargetPortal", "New", PortalNew);
            On("MSFT_iSCSITargetPortal", "Remove", c => { RemoveAll(c.Ns, new[] { c.Target }.Concat(c.Ns.Related(c.Target, "MSFT_iSCSITarget", null, null, null, false))); return 0; });
            On("MSFT_iSCSITargetPortal", "Update", c => { AddTargets(c.Target); return 0; });
            On("MSFT_iSCSITarget", "Connect", TargetConnect);
            On("MSIscsiInitiator_SessionClass", "Logout", SessionLogout);
        }

        static uint ShareCreate(Call c)
        {
            if (c.Ns.OfClass("Win32_Share").Any(s => string.Equals(s.Str("Name"), c.Str("Name"), StringComparison.OrdinalIgnoreCase))) return 22;
            Inst share = new Inst("Win32_Share");
            share.AddKey("Name", c.Str("Name"));
            // The path is stored without checking that the folder exists, whereas Windows refuses
            // to share a missing folder.
            share["Path"] = c.Str("Path");
            share["Description"] = c.Str("Description");
            share["Type"] = Convert.ToUInt32(c["Type"] ?? 0u);
            if (c["MaximumAllowed"] != null) share["MaximumAllowed"] = Convert.ToUInt32(c["MaximumAllowed"]);
            c.Ns.Add(share);
            return 0;
        }

        static uint ProcessCreate(Call c)
        {
            Inst process = new Inst("Win32_Process");
            // Nothing is started: the process is only recorded, with ids counting up from 4001,
            // and Name is the first space-separated word of the command line rather than the
            // executable's file name.
            process.AddKey("Handle", (++lastProcessId).ToString());
            process["ProcessId"] = lastProcessId;
            process["CommandLine"] = c.Str("CommandLine");
            process["Name"] = (c.Str("CommandLine") ?? "").Split(' ')[0];
            process["CreationDate"] = CimNow();
            c.Ns.Add(process);
            c.Out["ProcessId"] = lastProcessId;
            return 0;
        }

        static uint ServiceChange(Call c, string state, uint already)
        {
            if (c.Target.Str("State") == state) return already;
            c.Target["State"] = state;
            c.Target["Started"] = state == "Running";
            return 0;
        }

        static uint DiskInitialize(Call c)
        {
            if (Convert.ToUInt16(c.Target["PartitionStyle"]) != 0) return 41001;
            c.Target["PartitionStyle"] = Convert.ToUInt16(c["PartitionStyle"] ?? 2);
            return 0;
        }

        // ---- iSCSI ----

        static IscsiServer Server(Ns ns, string address)
        {
            return ns.Host.IscsiServers.FirstOrDefault(s => string.Equals(s.Address, address, StringComparison.OrdinalIgnoreCase));
        }

        static uint PortalNew(Call c)
        {
            string address = c.Str("TargetPortalAddress");
            if (Server(c.Ns, address) == null) throw new ManagementException("The target portal " + address + " could not be reached");
            Inst portal = c.Ns.OfClass("MSFT_iSCSITargetPortal").FirstOrDefault(p => p.Str("TargetPortalAddress") == address);
            if (portal == null)
            {
                portal = new Inst("MSFT_iSCSITargetPortal");
                portal.AddKey("TargetPortalAddress", address);
                portal["TargetPortalPortNumber"] = Convert.ToUInt16(c["TargetPortalPortNumber"] ?? 3260);
                portal["InitiatorInstanceName"] = c.Str("InitiatorInstanceName") ?? "";
                portal["InitiatorPortalAddress"] = "";
                c.Ns.Add(portal);
            }
            AddTargets(portal);
            return 0;
        }

        /// <summary>Discovers the targets of the iSCSI server a portal names.</summary>
        static void AddTargets(Inst portal)
        {
            Ns ns = portal.Ns;
            IscsiServer server = Server(ns, portal.Str("TargetPortalAddress"));
            if (server == null) return;
            List<Inst> known = ns.Related(portal, "MSFT_iSCSITarget", null, null, null, false);
            foreach (KeyValuePair<string, uint[]> t in server.Targets.Where(t => !known.Any(k => k.Str("NodeAddress") == t.Key)))
            {
                Inst target = new Inst("MSFT_iSCSITarget");
                target.AddKey("NodeAddress", t.Key);
                target["IsConnected"] = false;
                target["TargetPortalAddress"] = server.Address;
                ns.Add(target);
                ns.Link("MSFT_iSCSITargetToiSCSITargetPortal", "iSCSITargetPortal", portal, "iSCSITarget", target);
            }
        }

        static uint TargetConnect(Call c)
        {
            Inst target = c.Target;
            if ((bool)target["IsConnected"]) throw new ManagementException("The target has already been logged in via an iSCSI session");
            IscsiServer server = Server(c.Ns, target.Str("TargetPortalAddress"));
            uint[] disks = server.Targets.First(t => t.Key == target.Str("NodeAddress")).Value;
            target["IsConnected"] = true;
            Ns wmi = c.Ns.Host.Namespace("root\\WMI");
            Inst session = new Inst("MSIscsiInitiator_SessionClass");
            session.AddKey("SessionId", NewGuid());
            session["TargetName"] = target.Str("NodeAddress");
            session["InitiatorName"] = "iqn.1991-05.com.microsoft:" + c.Ns.Host.Name.ToLowerInvariant();
            session["Devices"] = disks.Select(n =>
            {
                Inst device = new Inst("MSIscsiInitiator_DeviceOnSession");
                device["LegacyName"] = "\\\\.\\PhysicalDrive" + n;
                device["DeviceNumber"] = n;
                return device;
            }).ToArray();
            wmi.Add(session);
            foreach (uint n in disks)
            {
                // Disk numbers come from the server's target table instead of being assigned by
                // the OS, and each disk arrives offline with MBR partition style.
                Inst disk = new Inst("MSFT_Disk");
                disk.AddKey("ObjectId", "{1}\\\\" + c.Ns.Host.Name + "\\iSCSI\\" + target.Str("NodeAddress") + "\\" + n);
                disk["Number"] = n;
                disk["FriendlyName"] = "iSCSI disk " + n;
                disk["IsOffline"] = true;
                disk["PartitionStyle"] = (ushort)1;
                disk["Path"] = target.Str("NodeAddress");
                c.Ns.Add(disk);
            }
            return 0;
        }

        static uint SessionLogout(Call c)
        {
            string name = c.Target.Str("TargetName");
            Ns storage = c.Ns.Host.Namespace("root\\Microsoft\\Windows\\Storage");
            foreach (Inst target in storage.OfClass("MSFT_iSCSITarget").Where(t => t.Str("NodeAddress") == name))
                target["IsConnected"] = false;
            RemoveAll(storage, storage.OfClass("MSFT_Disk").Where(d => d.Str("Path") == name));
            c.Ns.Remove(c.Target);
            return 0;
        }
    }
}
