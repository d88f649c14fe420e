// Stand-in for the Windows registry, compiled in only off Windows (see src/FixADataRegKey.csproj).
// Keys are folders under $REGISTRY_ROOT (HKEY_LOCAL_MACHINE); a key's security descriptor is
// SDDL text in the file security.sddl in its folder. Names match without regard to case.
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(Environment.GetEnvironmentVariable("REGISTRY_ROOT"));
    }

    public sealed class RegistryKey
    {
        private readonly string path;

        internal RegistryKey(string path)
        {
            this.path = path;
        }

        private string SecurityFile
        {
            get { return Path.Combine(path, "security.sddl"); }
        }

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string found = Directory.GetDirectories(path).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : new RegistryKey(found);
        }

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryRights rights)
        {
            return OpenSubKey(name, true);
        }

        public string[] GetSubKeyNames()
        {
            return Directory.GetDirectories(path).Select(Path.GetFileName).ToArray();
        }

        public RegistrySecurity GetAccessControl()
        {
            RegistrySecurity security = new RegistrySecurity();
            if (File.Exists(SecurityFile))
                security.SetSecurityDescriptorSddlForm(File.ReadAllText(SecurityFile).Trim());
            return security;
        }

        public void SetAccessControl(RegistrySecurity security)
        {
            File.WriteAllText(SecurityFile, security.GetSecurityDescriptorSddlForm(AccessControlSections.All));
        }
    }
}
