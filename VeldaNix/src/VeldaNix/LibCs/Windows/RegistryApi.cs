using System.Security.AccessControl;
using System.Security.Principal;

namespace VeldaNix.LibCs.Windows
{
    public static class RegistryApi
    {
        /// <summary>
        /// An access rule set that gives everyone full control of a key and its subkeys.
        /// </summary>
        public static RegistrySecurity FreeRegistrySecurityAccessRule()
        {
            RegistrySecurity security = new RegistrySecurity();
            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }
    }
}
