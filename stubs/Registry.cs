// Stand-in for the Windows registry, compiled in only off Windows (see src/FixADataRegKey.csproj).
// Keys are folders under $REGISTRY_ROOT (HKEY_LOCAL_MACHINE); a key's security descriptor is
// SDDL text in the file security.sddl in its folder. Names match without regard to case. As on
// Windows, a handle allows only the rights it was opened with.
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(Environment.GetEnvironmentVariable("REGISTRY_ROOT"), RegistryRights.FullControl);
    }

    public sealed class RegistryKey
    {
        private readonly string path;
        private readonly RegistryRights rights;

        internal RegistryKey(string path, RegistryRights rights)
        {
            this.path = path;
            this.rights = rights;
        }

        private void Demand(RegistryRights needed)
        {
            if ((rights & needed) != needed)
                throw new UnauthorizedAccessException("Access to the registry key '" + path + "' is denied.");
        }

        private string SecurityFile
        {
            get { return Path.Combine(path, "security.sddl"); }
        }

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            return OpenSubKey(name, RegistryKeyPermissionCheck.Default, writable ? RegistryRights.ReadKey | RegistryRights.WriteKey : RegistryRights.ReadKey);
        }

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryRights rights)
        {
            string found = Directory.GetDirectories(path).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : new RegistryKey(found, rights);
        }

        public string[] GetSubKeyNames()
        {
            Demand(RegistryRights.EnumerateSubKeys);
            return Directory.GetDirectories(path).Select(Path.GetFileName).ToArray();
        }

        public RegistrySecurity GetAccessControl()
        {
            Demand(RegistryRights.ReadPermissions);
            RegistrySecurity security = new RegistrySecurity();
            if (File.Exists(SecurityFile))
                security.SetSecurityDescriptorSddlForm(File.ReadAllText(SecurityFile).Trim());
            return security;
        }

        public void Close()
        {
            // A folder needs no handle released.
        }

        public void SetAccessControl(RegistrySecurity security)
        {
            Demand(RegistryRights.ChangePermissions);
            File.WriteAllText(SecurityFile, security.GetSecurityDescriptorSddlForm(AccessControlSections.All));
        }
    }
}
