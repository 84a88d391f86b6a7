/*
 * Shared test helpers: fixed names and credentials for the shipped host files, fresh temporary
 * folders, and WithCopy, which writes one renamed host file into its own folder and points
 * WMI_STANDIN_HOSTS at it for one test. Because WithCopy changes a process-wide environment
 * variable, the assembly attribute turns off parallel test runs. The Wmi class reads host state
 * through System.Management, as a second WMI client would, and creates VMs through HypOperations
 * for tests that need one of their own.
 */
using System;
using System.IO;
using Hypvmng;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hypvmng.Tests
{
    /// <summary>The shipped stand-in hosts, and copies of them under other names in a folder of their own.</summary>
    public static class TestHosts
    {
        public const string ClusterNode = "HVNODE01";
        public const string ClusterUser = "clusteradmin";
        public const string ClusterPassword = "Node01-Secret";
        public const string LocalVmName = "WebServer01";
        public const string LocalVmGuid = "5C3E4A1B-9D2F-4E8A-B6C7-1A2B3C4D5E6F";

        /// <summary>
        /// Runs once, before the first static method of TestHosts is called, so every test logs to
        /// one shared file in the temp folder.
        /// </summary>
        static TestHosts()
        {
            Logger.SetLogFile(Path.Combine(Path.GetTempPath(), "Hypvmng.Tests.log"));
        }

        public static string Shipped(string file)
        {
            // Host files are read from a hosts folder beside the test assembly; File.ReadAllText
            // throws if the file is missing.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hosts", file));
        }

        public static string NewFolder()
        {
            // The GUID in N format, 32 hex digits with no hyphens, makes each folder name unique.
            string folder = Path.Combine(Path.GetTempPath(), "hypvmng-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs a test against the shipped host file renamed to newName (and changed by edit), alone in the stand-in's host folder.</summary>
        public static void WithCopy(string file, string oldName, string newName, Action test, Func<string, string> edit = null)
        {
            string folder = NewFolder();
            // Replace changes every occurrence of oldName, so the host name inside the data
            // changes along with the file name.
            string text = Shipped(file).Replace(oldName, newName);
            File.WriteAllText(Path.Combine(folder, newName + ".xml"), edit == null ? text : edit(text));
            // The earlier value may be null; restoring it in finally, even when the test throws,
            // removes the variable again in that case.
            string before = Environment.GetEnvironmentVariable("WMI_STANDIN_HOSTS");
            Environment.SetEnvironmentVariable("WMI_STANDIN_HOSTS", folder);
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_STANDIN_HOSTS", before);
            }
        }
    }
}

namespace Hypvmng.Tests
{
    using System.Linq;
    using System.Management;

    /// <summary>Reads the stand-in hosts' state through the WMI API, as a second client of the host would.</summary>
    public static class Wmi
    {
        public static ManagementBaseObject[] Query(string wql, string ns = @"root\virtualization\v2", string host = ".")
        {
            // A host of "." is the local machine, and null options leave the connection at its
            // defaults.
            ManagementScope scope = new ManagementScope(@"\\" + host + @"\" + ns, null);
            return new ManagementObjectSearcher(scope, new ObjectQuery(wql)).Get().Cast<ManagementBaseObject>().ToArray();
        }

        public static ManagementObject Settings(string vmGuid, string host = ".")
        {
            // The settings InstanceID is "Microsoft:" followed by the GUID; Single throws unless
            // exactly one object matches.
            return (ManagementObject)Query("select * from Msvm_VirtualSystemSettingData where InstanceID = 'Microsoft:" + vmGuid + "'", host: host).Single();
        }

        public static ManagementObject[] Parts(string vmGuid, string cls, string host = ".")
        {
            // Follows Msvm_VirtualSystemSettingDataComponent associations from the VM's settings
            // to its related objects of class cls.
            return Settings(vmGuid, host).GetRelated(cls, "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null)
                .Cast<ManagementObject>().ToArray();
        }

        /// <summary>A new VM on the local host; returns its GUID.</summary>
        public static string NewVm(string name, int generation = 2, int scsiControllers = 1)
        {
            string guid;
            string root = TestHosts.NewFolder();
            // 1024 and 1 are the memory and CPU counts, as the values read back in
            // VmCreateMachineDefinesTheVmAsked show; the VM's data goes into a new folder of its
            // own.
            Assert.Equal(0, HypOperations.VmCreateMachine(name, 1024, 1, out guid, generation, scsiControllers, "", "", "", "", "", root, false));
            return guid;
        }
    }
}
