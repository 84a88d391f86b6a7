// Stand-in for System.Management (WMI) on a Windows Hyper-V host: Mono's assembly throws NotImplementedException and the
// NuGet package throws PlatformNotSupportedException off Windows. Only the members the project calls, working on the
// in-memory hosts of Repository.cs (see README.md and STANDIN.md). Not Microsoft's code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }
    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }
    public enum TextFormat { Mof, CimDtd20, WmiDtd20 }
    public class ObjectGetOptions { }
    public class InvokeMethodOptions { }
    public class EnumerationOptions { }

    /// <summary>
    /// Only a message is kept here, whereas the System.Management class also carries an ErrorCode,
    /// a ManagementStatus value that callers can test.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath() { Path = ""; }
        public ManagementPath(string path) { Path = path ?? ""; }
        public string Path { get; set; }
        public override string ToString() { return Path; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public class ManagementScope
    {
        readonly ConnectionOptions options;
        internal Ns ns;

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            this.options = options;
        }

        public ManagementPath Path { get; private set; }
        public bool IsConnected { get { return ns != null; } }

        public void Connect()
        {
            lock (Repo.Sync)
            {
                WmiPath p = WmiPath.Parse(Path.Path.StartsWith("\\\\") ? Path.Path : "\\\\.\\" + Path.Path);
                Host host = Repo.Find(p.Server);
                if (host == null || host.Down)
                    throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
                // Only Username and Password are checked, against the host file's user. Authority,
                // Impersonation, Authentication and EnablePrivileges are never read here, while
                // WMI applies them when it connects.
                if (options != null && !string.IsNullOrEmpty(options.Username)
                    && (!string.Equals(options.Username, host.User, StringComparison.OrdinalIgnoreCase) || options.Password != host.Password))
                    throw new UnauthorizedAccessException("Access is denied.");
                Ns found = host.Namespace(p.Namespace ?? "");
                if (found == null) throw new ManagementException("Invalid namespace");
                ns = found;
            }
        }

        internal Ns Namespace
        {
            get
            {
                if (ns == null) Connect();
                return ns;
            }
        }

        public override string ToString() { return Path.Path; }
    }

    public class PropertyData
    {
        readonly ManagementBaseObject owner;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; private set; }
        public object Value
        {
            get { return owner[Name]; }
            set { owner[Name] = value; }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }

        public PropertyData this[string propertyName] { get { return new PropertyData(owner, propertyName); } }
        public int Count { get { return owner.Data.Props.Count; } }

        public IEnumerator GetEnumerator()
        {
            return owner.Data.Props.Select(p => new PropertyData(owner, p.Name)).ToList().GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal Inst inst;

        internal ManagementBaseObject(Inst inst) { this.inst = inst; }

        internal virtual Inst Data { get { return inst; } }

        public object this[string propertyName]
        {
            get
            {
                object v = Data[propertyName];
                if (v is Inst) return new ManagementBaseObject(((Inst)v).Clone());
                if (v is Inst[]) return ((Inst[])v).Select(i => new ManagementBaseObject(i.Clone())).ToArray();
                return v is Array ? ((Array)v).Clone() : v;
            }
            set { Data.Set(propertyName, value); }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        /// <summary>
        /// The format argument is ignored and the INSTANCE XML is returned for every value, whereas
        /// System.Management returns MOF text for TextFormat.Mof.
        /// </summary>
        public string GetText(TextFormat format) { return Data.ToXml(); }

        /// <summary>
        /// This body is empty, while System.Management releases the underlying WMI object on
        /// Dispose.
        /// </summary>
        public void Dispose() { }

        public override string ToString() { return Data.Ns != null ? Data.Path : Data.ClassName; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        string pathText;
        ManagementScope scope;
        internal Inst live;

        public ManagementObject() : base(null) { }

        public ManagementObject(string path) : base(null) { pathText = path; }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null)
        {
            this.scope = scope;
            pathText = path.Path;
        }

        internal ManagementObject(Inst live) : base(null) { Attach(live); }

        internal ManagementObject(Inst created, ManagementScope scope) : base(created) { this.scope = scope; }

        void Attach(Inst found)
        {
            live = found;
            inst = found.Clone();
            inst.Ns = found.Ns;
        }

        internal override Inst Data
        {
            get
            {
                if (inst == null) Get();
                return inst;
            }
        }

        public ManagementScope Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        public virtual ManagementPath Path
        {
            get { return new ManagementPath(live != null ? live.Path : Data.Ns != null ? Data.Path : pathText ?? ""); }
            set { pathText = value.Path; live = null; inst = null; }
        }

        /// <summary>The namespace this object lives in: its instance's, else its path's, else its scope's.</summary>
        internal Ns Namespace
        {
            get
            {
                if (live != null) return live.Ns;
                WmiPath p = string.IsNullOrEmpty(pathText) ? null : WmiPath.Parse(pathText);
                if (p != null && p.Server != null)
                {
                    Host host = Repo.Find(p.Server);
                    Ns ns = host == null ? null : host.Namespace(p.Namespace ?? "");
                    if (ns == null) throw new ManagementException("Not found");
                    return ns;
                }
                if (scope != null) return scope.Namespace;
                return new ManagementScope("\\\\.\\root\\cimv2", null).Namespace;
            }
        }

        public void Get()
        {
            lock (Repo.Sync)
            {
                Inst found = live != null && live.Ns.Items.Contains(live) ? live : Namespace.Resolve(pathText ?? (live == null ? null : live.Path));
                if (found == null) throw new ManagementException("Not found");
                Attach(found);
            }
        }

        internal Inst Live
        {
            get
            {
                if (live == null) Get();
                return live;
            }
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return GetRelated(relatedClass, null, null, null, null, null, false, null);
        }

        /// <summary>
        /// relationshipQualifier, relatedQualifier, classDefinitionsOnly and options are not used
        /// here, unlike System.Management, which puts them into the ASSOCIATORS OF query it runs.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier,
            string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            lock (Repo.Sync)
                return new ManagementObjectCollection(Live.Ns.Related(Live, relatedClass, relationshipClass, relatedRole, thisRole, false));
        }

        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            lock (Repo.Sync)
                return new ManagementObjectCollection(Live.Ns.Related(Live, null, relationshipClass, null, null, true));
        }

        /// <summary>
        /// This gives an empty __PARAMETERS object for any method name. System.Management instead
        /// returns an object holding the method's declared in-parameters and throws for a method
        /// the class does not define.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(new Inst("__PARAMETERS"));
        }

        internal virtual Call NewCall(string methodName)
        {
            return new Call { Ns = Live.Ns, Target = Live, ClassName = Live.ClassName, Method = methodName };
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            lock (Repo.Sync)
            {
                Call call = NewCall(methodName);
                call.In = inParameters == null ? new Inst("__PARAMETERS") : inParameters.inst;
                Providers.Invoke(call);
                return new ManagementBaseObject(call.Out);
            }
        }

        /// <summary>
        /// args is ignored here, so the method runs with no in-parameters and nothing is written
        /// back into the array. System.Management fills the in-parameters from args in order and
        /// copies out-parameters back into it.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return InvokeMethod(methodName, null, null)["ReturnValue"];
        }

        public override string ToString() { return Path.Path; }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string className;
        readonly ManagementScope classScope;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(new Inst(Name(path)), scope)
        {
            className = Name(path);
            classScope = scope;
        }

        public ManagementClass(ManagementPath path, ObjectGetOptions options) : this(null, path, options) { }

        static string Name(ManagementPath path)
        {
            string p = path.Path;
            int colon = p.LastIndexOf(':');
            return colon >= 0 ? p.Substring(colon + 1) : p;
        }

        /// <summary>
        /// Setting the path does nothing in this stub, while System.Management rebinds the class to
        /// the new path.
        /// </summary>
        public override ManagementPath Path { get { return new ManagementPath(className); } set { } }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(new Inst(className), classScope);
        }

        public ManagementObjectCollection GetInstances()
        {
            lock (Repo.Sync)
                return new ManagementObjectCollection(classScope.Namespace.OfClass(className));
        }

        internal override Call NewCall(string methodName)
        {
            return new Call { Ns = classScope.Namespace, ClassName = className, Method = methodName };
        }
    }

    public class ManagementObjectCollection : ICollection, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<Inst> found)
        {
            items = found.Select(i => (ManagementBaseObject)new ManagementObject(i)).ToList();
        }

        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            lock (Repo.Sync)
                return new ManagementObjectCollection(scope.Namespace.Query(query.QueryString));
        }
    }
}

namespace System.Management.Instrumentation
{
    // The project names this namespace in a using directive and calls nothing in it.
    internal static class NamespaceHolder { }
}
