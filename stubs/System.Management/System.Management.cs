// Stand-in for System.Management (WMI), which Mono does not implement. It answers the WQL
// queries of this suite from the machine's real state: Win32_Process (from /proc and
// /etc/passwd; uid 0 is NT AUTHORITY\SYSTEM, S-1-5-18, other users S-1-22-1-<uid>),
// Win32_UserProfile (from the registry's ProfileList) and Win32_Environment (from the user's
// Environment key). Any other class fails as WMI fails for an unknown class.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ObjectQuery
    {
        public string QueryString { get; set; }
        public ObjectQuery(string query) { QueryString = query; }
    }

    public class PropertyData
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        public void Dispose() { }

        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] =>
            Values.TryGetValue(propertyName, out var v) ? v : throw new ManagementException("Not found");

        public IEnumerable<PropertyData> Properties => Values.Select(p => new PropertyData { Name = p.Key, Value = p.Value });
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal int Uid = -1;

        /// <summary>
        /// Win32_Process methods: GetOwner fills { user, domain }, GetOwnerSid fills { sid }. 0 is
        /// success, 2 (access denied) when the owner is unknown.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            string user = Accounts.UserName(Uid);
            // An unknown owner returns 2 before the method name is checked. So a profile or
            // environment object, whose Uid stays -1, also gets 2 here, whereas WMI throws for a
            // method its class lacks.
            if (user == null) return 2u;
            if (methodName == "GetOwner")
            {
                args[0] = Uid == 0 ? "SYSTEM" : user;
                args[1] = Uid == 0 ? "NT AUTHORITY" : Environment.MachineName;
            }
            else if (methodName == "GetOwnerSid")
                args[0] = Accounts.Sid(Uid);
            else throw new ManagementException("Invalid method");
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }
        public ManagementObjectSearcher(ObjectQuery query) : this(query.QueryString) { }
        /// <summary>
        /// The scope argument is ignored and every query reads this machine, whereas
        /// System.Management runs the query in the WMI namespace that the scope names.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public ManagementObjectCollection Get()
        {
            // Only select … from Class with at most one where Name = value is understood. The
            // property named in the where clause is not checked, and the select list is not
            // applied. WMI accepts fuller WQL and returns only the selected properties.
            var m = Regex.Match(query, @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            string value = Regex.Replace(m.Groups[3].Value.Trim('\''), @"\\(.)", "$1");
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                // Without a where clause the value is empty and int.Parse throws FormatException,
                // whereas WMI returns every process.
                case "win32_process": return new ManagementObjectCollection(Processes.Get(int.Parse(value)));
                case "win32_userprofile": return new ManagementObjectCollection(UserData.Profile(value));
                case "win32_environment": return new ManagementObjectCollection(UserData.Environment(value));
                default: throw new ManagementException("Invalid class");
            }
        }

        public void Dispose() { }

        private static class Processes
        {
            public static List<ManagementObject> Get(int pid)
            {
                var result = new List<ManagementObject>();
                string dir = "/proc/" + pid;
                if (!Directory.Exists(dir)) return result;
                var mo = new ManagementObject();
                mo.Values["ProcessId"] = (uint)pid;
                mo.Values["Name"] = File.ReadAllText(dir + "/comm").Trim() + ".exe";
                mo.Values["CommandLine"] = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Trim();
                var uid = File.ReadAllLines(dir + "/status").First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                mo.Uid = int.Parse(uid);
                result.Add(mo);
                return result;
            }
        }

        private static class UserData
        {
            public static List<ManagementObject> Profile(string sid)
            {
                var result = new List<ManagementObject>();
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, false))
                {
                    if (key?.GetValue("ProfileImagePath") is object path)
                    {
                        var mo = new ManagementObject();
                        mo.Values["SID"] = sid;
                        mo.Values["LocalPath"] = path.ToString();
                        result.Add(mo);
                    }
                }
                return result;
            }

            public static List<ManagementObject> Environment(string userName)
            {
                var result = new List<ManagementObject>();
                string sid = Accounts.Sid(Accounts.Uid(userName));
                if (sid == null) return result;
                using (var key = Microsoft.Win32.Registry.Users.OpenSubKey(sid + @"\Environment", false))
                {
                    foreach (var name in key?.GetValueNames() ?? new string[0])
                    {
                        var mo = new ManagementObject();
                        mo.Values["UserName"] = userName;
                        mo.Values["Name"] = name;
                        mo.Values["VariableValue"] = key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                        result.Add(mo);
                    }
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Accounts of /etc/passwd under Windows names.
    /// </summary>
    internal static class Accounts
    {
        private static IEnumerable<string[]> Passwd() => File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).Where(f => f.Length > 2);

        public static string UserName(int uid) => Passwd().FirstOrDefault(f => f[2] == uid.ToString())?[0];

        /// <summary>
        /// "NT AUTHORITY\SYSTEM" is uid 0; "DOMAIN\user" is the user of that name; -1 if unknown.
        /// </summary>
        public static int Uid(string account)
        {
            if (account.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)) return 0;
            string user = account.Substring(account.IndexOf('\\') + 1);
            var entry = Passwd().FirstOrDefault(f => f[0] == user);
            return entry == null ? -1 : int.Parse(entry[2]);
        }

        public static string Sid(int uid) => uid < 0 ? null : uid == 0 ? "S-1-5-18" : "S-1-22-1-" + uid;
    }

    /// <summary>
    /// ToDateTime drops the UTC offset and gives an Unspecified Kind, whereas the library converts
    /// the value to local time using that offset.
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// A DMTF datetime: yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate) =>
            DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
    }
}
