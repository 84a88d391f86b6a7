// Stand-in for WMI on a Windows Hyper-V host (see README.md and ../../../shared/STANDIN.md).
// This file holds the repository: host files, instances, typed values, paths, WQL and associations.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    internal sealed class Prop
    {
        public string Name;
        public string Type;
        public bool IsArray;
        public bool Key;
        public object Value;

        public Prop Clone()
        {
            object v = Value;
            if (v is Inst) v = ((Inst)v).Clone();
            else if (v is Inst[]) v = ((Inst[])v).Select(i => i == null ? null : i.Clone()).ToArray();
            else if (v is Array) v = ((Array)v).Clone();
            return new Prop { Name = Name, Type = Type, IsArray = IsArray, Key = Key, Value = v };
        }
    }

    /// <summary>One CIM instance: a class name and its typed properties, in a namespace once stored.</summary>
    internal sealed class Inst
    {
        public string ClassName;
        public readonly List<Prop> Props = new List<Prop>();
        public Ns Ns;

        public Inst(string className) { ClassName = className; }

        /// <summary>Adds a string key property.</summary>
        public void AddKey(string name, string value)
        {
            Props.Add(new Prop { Name = name, Type = "string", Key = true, Value = value });
        }

        public Prop Find(string name)
        {
            foreach (Prop p in Props)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public object this[string name]
        {
            get { Prop p = Find(name); return p == null ? null : p.Value; }
            set { Set(name, value); }
        }

        public void Set(string name, object value)
        {
            Prop p = Find(name);
            if (p == null)
            {
                p = new Prop { Name = name };
                Props.Add(p);
            }
            if (value is ManagementBaseObject) value = ((ManagementBaseObject)value).Data.Clone();
            if (value is object[] && ((object[])value).Length > 0 && ((object[])value).All(o => o is ManagementBaseObject))
                value = ((object[])value).Select(o => ((ManagementBaseObject)o).Data.Clone()).ToArray();
            if (value is ManagementPath) value = ((ManagementPath)value).Path;
            p.Value = value;
            if (value != null && !(p.Type == "reference" && (value is string || value is string[])))
            {
                p.Type = Cim.TypeOf(value);
                p.IsArray = value is Array;
            }
        }

        /// <summary>Sets a value converted to the type the property already has (as a provider updating an instance).</summary>
        public void Update(Prop from)
        {
            Prop p = Find(from.Name);
            if (p == null || p.Type == null || from.Value == null) { Props.Remove(p); Props.Add(from.Clone()); return; }
            p.Value = Cim.Convert(from.Value, p.Type, p.IsArray);
        }

        public string Str(string name) { object v = this[name]; return v == null ? null : v.ToString(); }

        public Inst Clone()
        {
            Inst i = new Inst(ClassName);
            foreach (Prop p in Props) i.Props.Add(p.Clone());
            return i;
        }

        public bool IsA(string cls)
        {
            return string.IsNullOrEmpty(cls) || string.Equals(ClassName, cls, StringComparison.OrdinalIgnoreCase);
        }

        public IEnumerable<Prop> Keys { get { return Props.Where(p => p.Key).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase); } }

        /// <summary>Identity of the instance within its namespace: class and key values, case-insensitive.</summary>
        public string Id
        {
            get { return (ClassName + "." + string.Join(",", Keys.Select(k => k.Name + "=" + Cim.KeyText(k.Value)))).ToLowerInvariant(); }
        }

        public string Path
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (Ns != null) sb.Append("\\\\").Append(Ns.Host.Name).Append('\\').Append(Ns.Name).Append(':');
                sb.Append(ClassName);
                List<Prop> keys = Keys.ToList();
                for (int i = 0; i < keys.Count; i++)
                {
                    sb.Append(i == 0 ? '.' : ',').Append(keys[i].Name).Append('=');
                    object v = keys[i].Value;
                    if (v is string || v == null) sb.Append('"').Append(((string)v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                    else sb.Append(Cim.Text(v));
                }
                return sb.ToString();
            }
        }

        // ---- INSTANCE text (host files, GetText, embedded objects) ----

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
                Write(w);
            return sb.ToString();
        }

        public void Write(XmlWriter w)
        {
            w.WriteStartElement("INSTANCE");
            w.WriteAttributeString("CLASSNAME", ClassName);
            foreach (Prop p in Props)
            {
                w.WriteStartElement(p.IsArray ? "PROPERTY.ARRAY" : "PROPERTY");
                w.WriteAttributeString("NAME", p.Name);
                w.WriteAttributeString("TYPE", p.Type ?? "string");
                if (p.Key) w.WriteAttributeString("KEY", "true");
                if (p.Value != null)
                {
                    if (p.IsArray)
                    {
                        w.WriteStartElement("VALUE.ARRAY");
                        foreach (object o in (Array)p.Value) w.WriteElementString("VALUE", ValueText(o));
                        w.WriteEndElement();
                    }
                    else w.WriteElementString("VALUE", ValueText(p.Value));
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        static string ValueText(object o)
        {
            if (o is Inst) return ((Inst)o).ToXml();
            return Cim.Text(o);
        }

        public static Inst Parse(string text)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(text);
            XmlElement e = doc.DocumentElement.Name == "INSTANCE" ? doc.DocumentElement : (XmlElement)doc.DocumentElement.SelectSingleNode("//INSTANCE");
            return Parse(e);
        }

        public static Inst Parse(XmlElement e)
        {
            Inst inst = new Inst(e.GetAttribute("CLASSNAME"));
            foreach (XmlNode n in e.ChildNodes)
            {
                XmlElement pe = n as XmlElement;
                if (pe == null || !pe.Name.StartsWith("PROPERTY")) continue;
                Prop p = new Prop
                {
                    Name = pe.GetAttribute("NAME"),
                    Type = pe.HasAttribute("TYPE") ? pe.GetAttribute("TYPE") : "string",
                    IsArray = pe.Name == "PROPERTY.ARRAY",
                    Key = string.Equals(pe.GetAttribute("KEY"), "true", StringComparison.OrdinalIgnoreCase)
                };
                if (p.IsArray)
                {
                    XmlNode arr = pe.SelectSingleNode("VALUE.ARRAY");
                    if (arr != null)
                    {
                        List<string> texts = new List<string>();
                        foreach (XmlNode v in arr.SelectNodes("VALUE")) texts.Add(v.InnerText);
                        p.Value = Cim.FromTexts(texts, p.Type);
                    }
                }
                else
                {
                    XmlNode v = pe.SelectSingleNode("VALUE");
                    if (v != null) p.Value = Cim.FromText(v.InnerText, p.Type);
                }
                inst.Props.Add(p);
            }
            return inst;
        }
    }

    /// <summary>CIM types and their .NET values, as WMI maps them.</summary>
    internal static class Cim
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string TypeOf(object v)
        {
            Type t = v is Array ? v.GetType().GetElementType() : v == null ? null : v.GetType();
            return t == null ? "string" : TypeOfType(t);
        }

        /// <summary>CIM types and the .NET types WMI maps them to; any other CIM type (string, datetime, reference) is a string.</summary>
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) }, { "uint16", typeof(ushort) }, { "sint16", typeof(short) },
            { "uint32", typeof(uint) }, { "sint32", typeof(int) }, { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "real32", typeof(float) }, { "real64", typeof(double) }, { "boolean", typeof(bool) }, { "object", typeof(Inst) }
        };

        static string TypeOfType(Type t)
        {
            return Types.Where(p => p.Value == t).Select(p => p.Key).FirstOrDefault() ?? "string";
        }

        public static string Text(object v)
        {
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            if (v is IFormattable) return ((IFormattable)v).ToString(null, Inv);
            return v == null ? "" : v.ToString();
        }

        public static string KeyText(object v)
        {
            return v is string ? (string)v : Text(v);
        }

        public static object FromText(string s, string type)
        {
            Type t = ElementType(type);
            if (t == typeof(bool)) return string.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(Inst)) return Inst.Parse(s);
            return System.Convert.ChangeType(s, t, Inv);
        }

        public static object FromTexts(List<string> texts, string type)
        {
            Type et = ElementType(type);
            Array a = Array.CreateInstance(et, texts.Count);
            for (int i = 0; i < texts.Count; i++) a.SetValue(FromText(texts[i], type), i);
            return a;
        }

        static Type ElementType(string type)
        {
            Type t;
            return Types.TryGetValue(type ?? "string", out t) ? t : typeof(string);
        }

        /// <summary>Converts a value to a CIM type (scalar or array).</summary>
        public static object Convert(object v, string type, bool isArray)
        {
            if (v == null) return null;
            if (isArray)
            {
                Array src = v as Array ?? new[] { v };
                Array a = Array.CreateInstance(ElementType(type), src.Length);
                for (int i = 0; i < src.Length; i++) a.SetValue(Convert(src.GetValue(i), type, false), i);
                return a;
            }
            if (type == "object" || type == "reference" || v is Inst) return v;
            if (v is Array) v = ((Array)v).Length > 0 ? ((Array)v).GetValue(0) : null;
            return v == null ? null : FromText(Text(v), type);
        }
    }

    internal sealed class IscsiServer
    {
        public string Address;
        public List<KeyValuePair<string, uint[]>> Targets = new List<KeyValuePair<string, uint[]>>();
    }

    internal sealed class Host
    {
        public string Name, User, Password;
        public bool Local, Down;
        public readonly Dictionary<string, Ns> Namespaces = new Dictionary<string, Ns>(StringComparer.OrdinalIgnoreCase);
        public readonly List<IscsiServer> IscsiServers = new List<IscsiServer>();

        public Ns Namespace(string name)
        {
            Ns ns;
            return Namespaces.TryGetValue(name.Trim('\\'), out ns) ? ns : null;
        }

        public bool Answers(string server)
        {
            if (string.Equals(server, Name, StringComparison.OrdinalIgnoreCase)) return true;
            return Local && (server == "" || server == "." || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>One namespace of a host: its instances and the methods' state.</summary>
    internal sealed class Ns
    {
        public Host Host;
        public string Name;
        public readonly List<Inst> Items = new List<Inst>();

        public IEnumerable<Inst> OfClass(string cls) { return Items.Where(i => i.IsA(cls)).ToList(); }

        public Inst First(string cls) { return Items.FirstOrDefault(i => i.IsA(cls)); }

        /// <summary>Stores an instance, giving it keys like the host file's instances of its class, else InstanceID, else Name.</summary>
        public Inst Add(Inst inst)
        {
            inst.Ns = this;
            if (!inst.Props.Any(p => p.Key))
            {
                Inst model = Items.FirstOrDefault(i => i.IsA(inst.ClassName) && i.Props.Any(p => p.Key));
                IEnumerable<string> keys = model != null ? model.Keys.Select(k => k.Name)
                    : new[] { inst.Find("InstanceID") != null ? "InstanceID" : "Name" };
                foreach (string k in keys)
                {
                    if (inst.Find(k) == null) inst.Set(k, string.Equals(k, "CreationClassName", StringComparison.OrdinalIgnoreCase) ? inst.ClassName : Guid.NewGuid().ToString().ToUpperInvariant());
                    inst.Find(k).Key = true;
                }
            }
            Items.Add(inst);
            return inst;
        }

        public void Remove(Inst inst)
        {
            Items.Remove(inst);
        }

        /// <summary>Links two instances by an association instance.</summary>
        public Inst Link(string assocClass, string role1, Inst one, string role2, Inst two)
        {
            Inst a = new Inst(assocClass);
            a.Props.Add(new Prop { Name = role1, Type = "reference", Key = true, Value = one.Path });
            a.Props.Add(new Prop { Name = role2, Type = "reference", Key = true, Value = two.Path });
            return Add(a);
        }

        public Inst Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string id = WmiPath.Parse(path).Id;
            return Items.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>Every other end of the associations that point at this instance.</summary>
        public List<Inst> Related(Inst self, string relatedClass, string assocClass, string relatedRole, string thisRole, bool relationships)
        {
            string id = self.Id;
            List<Inst> result = new List<Inst>();
            foreach (Inst a in Items.ToList())
            {
                if (!string.IsNullOrEmpty(assocClass) && !a.IsA(assocClass)) continue;
                List<Prop> refs = a.Props.Where(p => p.Type == "reference" && p.Value is string).ToList();
                if (refs.Count < 2) continue;
                Prop mine = refs.FirstOrDefault(p => (string.IsNullOrEmpty(thisRole) || string.Equals(p.Name, thisRole, StringComparison.OrdinalIgnoreCase))
                    && WmiPath.Parse((string)p.Value).Id == id);
                if (mine == null) continue;
                if (relationships)
                {
                    if (!result.Contains(a)) result.Add(a);
                    continue;
                }
                foreach (Prop other in refs)
                {
                    if (other == mine) continue;
                    if (!string.IsNullOrEmpty(relatedRole) && !string.Equals(other.Name, relatedRole, StringComparison.OrdinalIgnoreCase)) continue;
                    Inst end = Resolve((string)other.Value);
                    if (end != null && end != self && end.IsA(relatedClass) && !result.Contains(end)) result.Add(end);
                }
            }
            return result;
        }

        public List<Inst> Query(string wql)
        {
            Wql q = Wql.Parse(wql);
            return Items.Where(i => i.IsA(q.Class) && q.Conditions.All(c => Wql.Matches(i[c.Key], c.Value))).ToList();
        }
    }

    internal sealed class WmiPath
    {
        public string Server, Namespace, Class;
        public List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();
        static readonly Dictionary<string, WmiPath> Cache = new Dictionary<string, WmiPath>();

        public string Id
        {
            get { return (Class + "." + string.Join(",", Keys.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + "=" + k.Value))).ToLowerInvariant(); }
        }

        public static WmiPath Parse(string path)
        {
            WmiPath p;
            if (Cache.TryGetValue(path, out p)) return p;
            p = new WmiPath();
            string rest = path;
            if (rest.StartsWith("\\\\") || rest.StartsWith("//"))
            {
                int s = rest.IndexOfAny(new[] { '\\', '/' }, 2);
                p.Server = s < 0 ? rest.Substring(2) : rest.Substring(2, s - 2);
                rest = s < 0 ? "" : rest.Substring(s + 1);
            }
            int colon = rest.IndexOf(':');
            int dot = rest.IndexOfAny(new[] { '.', '=' });
            if (colon >= 0 && (dot < 0 || colon < dot))
            {
                p.Namespace = rest.Substring(0, colon);
                rest = rest.Substring(colon + 1);
            }
            else if (p.Server != null)
            {
                p.Namespace = rest;
                rest = "";
            }
            dot = rest.IndexOf('.');
            p.Class = dot < 0 ? rest : rest.Substring(0, dot);
            if (dot >= 0)
            {
                int i = dot + 1;
                while (i < rest.Length)
                {
                    int eq = rest.IndexOf('=', i);
                    string name = rest.Substring(i, eq - i).Trim();
                    i = eq + 1;
                    StringBuilder v = new StringBuilder();
                    if (i < rest.Length && rest[i] == '"')
                    {
                        i++;
                        while (i < rest.Length && rest[i] != '"')
                        {
                            if (rest[i] == '\\' && i + 1 < rest.Length) i++;
                            v.Append(rest[i++]);
                        }
                        i++;
                    }
                    else
                        while (i < rest.Length && rest[i] != ',') v.Append(rest[i++]);
                    p.Keys.Add(new KeyValuePair<string, string>(name, v.ToString()));
                    if (i < rest.Length && rest[i] == ',') i++;
                }
            }
            Cache[path] = p;
            return p;
        }
    }

    internal sealed class Wql
    {
        public string Class;
        public List<KeyValuePair<string, object>> Conditions = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// This understands only `select * from Class`, optionally with `where Name = value`
        /// conditions joined by `and`. WQL in WMI also allows property lists, other comparison
        /// operators, OR and LIKE.
        /// </summary>
        public static Wql Parse(string text)
        {
            Match m = Regex.Match(text, @"^\s*select\s+\*\s+from\s+(\w+)\s*(?:where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            Wql q = new Wql { Class = m.Groups[1].Value };
            string where = m.Groups[2].Value;
            int i = 0;
            while (i < where.Length)
            {
                Match c = Regex.Match(where.Substring(i), @"^\s*(?:and\s+)?(\w+)\s*=\s*", RegexOptions.IgnoreCase);
                if (!c.Success) break;
                i += c.Length;
                object value;
                if (i < where.Length && where[i] == '\'' || i < where.Length && where[i] == '"')
                {
                    char quote = where[i++];
                    StringBuilder v = new StringBuilder();
                    while (i < where.Length && where[i] != quote)
                    {
                        if (where[i] == '\\' && i + 1 < where.Length) i++;
                        v.Append(where[i++]);
                    }
                    i++;
                    value = v.ToString();
                }
                else
                {
                    Match t = Regex.Match(where.Substring(i), @"^[^\s]+");
                    i += t.Length;
                    bool b;
                    value = bool.TryParse(t.Value, out b) ? (object)b : decimal.Parse(t.Value, CultureInfo.InvariantCulture);
                }
                q.Conditions.Add(new KeyValuePair<string, object>(c.Groups[1].Value, value));
            }
            return q;
        }

        public static bool Matches(object actual, object wanted)
        {
            if (actual == null) return false;
            if (wanted is bool) return actual is bool && (bool)actual == (bool)wanted;
            if (wanted is decimal)
            {
                decimal d;
                return decimal.TryParse(Cim.Text(actual), NumberStyles.Any, CultureInfo.InvariantCulture, out d) && d == (decimal)wanted;
            }
            return string.Equals(Cim.Text(actual), (string)wanted, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The hosts of the stand-in, loaded once per process and per folder.</summary>
    internal static class Repo
    {
        public static readonly object Sync = new object();
        static readonly Dictionary<string, List<Host>> Folders = new Dictionary<string, List<Host>>(StringComparer.Ordinal);

        public static string Folder
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("WMI_STANDIN_HOSTS");
                if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
                // CodeBase: the assembly's own folder, also when a test runner shadow-copies it
                return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Repo).Assembly.CodeBase).LocalPath), "hosts");
            }
        }

        public static List<Host> Hosts
        {
            get
            {
                string folder = Folder;
                List<Host> hosts;
                if (!Folders.TryGetValue(folder, out hosts))
                {
                    hosts = new List<Host>();
                    if (Directory.Exists(folder))
                        foreach (string f in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                            hosts.Add(Load(f));
                    Folders[folder] = hosts;
                }
                return hosts;
            }
        }

        public static Host Find(string server)
        {
            return Hosts.FirstOrDefault(h => h.Answers(server ?? ""));
        }

        static Host Load(string file)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            XmlElement e = doc.DocumentElement;
            Host h = new Host
            {
                Name = e.GetAttribute("NAME"),
                User = e.GetAttribute("USER"),
                Password = e.GetAttribute("PASSWORD"),
                Local = string.Equals(e.GetAttribute("LOCAL"), "true", StringComparison.OrdinalIgnoreCase)
            };
            foreach (XmlElement nse in e.SelectNodes("NAMESPACE"))
            {
                Ns ns = new Ns { Host = h, Name = nse.GetAttribute("NAME").Trim('\\') };
                h.Namespaces[ns.Name] = ns;
                foreach (XmlElement ie in nse.SelectNodes("INSTANCE")) ns.Add(Inst.Parse(ie));
            }
            foreach (XmlElement se in e.SelectNodes("ISCSISERVER"))
            {
                IscsiServer s = new IscsiServer { Address = se.GetAttribute("ADDRESS") };
                foreach (XmlElement te in se.SelectNodes("TARGET"))
                    s.Targets.Add(new KeyValuePair<string, uint[]>(te.GetAttribute("NODEADDRESS"),
                        te.GetAttribute("DISKS").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray()));
                h.IscsiServers.Add(s);
            }
            return h;
        }
    }
}
