// Stand-in for WMI on a Windows Hyper-V host: the Hyper-V provider (root\virtualization\v2), v2 only. VMs, their
// settings, devices, checkpoints and reference points are instances of the namespace; virtual disks are small text
// files holding their Msvm_VirtualHardDiskSettingData. Nothing is virtualized: no guest runs, no frame is rendered.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace System.Management
{
    internal static partial class Providers
    {
        const string Vsms = "Msvm_VirtualSystemManagementService";
        const string Vsss = "Msvm_VirtualSystemSnapshotService";
        const string Ims = "Msvm_ImageManagementService";
        const string IdeControllerId = "83F8638B-8DCA-4152-9EDA-2CA8B33039B4";
        const string Realized = "Microsoft:Hyper-V:System:Realized";
        static long lastTime;

        static void RegisterHyperV()
        {
            On(Vsms, "DefineSystem", DefineSystem);
            On(Vsms, "DestroySystem", c => c.Job(() => { Destroy(c.Ns, c.Ref("AffectedSystem")); return null; }));
            On(Vsms, "AddResourceSettings", AddResourceSettings);
            On(Vsms, "ModifyResourceSettings", c => Modify(c, c.EmbeddedArray("ResourceSettings")));
            On(Vsms, "ModifySystemSettings", c => Modify(c, new[] { c.Embedded("SystemSettings") }));
            On(Vsms, "AddKvpItems", AddKvpItems);
            On(Vsms, "GetVirtualSystemThumbnailImage", Thumbnail);
            On(Vsms, "ExportSystemDefinition", Export);
            On(Vsms, "ImportSystemDefinition", Import);
            On(Vsms, "RealizePlannedSystem", c => c.Job(() => new[] { Realize(c.Ns, c.Ref("PlannedSystem")) }));
            On("Msvm_ComputerSystem", "RequestStateChange", RequestStateChange);
            On(Vsss, "CreateSnapshot", c => c.Job(() => new[] { CreateSnapshot(c) }));
            On(Vsss, "DestroySnapshot", c => c.Job(() => { DestroySnapshot(c.Ns, Checkpoint(c, "AffectedSnapshot")); return null; }));
            On(Vsss, "ApplySnapshot", ApplySnapshot);
            On(Vsss, "ConvertToReferencePoint", c => c.Job(() => new[] { ConvertToReferencePoint(c.Ns, Checkpoint(c, "AffectedSnapshot")) }));
            On(Ims, "CreateVirtualHardDisk", c => c.Job(() => { CreateDisk(c.Embedded("VirtualDiskSettingData")); return null; }));
            On(Ims, "GetVirtualHardDiskSettingData", GetDiskSettingData);
            On(Ims, "SetParentVirtualHardDisk", SetParentDisk);
        }

        // ---- the pieces of a VM ----

        static Inst Settings(Inst system)
        {
            return system.Ns.Related(system, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, false).FirstOrDefault();
        }

        static List<Inst> Parts(Inst settings)
        {
            return settings.Ns.Related(settings, null, "Msvm_VirtualSystemSettingDataComponent", "PartComponent", "GroupComponent", false);
        }

        static List<Inst> Checkpoints(Inst vm)
        {
            return vm.Ns.Related(vm, "Msvm_VirtualSystemSettingData", "Msvm_SnapshotOfVirtualSystem", null, null, false);
        }

        static Inst VmOf(Inst settings)
        {
            Inst vm = settings.Ns.Items.FirstOrDefault(i => (i.IsA("Msvm_ComputerSystem") || i.IsA("Msvm_PlannedComputerSystem"))
                && string.Equals(i.Str("Name"), settings.Str("VirtualSystemIdentifier"), StringComparison.OrdinalIgnoreCase));
            if (vm == null) throw new JobFailed(32773, "No virtual machine for " + settings.Str("InstanceID"));
            return vm;
        }

        /// <summary>A settings path, or a VM's path meaning its realized settings.</summary>
        static Inst SettingsRef(Call c, string name)
        {
            Inst target = c.Ref(name);
            if (target != null && (target.IsA("Msvm_ComputerSystem") || target.IsA("Msvm_PlannedComputerSystem"))) target = Settings(target);
            return target;
        }

        static Inst Checkpoint(Call c, string name)
        {
            Inst cp = c.Ref(name);
            if (cp == null || !(cp.Str("VirtualSystemType") ?? "").Contains(":Snapshot:")) throw new JobFailed(32773, "Checkpoint not found");
            return cp;
        }

        static Inst AddPart(Inst settings, Inst part)
        {
            settings.Ns.Add(part);
            settings.Ns.Link("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", part);
            return part;
        }

        static string NewGuid() { return Guid.NewGuid().ToString().ToUpperInvariant(); }

        /// <summary>CIM datetime now, strictly increasing so that the newest checkpoint sorts last.</summary>
        static string Timestamp()
        {
            long t = Math.Max(DateTime.UtcNow.Ticks, lastTime + 10);
            lastTime = t;
            return new DateTime(t, DateTimeKind.Utc).ToString("yyyyMMddHHmmss.ffffff") + "+000";
        }

        static Inst Setting(string cls, string id, string name, ushort type, string subType)
        {
            Inst i = new Inst(cls);
            i.AddKey("InstanceID", id);
            i["ElementName"] = name;
            i["ResourceType"] = type;
            i["ResourceSubType"] = subType;
            return i;
        }

        /// <summary>Removes instances and every association that points at them.</summary>
        static void RemoveAll(Ns ns, IEnumerable<Inst> doomed)
        {
            HashSet<string> ids = new HashSet<string>(doomed.Where(d => d != null).Select(d => d.Id));
            foreach (Inst i in ns.Items.ToList())
                if (ids.Contains(i.Id) || i.Props.Any(p => p.Type == "reference" && p.Value is string && ids.Contains(WmiPath.Parse((string)p.Value).Id)))
                    ns.Remove(i);
        }

        /// <summary>Points every reference and path-valued string at a renamed instance.</summary>
        static void Repoint(Ns ns, string oldPath, string newPath)
        {
            string oldId = WmiPath.Parse(oldPath).Id;
            foreach (Inst i in ns.Items)
                foreach (Prop p in i.Props)
                {
                    if (p.Value is string && (p.Type == "reference" || ((string)p.Value).StartsWith("\\\\")) && WmiPath.Parse((string)p.Value).Id == oldId)
                        p.Value = newPath;
                    else if (p.Value is string[])
                        p.Value = ((string[])p.Value).Select(s => s != null && s.StartsWith("\\\\") && WmiPath.Parse(s).Id == oldId ? newPath : s).ToArray();
                }
        }

        // ---- virtual machines ----

        static uint DefineSystem(Call c)
        {
            Inst given = c.Embedded("SystemSettings");
            Ns ns = c.Ns;
            string guid = NewGuid();
            string name = given.Str("ElementName");
            Inst vm = new Inst("Msvm_ComputerSystem");
            vm.AddKey("CreationClassName", "Msvm_ComputerSystem");
            vm.AddKey("Name", guid);
            vm["ElementName"] = name;
            vm["Description"] = "Microsoft Virtual Machine";
            vm["EnabledState"] = (ushort)3;
            vm["OnTimeInMilliseconds"] = (ulong)0;
            ns.Add(vm);

            Inst service = ns.First("Msvm_VirtualSystemManagementServiceSettingData");
            string root = given.Str("ConfigurationDataRoot");
            if (string.IsNullOrEmpty(root)) root = service == null ? "C:\\ProgramData\\Microsoft\\Windows\\Hyper-V" : service.Str("DefaultExternalDataRoot");
            Inst settings = given.Clone();
            settings.ClassName = "Msvm_VirtualSystemSettingData";
            settings.Props.RemoveAll(p => string.Equals(p.Name, "InstanceID", StringComparison.OrdinalIgnoreCase));
            settings.Props.Insert(0, new Prop { Name = "InstanceID", Type = "string", Key = true, Value = "Microsoft:" + guid });
            settings["VirtualSystemIdentifier"] = guid;
            settings["VirtualSystemType"] = Realized;
            settings["ConfigurationDataRoot"] = root;
            settings["ConfigurationFile"] = "Virtual Machines\\" + guid + ".vmcx";
            settings["SnapshotDataRoot"] = root;
            settings["CreationTime"] = Timestamp();
            settings.Find("CreationTime").Type = "datetime";
            if (settings["Notes"] == null) settings["Notes"] = new string[0];
            bool gen1 = (given.Str("VirtualSystemSubType") ?? "").EndsWith("1");
            if (!gen1) settings["BootSourceOrder"] = new string[0];
            ns.Add(settings);
            ns.Link("Msvm_SettingsDefineState", "ManagedElement", vm, "SettingData", settings);

            Inst memory = Setting("Msvm_MemorySettingData", "Microsoft:" + guid + "\\4764334D-E001-4176-82EE-5594EC9B530E", "Memory", 4, "Microsoft:Hyper-V:Memory");
            memory["VirtualQuantity"] = (ulong)1024;
            memory["Limit"] = (ulong)1048576;
            memory["Reservation"] = (ulong)1024;
            memory["Weight"] = (uint)5000;
            memory["DynamicMemoryEnabled"] = false;
            memory["TargetMemoryBuffer"] = (uint)20;
            AddPart(settings, memory);
            Inst cpu = Setting("Msvm_ProcessorSettingData", "Microsoft:" + guid + "\\B637F346-6A0E-4DEC-AF52-BD70CB80A21D\\0", "Processor", 3, "Microsoft:Hyper-V:Processor");
            cpu["VirtualQuantity"] = (ulong)1;
            cpu["Limit"] = (ulong)100000;
            cpu["Reservation"] = (ulong)0;
            cpu["Weight"] = (uint)100;
            AddPart(settings, cpu);
            if (gen1)
                for (int n = 0; n < 2; n++)
                {
                    Inst ide = Setting("Msvm_ResourceAllocationSettingData", "Microsoft:" + guid + "\\" + IdeControllerId + "\\" + n, "IDE Controller " + n, 5, "Microsoft:Hyper-V:Emulated IDE Controller");
                    ide["Address"] = n.ToString();
                    AddPart(settings, ide);
                }
            Inst kvpSettings = Setting("Msvm_KvpExchangeComponentSettingData", "Microsoft:" + guid + "\\A5E7A6AE-7B2E-4A8B-9D0F-A0F5F25B0F6E", "Key-Value Pair Exchange", 0, "");
            kvpSettings["HostExchangeItems"] = new string[0];
            AddPart(settings, kvpSettings);
            AddRuntimeParts(vm);
            c.Out["ResultingSystem"] = vm.Path;
            c.Out.Find("ResultingSystem").Type = "reference";
            return 0;
        }

        /// <summary>The parts of a VM that are not its settings: KVP exchange and export settings.</summary>
        static void AddRuntimeParts(Inst vm)
        {
            Ns ns = vm.Ns;
            string guid = vm.Str("Name");
            Inst kvp = new Inst("Msvm_KvpExchangeComponent");
            kvp.AddKey("CreationClassName", "Msvm_KvpExchangeComponent");
            kvp.AddKey("DeviceID", "Microsoft:" + guid + "\\KvpExchange");
            kvp.AddKey("SystemName", guid);
            kvp["GuestIntrinsicExchangeItems"] = new string[0];
            kvp["GuestExchangeItems"] = new string[0];
            ns.Add(kvp);
            ns.Link("Msvm_SystemDevice", "GroupComponent", vm, "PartComponent", kvp);
            Inst export = new Inst("Msvm_VirtualSystemExportSettingData");
            export.AddKey("InstanceID", "Microsoft:" + guid + "\\Export");
            export["CopySnapshotConfiguration"] = (byte)0;
            export["CopyVmRuntimeInformation"] = true;
            export["CopyVmStorage"] = false;
            export["CreateVmExportSubdirectory"] = true;
            ns.Add(export);
            ns.Link("Msvm_SystemExportSettingData", "ManagedElement", vm, "SettingData", export);
        }

        static void Destroy(Ns ns, Inst vm)
        {
            if (vm == null || !vm.IsA("Msvm_ComputerSystem")) throw new JobFailed(32773, "No such virtual machine");
            List<Inst> doomed = new List<Inst> { vm };
            foreach (Inst settings in new[] { Settings(vm) }.Concat(Checkpoints(vm)))
            {
                doomed.Add(settings);
                doomed.AddRange(Parts(settings));
            }
            doomed.AddRange(ns.Related(vm, null, null, null, null, false).Where(i => !i.IsA("Msvm_ConcreteJob")));
            RemoveAll(ns, doomed);
        }

        static uint RequestStateChange(Call c)
        {
            ushort now = Convert.ToUInt16(c.Target["EnabledState"]);
            ushort asked = Convert.ToUInt16(c["RequestedState"]);
            ushort next = asked == 4 ? (ushort)3 : asked == 10 || asked == 11 ? (ushort)2 : asked;
            bool allowed;
            switch (asked)
            {
                case 2: allowed = now == 3 || now == 32768 || now == 32769; break;
                case 3: allowed = now == 2 || now == 32768 || now == 32769; break;
                case 4: case 10: case 11: case 32768: allowed = now == 2; break;
                case 32769: allowed = now == 2 || now == 32768; break;
                default: allowed = false; break;
            }
            if (!allowed) return 32775;
            return c.Job(() =>
            {
                // Only EnabledState changes here. OnTimeInMilliseconds, set to 0 at definition, is
                // never advanced, whereas on Hyper-V it counts how long the VM has been running.
                c.Target["EnabledState"] = next;
                return new[] { c.Target };
            });
        }

        static uint AddKvpItems(Call c)
        {
            return c.Job(() =>
            {
                Inst vm = c.Ref("TargetSystem");
                if (vm == null) throw new JobFailed(32773, "No such virtual machine");
                Inst kvp = Parts(Settings(vm)).First(p => p.IsA("Msvm_KvpExchangeComponentSettingData"));
                List<string> items = ((string[])kvp["HostExchangeItems"] ?? new string[0]).ToList();
                foreach (Inst item in c.EmbeddedArray("DataItems"))
                {
                    if (items.Any(t => Inst.Parse(t).Str("Name") == item.Str("Name")))
                        throw new JobFailed(32768, "The key " + item.Str("Name") + " exists already");
                    items.Add(item.ToXml());
                }
                kvp["HostExchangeItems"] = items.ToArray();
                return new[] { kvp };
            });
        }

        static uint Thumbnail(Call c)
        {
            Inst settings = c.Ref("TargetSystem");
            if (settings == null || !settings.IsA("Msvm_VirtualSystemSettingData")) return 32773;
            int width = Convert.ToInt32(c["WidthPixels"]), height = Convert.ToInt32(c["HeightPixels"]);
            // RGB565, two bytes a pixel: a blank frame of the size asked (no guest screen is rendered here)
            c.Out["ImageData"] = new byte[width * height * 2];
            return 0;
        }

        // ---- devices ----

        static uint AddResourceSettings(Call c)
        {
            Inst settings = SettingsRef(c, "AffectedConfiguration");
            if (settings == null) return 32773;
            string guid = settings.Str("InstanceID").Substring(10);
            List<string> results = new List<string>();
            foreach (Inst given in c.EmbeddedArray("ResourceSettings"))
            {
                Inst part = given.Clone();
                ushort type = Convert.ToUInt16(part["ResourceType"] ?? 0);
                if (type == 31) part.ClassName = "Msvm_StorageAllocationSettingData";
                Inst parent = part["Parent"] as string == null || part.Str("Parent") == "" ? null : c.Ns.Resolve(part.Str("Parent"));
                if (part.Str("Parent") != null && part.Str("Parent") != "" && parent == null) return 32773;
                string id;
                if (parent != null && (type == 16 || type == 17 || type == 31))
                {
                    string parentId = parent.Str("InstanceID");
                    if (parentId.EndsWith("\\D")) id = parentId.Substring(0, parentId.Length - 1) + "L";
                    else
                    {
                        ushort parentType = Convert.ToUInt16(parent["ResourceType"]);
                        string index = parentType == 5 ? parent.Str("Address")
                            : Parts(settings).Where(p => Convert.ToUInt16(p["ResourceType"] ?? 0) == 6).ToList().IndexOf(parent).ToString();
                        id = parentId.Substring(0, 83) + "\\" + index + "\\" + part.Str("AddressOnParent") + "\\D";
                    }
                }
                else id = "Microsoft:" + guid + "\\" + NewGuid();
                part.Props.RemoveAll(p => string.Equals(p.Name, "InstanceID", StringComparison.OrdinalIgnoreCase));
                part.Props.ForEach(p => p.Key = false);
                part.Props.Insert(0, new Prop { Name = "InstanceID", Type = "string", Key = true, Value = id });
                AddPart(settings, part);
                if (parent != null) c.Ns.Link("Msvm_ResourceAllocationSettingDataComponent", "GroupComponent", parent, "PartComponent", part);
                string[] boot = settings["BootSourceOrder"] as string[];
                if (boot != null && (type == 10 || type == 16 || type == 17))
                    settings["BootSourceOrder"] = boot.Concat(new[] { part.Path }).ToArray();
                results.Add(part.Path);
            }
            c.Out["ResultingResourceSettings"] = results.ToArray();
            return 0;
        }

        /// <summary>Updates the instances the texts name by InstanceID, each value converted to the type it has.</summary>
        static uint Modify(Call c, Inst[] given)
        {
            List<string> results = new List<string>();
            foreach (Inst g in given)
            {
                Inst found = g == null ? null : c.Ns.Items.FirstOrDefault(i => i.IsA(g.ClassName) && i.Str("InstanceID") != null && i.Str("InstanceID") == g.Str("InstanceID"));
                if (found == null) return 32773;
                foreach (Prop p in g.Props)
                    if (!string.Equals(p.Name, "InstanceID", StringComparison.OrdinalIgnoreCase)) found.Update(p);
                results.Add(found.Path);
            }
            c.Out["ResultingResourceSettings"] = results.ToArray();
            return 0;
        }

        // ---- checkpoints and reference points ----

        /// <summary>Copies settings' parts under another GUID, keeping the InstanceID shapes and the parent links.</summary>
        static void CopyParts(Inst from, Inst to, string fromGuid, string toGuid)
        {
            Dictionary<string, string> paths = new Dictionary<string, string>();
            List<Inst> copies = new List<Inst>();
            foreach (Inst part in Parts(from))
            {
                Inst copy = part.Clone();
                copy.Find("InstanceID").Value = part.Str("InstanceID").Replace(fromGuid, toGuid);
                AddPart(to, copy);
                paths[part.Path] = copy.Path;
                copies.Add(copy);
            }
            foreach (Inst copy in copies)
            {
                string parent = copy.Str("Parent");
                if (parent != null && paths.ContainsKey(parent))
                {
                    copy["Parent"] = paths[parent];
                    to.Ns.Link("Msvm_ResourceAllocationSettingDataComponent", "GroupComponent", to.Ns.Resolve(paths[parent]), "PartComponent", copy);
                }
            }
            string[] boot = to["BootSourceOrder"] as string[];
            if (boot != null) to["BootSourceOrder"] = boot.Select(b => paths.ContainsKey(b) ? paths[b] : b).ToArray();
        }

        /// <summary>Moves each of the VM's disks onto a new differencing disk, named after the base disk and the tag as Hyper-V names them, whose parent is the given disk.</summary>
        static void NewDifferencingDisks(Inst settings, string tag, Func<Inst, string> parentOf)
        {
            foreach (Inst storage in Parts(settings).Where(p => p.IsA("Msvm_StorageAllocationSettingData")))
            {
                string parent = parentOf(storage);
                if (parent == null) continue;
                int cut = Math.Max(parent.LastIndexOf('\\'), parent.LastIndexOf('/')) + 1;
                string file = parent.Substring(cut);
                string stem = file.Contains('.') ? file.Substring(0, file.LastIndexOf('.')) : file;
                stem = System.Text.RegularExpressions.Regex.Replace(stem, "_[0-9A-F-]{36}$", "");
                string child = parent.Substring(0, cut) + stem + "_" + tag + (file.EndsWith("vhd", StringComparison.OrdinalIgnoreCase) ? ".avhd" : ".avhdx");
                if (File.Exists(parent))
                {
                    Inst parentData = ReadDisk(parent);
                    Inst disk = new Inst("Msvm_VirtualHardDiskSettingData");
                    disk["Path"] = child;
                    disk["Type"] = (ushort)4;
                    disk["Format"] = Convert.ToUInt16(parentData["Format"]);
                    disk["ParentPath"] = parent;
                    disk["MaxInternalSize"] = Convert.ToUInt64(parentData["MaxInternalSize"]);
                    WriteDisk(disk);
                }
                storage["HostResource"] = new[] { child };
            }
        }

        static Inst CreateSnapshot(Call c)
        {
            Inst vm = c.Ref("AffectedSystem");
            if (vm == null) throw new JobFailed(32773, "No such virtual machine");
            Inst settings = Settings(vm);
            ushort type = Convert.ToUInt16(c["SnapshotType"] ?? 2);
            Inst asked = c.Embedded("SnapshotSettings");
            string vmGuid = vm.Str("Name"), cpGuid = NewGuid();
            Inst cp = settings.Clone();
            cp.Find("InstanceID").Value = "Microsoft:" + cpGuid;
            cp["VirtualSystemType"] = type == 32768 ? "Microsoft:Hyper-V:Snapshot:Recovery" : "Microsoft:Hyper-V:Snapshot:Realized";
            string time = Timestamp();
            cp["CreationTime"] = time;
            cp.Find("CreationTime").Type = "datetime";
            cp["ElementName"] = vm.Str("ElementName") + " - (" + time.Substring(0, 14) + ")";
            cp["ConfigurationFile"] = "Snapshots\\" + cpGuid + ".vmcx";
            cp["ConsistencyLevel"] = asked == null || asked["ConsistencyLevel"] == null ? (ushort)1 : Convert.ToUInt16(asked["ConsistencyLevel"]);
            c.Ns.Add(cp);
            c.Ns.Link("Msvm_SnapshotOfVirtualSystem", "Antecedent", vm, "Dependent", cp);
            CopyParts(settings, cp, vmGuid, cpGuid);
            NewDifferencingDisks(settings, cpGuid, s => ((string[])s["HostResource"] ?? new string[0]).FirstOrDefault());
            settings["Parent"] = cp.Path;
            c.Out["ResultingSnapshot"] = cp.Path;
            return cp;
        }

        static void DestroySnapshot(Ns ns, Inst cp)
        {
            foreach (Inst i in ns.Items.Where(i => i.IsA("Msvm_VirtualSystemSettingData") && i.Str("Parent") != null && WmiPath.Parse(i.Str("Parent")).Id == cp.Id).ToList())
                i["Parent"] = cp["Parent"];
            RemoveAll(ns, new[] { cp }.Concat(Parts(cp)).ToList());
        }

        static uint ApplySnapshot(Call c)
        {
            Inst cp = c.Ref("Snapshot");
            if (cp == null) return 32773;
            Inst vm = VmOf(cp);
            if (Convert.ToUInt16(vm["EnabledState"]) == 2) return 32775;
            return c.Job(() =>
            {
                Inst settings = Settings(vm);
                Dictionary<string, string> disks = Parts(cp).Where(p => p.IsA("Msvm_StorageAllocationSettingData"))
                    .ToDictionary(p => p.Str("InstanceID").Replace(cp.Str("InstanceID").Substring(10), vm.Str("Name")), p => ((string[])p["HostResource"])[0]);
                RemoveAll(c.Ns, Parts(settings));
                settings["Notes"] = cp["Notes"];
                settings["BootSourceOrder"] = cp["BootSourceOrder"];
                CopyParts(cp, settings, cp.Str("InstanceID").Substring(10), vm.Str("Name"));
                NewDifferencingDisks(settings, NewGuid(), s => disks.ContainsKey(s.Str("InstanceID")) ? disks[s.Str("InstanceID")] : null);
                settings["Parent"] = cp.Path;
                return new[] { vm };
            });
        }

        static Inst ConvertToReferencePoint(Ns ns, Inst cp)
        {
            if (cp.Str("VirtualSystemType") != "Microsoft:Hyper-V:Snapshot:Recovery") throw new JobFailed(32775, "Only a recovery checkpoint becomes a reference point");
            Inst vm = VmOf(cp);
            List<string> disks = Parts(cp).Where(p => p.IsA("Msvm_StorageAllocationSettingData")).Select(p => ((string[])p["HostResource"])[0]).ToList();
            Inst point = new Inst("Msvm_VirtualSystemReferencePoint");
            point.AddKey("InstanceID", "Microsoft:" + NewGuid());
            point["ElementName"] = cp["ElementName"];
            point["VirtualSystemIdentifier"] = vm.Str("Name");
            point["ReferencePointType"] = (ushort)1;
            point["ConsistencyLevel"] = Convert.ToUInt16(cp["ConsistencyLevel"] ?? 1);
            point["CreationTime"] = cp["CreationTime"];
            point["VirtualDiskIdentifiers"] = disks.Select(d => File.Exists(d) ? ReadDisk(d).Str("VirtualDiskId") : d).ToArray();
            // Each identifier is made up here from a new GUID, whereas Hyper-V takes the resilient
            // change tracking identifier from the disk itself.
            point["ResilientChangeTrackingIdentifiers"] = disks.Select(d => "rctX:" + NewGuid() + ":1").ToArray();
            ns.Add(point);
            ns.Link("Msvm_ReferencePointOfVirtualSystem", "Antecedent", vm, "Dependent", point);
            DestroySnapshot(ns, cp);
            return point;
        }

        // ---- export and import ----

        static uint Export(Call c)
        {
            return c.Job(() =>
            {
                Inst vm = c.Ref("ComputerSystem");
                Inst options = c.Embedded("ExportSettingData") ?? new Inst("Msvm_VirtualSystemExportSettingData");
                string snapshot = options.Str("SnapshotVirtualSystem");
                Inst source = string.IsNullOrEmpty(snapshot) ? Settings(vm) : c.Ns.Resolve(snapshot);
                if (vm == null || source == null) throw new JobFailed(32773, "Nothing to export");
                string dir = c.Str("ExportDirectory");
                if (!(options["CreateVmExportSubdirectory"] is bool) || (bool)options["CreateVmExportSubdirectory"]) dir = Path.Combine(dir, vm.Str("ElementName"));
                string fromGuid = source.Str("InstanceID").Substring(10), vmGuid = vm.Str("Name");
                Inst definition = source.Clone();
                definition.Find("InstanceID").Value = "Microsoft:" + vmGuid;
                definition["VirtualSystemType"] = Realized;
                definition["ElementName"] = vm["ElementName"];
                List<Inst> parts = Parts(source).Select(p => p.Clone()).ToList();
                // CopySnapshotConfiguration and CopyVmRuntimeInformation are never read in this
                // stub, so neither checkpoints nor runtime state are exported. Hyper-V honours
                // both options. Only CopyVmStorage, CreateVmExportSubdirectory and
                // SnapshotVirtualSystem take effect here.
                bool copyDisks = options["CopyVmStorage"] is bool && (bool)options["CopyVmStorage"];
                Directory.CreateDirectory(Path.Combine(dir, "Virtual Machines"));
                if (definition["BootSourceOrder"] is string[]) definition["BootSourceOrder"] = ((string[])definition["BootSourceOrder"]).Select(b => b.Replace(fromGuid, vmGuid)).ToArray();
                foreach (Inst part in parts)
                {
                    part.Find("InstanceID").Value = part.Str("InstanceID").Replace(fromGuid, vmGuid);
                    if (part.Str("Parent") != null) part["Parent"] = part.Str("Parent").Replace(fromGuid, vmGuid);
                    string[] files = part["HostResource"] as string[];
                    if (copyDisks && part.IsA("Msvm_StorageAllocationSettingData") && files != null && File.Exists(files[0]))
                    {
                        Directory.CreateDirectory(Path.Combine(dir, "Virtual Hard Disks"));
                        string name = files[0].Substring(Math.Max(files[0].LastIndexOf('\\'), files[0].LastIndexOf('/')) + 1);
                        File.Copy(files[0], Path.Combine(dir, "Virtual Hard Disks", name), true);
                    }
                }
                StringBuilder sb = new StringBuilder();
                using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                {
                    w.WriteStartElement("DEFINITION");
                    foreach (Inst i in new[] { definition }.Concat(parts)) i.Write(w);
                    w.WriteEndElement();
                }
                // The definition is written as indented XML text into the .vmcx file, whereas
                // Hyper-V writes a binary configuration file, so only Import in this stub can read
                // it back.
                File.WriteAllText(Path.Combine(dir, "Virtual Machines", vmGuid + ".vmcx"), sb.ToString());
                return new[] { vm };
            });
        }

        static uint Import(Call c)
        {
            string file = c.Str("SystemDefinitionFile");
            if (!File.Exists(file)) return 32773;
            // Loads the XML that Export in this stub writes. A .vmcx written by Hyper-V is binary
            // and would not load here.
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            List<Inst> found = doc.DocumentElement.SelectNodes("INSTANCE").Cast<XmlElement>().Select(Inst.Parse).ToList();
            Inst settings = found[0];
            string oldGuid = settings.Str("VirtualSystemIdentifier");
            bool newId = c["GenerateNewSystemIdentifier"] is bool && (bool)c["GenerateNewSystemIdentifier"];
            string guid = newId ? NewGuid() : oldGuid;
            Inst planned = new Inst("Msvm_PlannedComputerSystem");
            planned.AddKey("CreationClassName", "Msvm_PlannedComputerSystem");
            planned.AddKey("Name", guid);
            planned["ElementName"] = settings["ElementName"];
            planned["Description"] = "Microsoft Virtual Machine";
            planned["EnabledState"] = (ushort)3;
            c.Ns.Add(planned);
            foreach (Inst i in found) i.Find("InstanceID").Value = i.Str("InstanceID").Replace(oldGuid, guid);
            settings["VirtualSystemIdentifier"] = guid;
            settings["VirtualSystemType"] = "Microsoft:Hyper-V:System:Planned";
            c.Ns.Add(settings);
            c.Ns.Link("Msvm_SettingsDefineState", "ManagedElement", planned, "SettingData", settings);
            foreach (Inst part in found.Skip(1)) AddPart(settings, part);
            foreach (Inst part in found.Skip(1))
            {
                Inst parent = part.Str("Parent") == null ? null : c.Ns.Resolve(part.Str("Parent"));
                if (parent != null) c.Ns.Link("Msvm_ResourceAllocationSettingDataComponent", "GroupComponent", parent, "PartComponent", part);
            }
            c.Out["ImportedSystem"] = planned.Path;
            c.Out.Find("ImportedSystem").Type = "reference";
            return 0;
        }

        static Inst Realize(Ns ns, Inst planned)
        {
            if (planned == null || !planned.IsA("Msvm_PlannedComputerSystem")) throw new JobFailed(32773, "No such planned system");
            if (ns.OfClass("Msvm_ComputerSystem").Any(v => v.Str("Name") == planned.Str("Name")))
                throw new JobFailed(32773, "A virtual machine with the identifier " + planned.Str("Name") + " exists already");
            string oldPath = planned.Path;
            planned.ClassName = "Msvm_ComputerSystem";
            planned.Find("CreationClassName").Value = "Msvm_ComputerSystem";
            Repoint(ns, oldPath, planned.Path);
            Settings(planned)["VirtualSystemType"] = Realized;
            AddRuntimeParts(planned);
            return planned;
        }

        // ---- virtual hard disks: a text file holding the disk's Msvm_VirtualHardDiskSettingData ----

        static Inst ReadDisk(string path)
        {
            return Inst.Parse(File.ReadAllText(path));
        }

        static void WriteDisk(Inst disk)
        {
            if (disk["VirtualDiskId"] == null) disk["VirtualDiskId"] = NewGuid();
            File.WriteAllText(disk.Str("Path"), disk.ToXml());
        }

        static void CreateDisk(Inst asked)
        {
            string path = asked.Str("Path");
            if (string.IsNullOrEmpty(path) || File.Exists(path)) throw new JobFailed(32773, "The file exists already: " + path);
            Inst disk = new Inst("Msvm_VirtualHardDiskSettingData");
            disk["Path"] = path;
            disk["Type"] = Convert.ToUInt16(asked["Type"]);
            disk["Format"] = Convert.ToUInt16(asked["Format"]);
            disk["MaxInternalSize"] = Convert.ToUInt64(asked["MaxInternalSize"] ?? 0);
            // A size given as 0 is stored as 0 in this stub, whereas Hyper-V treats 0 as a request
            // for its default block or sector size.
            foreach (string n in new[] { "BlockSize", "LogicalSectorSize", "PhysicalSectorSize" })
                disk[n] = Convert.ToUInt32(asked[n] ?? 0);
            if ((ushort)disk["Type"] == 4)
            {
                string parent = asked.Str("ParentPath");
                if (string.IsNullOrEmpty(parent) || !File.Exists(parent)) throw new JobFailed(32773, "The parent disk does not exist: " + parent);
                disk["ParentPath"] = parent;
                disk["MaxInternalSize"] = Convert.ToUInt64(ReadDisk(parent)["MaxInternalSize"]);
            }
            WriteDisk(disk);
        }

        static uint GetDiskSettingData(Call c)
        {
            string path = c.Str("Path");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 32773;
            c.Out["SettingData"] = File.ReadAllText(path);
            return 0;
        }

        static uint SetParentDisk(Call c)
        {
            return c.Job(() =>
            {
                string child = c.Str("ChildPath"), parent = c.Str("ParentPath");
                if (!File.Exists(child) || !File.Exists(parent)) throw new JobFailed(32773, "Child or parent disk does not exist");
                Inst disk = ReadDisk(child);
                disk["Path"] = child;
                disk["ParentPath"] = parent;
                WriteDisk(disk);
                return null;
            });
        }
    }
}
