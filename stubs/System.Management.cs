// Stands in, off Windows, for WMI and the Unified Write Filter's provider: one UWF_Filter and one
// UWF_Volume for C:, in memory.
using System.Collections.Generic;

namespace System.Management
{
    internal enum ManagementStatus { NotFound, AccessDenied }

    internal class ManagementException : Exception
    {
        public ManagementStatus ErrorCode;
    }

    internal class ObjectGetOptions { }

    internal class InvokeMethodOptions { }

    internal class ManagementBaseObject
    {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object GetPropertyValue(string name)
        {
            return Properties[name];
        }
    }

    internal class ManagementObject : ManagementBaseObject
    {
        // Each method sets one property of its class to one value.
        private static readonly Dictionary<string, (string, bool)> Methods = new Dictionary<string, (string, bool)>
        {
            ["Enable"] = ("NextEnabled", true), ["Disable"] = ("NextEnabled", false),
            ["EnableHORM"] = ("HORMEnabled", true), ["DisableHORM"] = ("HORMEnabled", false),
            ["CommitDisableLive"] = ("CurrentEnabled", false),
            ["Protect"] = ("Protected", true), ["Unprotect"] = ("Protected", false)
        };

        /// <summary>
        /// Sets one property from the table, ignoring inParameters and options, where the real call
        /// runs the provider's method.
        /// </summary>
        public void InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (!Methods.TryGetValue(methodName, out (string Property, bool Value) change) || !Properties.ContainsKey(change.Property))
            {
                throw new ManagementException { ErrorCode = ManagementStatus.NotFound };
            }
            Properties[change.Property] = change.Value;
        }
    }

    internal class ManagementClass
    {
        private static readonly Dictionary<string, ManagementObject> Instances = new Dictionary<string, ManagementObject>
        {
            ["UWF_Filter"] = new ManagementObject { Properties = { ["CurrentEnabled"] = false, ["NextEnabled"] = false, ["HORMEnabled"] = false } },
            ["UWF_Volume"] = new ManagementObject { Properties = { ["DriveLetter"] = "C:", ["CurrentSession"] = false, ["Protected"] = false } }
        };

        private readonly string className;

        /// <summary>
        /// Ignores scope and options and reads instances from one static table, unlike the real
        /// class, which connects to WMI in the given namespace.
        /// </summary>
        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (!Instances.ContainsKey(className))
            {
                throw new ManagementException { ErrorCode = ManagementStatus.NotFound };
            }
            return new ManagementObjectCollection { Instance = Instances[className] };
        }
    }

    // Every served class has one instance.
    internal class ManagementObjectCollection
    {
        internal ManagementObject Instance;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator { Current = Instance };
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private bool started;

            public ManagementBaseObject Current { get; internal set; }

            public bool MoveNext()
            {
                return !started && (started = true);
            }

            public void Dispose()
            {
            }
        }
    }
}
