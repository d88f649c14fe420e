/*
 * Copies the access rules of HKEY_LOCAL_MACHINE\SOFTWARE onto its AccessData subkey and every key
 * beneath it, unless AccessData already grants both SYSTEM and Administrators full control. Main
 * reads the SOFTWARE rules into shared static fields, which grantPermissions later adds to each
 * key, so those fields must be filled before any key is changed. Each key is opened with
 * permission rights only, given the rules, then reopened with full control, and its children are
 * walked depth first from that new handle.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace FixADataRegKey
{
    class Program
    {
        /// <summary>
        /// Filled once in Main and read by grantPermissions for every key it touches.
        /// </summary>
        private static RegistrySecurity softwareKeyPermissions;
        private static AuthorizationRuleCollection softwareKeyPermissionRuleSet;

        
        static void Main(string[] args)
        {

            RegistryKey software = Registry.LocalMachine.OpenSubKey("SOFTWARE", false);

            // Obtaining the permissions and access rules from the SOFTWARE key
            softwareKeyPermissions = software.GetAccessControl();
            // Both explicit and inherited rules are taken, so rules SOFTWARE inherits are added to
            // the target keys as explicit ones.
            softwareKeyPermissionRuleSet = softwareKeyPermissions.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
         
            // The key we actually want to give perms to.
            RegistryKey accessDataKey = software.OpenSubKey("AccessData", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.ReadPermissions);
            if (accessDataKey != null)
            {
                // A true result means the rights appear to be in place already, and the program
                // exits without changing anything.
                if (checkForAlreadyHasAdminSystemRights(accessDataKey))
                    // Check if this has been run before..if so, exit...
                    return;
                // The permission-only handle is closed; openSubKeyWithRights grants the rules and
                // hands back a handle reopened with full control.
                accessDataKey.Close();
                accessDataKey = openSubKeyWithRights(software, "Accessdata");

                // We have to do this for sub-folders of AccessData recursively
                recursivelyGivePermissions(accessDataKey);
            }

        }

        private static void recursivelyGivePermissions(RegistryKey key)
        {
            if (key == null)
                return;
            // Each child is granted its rules inside openSubKeyWithRights before its own children
            // are listed, so parents always change before their descendants.
            string[] subkeys = key.GetSubKeyNames();
            foreach (string subkey in subkeys)
            {
                // A null handle, from a missing key or a failure, ends recursion for that branch
                // only; its siblings are still processed.
                RegistryKey subKey = openSubKeyWithRights(key, subkey);
                recursivelyGivePermissions(subKey);
                if (subKey != null) subKey.Close();
            }
        }

        private static bool checkForAlreadyHasAdminSystemRights(RegistryKey key)
        {

            bool FoundSystemPermissions = false;
            bool FoundAdminPermissions = false;
            try
            {
                RegistrySecurity secObj = key.GetAccessControl();
                AuthorizationRuleCollection acrs =
                            secObj.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                foreach (RegistryAccessRule accessRule in acrs)
                {
                    string Username = accessRule.IdentityReference.Translate(typeof(System.Security.Principal.NTAccount)).Value;
                    // A rule counts as full control when both the ExecuteKey and WriteKey flags
                    // are set, so a rule with only ReadKey does not.
                    bool FullControl = (accessRule.RegistryRights.HasFlag(RegistryRights.ExecuteKey) && accessRule.RegistryRights.HasFlag(RegistryRights.WriteKey));

                    // Matching is by substring of the lowercased account name, so any account
                    // whose name contains "system" qualifies.
                    if (Username.ToLower().Contains("system") && FullControl == true) FoundSystemPermissions = true;
                    if (Username.ToLower().Contains("administrators") && FullControl == true) FoundAdminPermissions = true;
                    

                }

            }
            catch (Exception ex) {
                // Any failure, such as a SID that cannot be translated to an account name, yields
                // false, so the caller goes on to grant rights.
                System.Console.WriteLine("There was a problem while checking for admin/system rights --> " + ex.Message);
                return false;

            }

            return FoundAdminPermissions && FoundSystemPermissions;

        }

        private static RegistryKey openSubKeyWithRights(RegistryKey key, string subKeyName)
        {
            RegistryKey subKey = null;
            try
            {
                // Open the key with the rights to read and change its permissions first.
                subKey = key.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.ReadPermissions);
                if (subKey == null)
                {
                    // Key wasn't found
                    return null;
                }
                else
                {
                    grantPermissions(subKey);  //Rewrite the key's permissions with the proper desired rights.
                    subKey.Close();
                    // Reopening with FullControl succeeds only if the rules just written allow it;
                    // otherwise the catch block returns null.
                    subKey = key.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                        
                }
            }
            catch (Exception ex) {
                System.Console.WriteLine("There was a problem obtaining subkey from the registry:" + subKeyName + " --> " + ex.Message);
                subKey = null;
            }
            return subKey;
        }

        private static void grantPermissions(RegistryKey key)
        {
            RegistrySecurity keySecurity = key.GetAccessControl();
            // AddAccessRule merges each copied rule into the key's existing security; a rule that
            // throws is logged and skipped.
            foreach (RegistryAccessRule ar in softwareKeyPermissionRuleSet)
            {
                try
                {
                    keySecurity.AddAccessRule(ar);
                }
                catch (Exception ex) {
                    System.Console.WriteLine("There was a problem while adding Registry Access Rule:"+ex.Message);
                }
            }
            // All merged rules are written back to the key in one call, after the loop.
            key.SetAccessControl(keySecurity);

        }
    }
}
