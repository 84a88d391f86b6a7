// Stand-in for WMI on a Windows Hyper-V host: the method and job machinery of the stand-in's providers.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>A job that ends in state 10 with this error.</summary>
    internal sealed class JobFailed : Exception
    {
        public readonly ushort Code;
        public JobFailed(ushort code, string description) : base(description) { Code = code; }
    }

    /// <summary>A method call: its namespace, target (null for a static method), in and out parameters.</summary>
    internal sealed class Call
    {
        public Ns Ns;
        public Inst Target;
        public string ClassName, Method;
        public Inst In;
        public readonly Inst Out = new Inst("__PARAMETERS");

        public object this[string name] { get { return In[name]; } }

        public string Str(string name) { return In.Str(name); }

        /// <summary>The instance a reference parameter names (a path string or a ManagementPath).</summary>
        public Inst Ref(string name)
        {
            object v = In[name];
            if (v is string[]) v = ((string[])v).FirstOrDefault();
            return v == null ? null : Ns.Resolve(v.ToString());
        }

        /// <summary>An embedded instance parameter, given as INSTANCE text or as an object.</summary>
        public Inst Embedded(string name)
        {
            object v = In[name];
            if (v is Inst) return ((Inst)v).Clone();
            return string.IsNullOrEmpty(v as string) ? null : Inst.Parse((string)v);
        }

        public Inst[] EmbeddedArray(string name)
        {
            object v = In[name];
            if (v is Inst[]) return ((Inst[])v).Select(i => i.Clone()).ToArray();
            if (v is string) return new[] { Inst.Parse((string)v) };
            return ((string[])v ?? new string[0]).Select(Inst.Parse).ToArray();
        }

        /// <summary>Runs work as a Msvm_ConcreteJob linked to what it affected; returns 4096 with Job set.</summary>
        public uint Job(Func<IEnumerable<Inst>> work)
        {
            Inst job = new Inst("Msvm_ConcreteJob");
            job["InstanceID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            job["ElementName"] = Method;
            job["JobState"] = (ushort)4;
            Ns.Add(job);
            try
            {
                foreach (Inst affected in work() ?? new Inst[0])
                    if (affected != null && affected.Ns == Ns) Ns.Link("Msvm_AffectedJobElement", "AffectedElement", affected, "AffectingElement", job);
                job["JobState"] = (ushort)7;
                job["ErrorCode"] = (ushort)0;
            }
            catch (JobFailed e)
            {
                job["JobState"] = (ushort)10;
                job["ErrorCode"] = e.Code;
                job["ErrorDescription"] = e.Message;
            }
            Out["Job"] = job.Path;
            Out.Find("Job").Type = "reference";
            return 4096;
        }
    }

    internal static partial class Providers
    {
        static readonly Dictionary<string, Func<Call, uint>> Methods = new Dictionary<string, Func<Call, uint>>(StringComparer.OrdinalIgnoreCase);

        static void On(string className, string method, Func<Call, uint> impl)
        {
            Methods[className + "." + method] = impl;
        }

        static Providers()
        {
            RegisterHyperV();
            RegisterWindows();
        }

        public static void Invoke(Call call)
        {
            Func<Call, uint> impl;
            if (!Methods.TryGetValue(call.ClassName + "." + call.Method, out impl))
                throw new ManagementException("Method not found");
            call.Out["ReturnValue"] = impl(call);
        }

        /// <summary>A datetime value in the CIM form.</summary>
        static string CimNow()
        {
            return DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff") + "+000";
        }
    }
}
