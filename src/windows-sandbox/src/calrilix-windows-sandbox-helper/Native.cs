/*
 * Defines the request types that carry a sandbox launch (executable, arguments, working directory,
 * root lists, network flag, environment and profile name) and AclGrant, which edits the access
 * control lists of files and directories. AclGrant.Add appends an explicit allow rule for a SID
 * and returns an object whose Dispose removes that same rule again, so a caller can scope a grant
 * with using. The two static Remove methods read a path's explicit allow rules, pick some by
 * identity, strip them and write the list back, returning how many were removed. Every
 * read-modify-write fetches only the Access section of the security descriptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalriLix.WindowsSandbox
{
    /// <summary>
    /// One environment variable as a name/value pair; both members are marked required, so a
    /// serialized entry missing either fails to deserialize.
    /// </summary>
    [DataContract]
    internal sealed class EnvironmentEntry
    {
        [DataMember(Name = "name", IsRequired = true)]
        public string Name;

        [DataMember(Name = "value", IsRequired = true)]
        public string Value;
    }

    /// <summary>
    /// Every member is marked required, so a request must carry all of them, even when a list is
    /// empty.
    /// </summary>
    [DataContract]
    internal sealed class SandboxRequest
    {
        [DataMember(Name = "executable", IsRequired = true)]
        public string Executable;

        [DataMember(Name = "arguments", IsRequired = true)]
        public string[] Arguments;

        [DataMember(Name = "cwd", IsRequired = true)]
        public string Cwd;

        [DataMember(Name = "readRoots", IsRequired = true)]
        public string[] ReadRoots;

        [DataMember(Name = "sharedReadRoots", IsRequired = true)]
        public string[] SharedReadRoots;

        [DataMember(Name = "repairableReadRoots", IsRequired = true)]
        public string[] RepairableReadRoots;

        [DataMember(Name = "writeRoots", IsRequired = true)]
        public string[] WriteRoots;

        [DataMember(Name = "networkAccess", IsRequired = true)]
        public bool NetworkAccess;

        [DataMember(Name = "environment", IsRequired = true)]
        public EnvironmentEntry[] Environment;

        [DataMember(Name = "profileName", IsRequired = true)]
        public string ProfileName;
    }

    /// <summary>
    /// Undo handle for one allow rule added by Add; holds only what Dispose needs to find and
    /// remove that rule.
    /// </summary>
    internal sealed class AclGrant : IDisposable
    {
        private readonly string path;
        private readonly FileSystemAccessRule rule;
        /// <summary>
        /// Chooses between the Directory and File ACL calls in Dispose, fixed at creation rather
        /// than rechecked.
        /// </summary>
        private readonly bool directory;

        private AclGrant(string path, FileSystemAccessRule rule, bool directory)
        {
            this.path = path;
            this.rule = rule;
            this.directory = directory;
        }

        /// <summary>
        /// Returns null when an equivalent explicit rule already exists, so nothing is added and
        /// there is nothing to undo; using a null result in a using block is harmless.
        /// </summary>
        public static AclGrant Add(
            string path,
            SecurityIdentifier sid,
            FileSystemRights rights,
            bool inherit)
        {
            bool isDir = Directory.Exists(path);
            // A path that is neither a directory nor a file is rejected before any ACL is read.
            if (!isDir && !File.Exists(path))
            {
                throw new FileNotFoundException("Sandbox ACL target does not exist", path);
            }

            // Inheritance flags are set only for a directory with inherit true, so files and
            // non-inheriting directories get a rule that covers the object alone; propagation is
            // always None.
            InheritanceFlags inheritance =
                isDir && inherit
                    ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                    : InheritanceFlags.None;
            PropagationFlags propagation = PropagationFlags.None;
            var rule = new FileSystemAccessRule(
                sid,
                rights,
                inheritance,
                propagation,
                AccessControlType.Allow);

            if (isDir)
            {
                DirectorySecurity security = Directory.GetAccessControl(
                    path,
                    AccessControlSections.Access);
                // The check uses the same inheritance and propagation values as the new rule, so
                // an existing rule with different flags does not count as equivalent.
                if (HasEquivalentExplicitRule(security, sid, rights, inheritance, propagation))
                {
                    return null;
                }
                security.AddAccessRule(rule);
                Directory.SetAccessControl(path, security);
            }
            else
            {
                FileSecurity security = File.GetAccessControl(
                    path,
                    AccessControlSections.Access);
                if (HasEquivalentExplicitRule(security, sid, rights, inheritance, propagation))
                {
                    return null;
                }
                security.AddAccessRule(rule);
                File.SetAccessControl(path, security);
            }
            return new AclGrant(path, rule, isDir);
        }

        /// <summary>
        /// Identities are matched against the SID string of each rule, because rules are read as
        /// SecurityIdentifier; inherited and deny rules are left alone.
        /// </summary>
        public static int RemoveExplicitAllowRules(
            string path,
            HashSet<string> identities)
        {
            bool isDir = Directory.Exists(path);
            FileSystemSecurity security = isDir
                ? (FileSystemSecurity)Directory.GetAccessControl(path, AccessControlSections.Access)
                : File.GetAccessControl(path, AccessControlSections.Access);
            var rules = security.GetAccessRules(
                    true,
                    false,
                    typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Where(rule =>
                    !rule.IsInherited &&
                    rule.AccessControlType == AccessControlType.Allow)
                .Where(rule => identities.Contains(rule.IdentityReference.Value))
                .ToList();
            foreach (FileSystemAccessRule rule in rules)
            {
                security.RemoveAccessRuleSpecific(rule);
            }
            // When nothing matched, the ACL is not written back at all.
            if (rules.Count == 0)
            {
                return 0;
            }
            if (isDir)
            {
                Directory.SetAccessControl(path, (DirectorySecurity)security);
            }
            else
            {
                File.SetAccessControl(path, (FileSecurity)security);
            }
            return rules.Count;
        }

        /// <summary>
        /// Removes explicit allow rules for every SID whose string starts with the given prefix,
        /// compared case-insensitively, except retainedIdentity; returns the count removed.
        /// </summary>
        public static int RemoveExplicitAppContainerAllowRulesExcept(
            string path,
            SecurityIdentifier retainedIdentity)
        {
            bool isDir = Directory.Exists(path);
            FileSystemSecurity security = isDir
                ? (FileSystemSecurity)Directory.GetAccessControl(path, AccessControlSections.Access)
                : File.GetAccessControl(path, AccessControlSections.Access);
            var rules = security.GetAccessRules(
                    true,
                    false,
                    typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Where(rule =>
                    !rule.IsInherited &&
                    rule.AccessControlType == AccessControlType.Allow)
                .Where(rule =>
                {
                    // A rule whose identity is not a SecurityIdentifier is kept.
                    var sid = rule.IdentityReference as SecurityIdentifier;
                    return sid != null &&
                        sid.Value.StartsWith(
                            "S-1-15-2-",
                            StringComparison.OrdinalIgnoreCase) &&
                        !sid.Equals(retainedIdentity);
                })
                .ToList();
            foreach (FileSystemAccessRule rule in rules)
            {
                security.RemoveAccessRuleSpecific(rule);
            }
            if (rules.Count == 0)
            {
                return 0;
            }
            if (isDir)
            {
                Directory.SetAccessControl(path, (DirectorySecurity)security);
            }
            else
            {
                File.SetAccessControl(path, (FileSecurity)security);
            }
            return rules.Count;
        }

        /// <summary>
        /// True when an explicit allow rule for the same SID with identical flags already grants
        /// every requested right. Example: an existing Modify rule covers a request for
        /// ReadAndExecute, because Modify contains all of its bits, so the AND equals the requested
        /// value.
        /// </summary>
        private static bool HasEquivalentExplicitRule(
            FileSystemSecurity security,
            SecurityIdentifier sid,
            FileSystemRights rights,
            InheritanceFlags inheritance,
            PropagationFlags propagation)
        {
            AuthorizationRuleCollection rules = security.GetAccessRules(
                true,
                false,
                typeof(SecurityIdentifier));
            foreach (AuthorizationRule authorizationRule in rules)
            {
                var rule = authorizationRule as FileSystemAccessRule;
                if (rule == null || rule.IsInherited ||
                    rule.AccessControlType != AccessControlType.Allow)
                {
                    continue;
                }
                var candidate = rule.IdentityReference as SecurityIdentifier;
                if (candidate == null ||
                    !candidate.Equals(sid) ||
                    rule.InheritanceFlags != inheritance ||
                    rule.PropagationFlags != propagation)
                {
                    continue;
                }
                // Partial overlap is not enough; a rule granting only some of the requested bits
                // is skipped.
                if ((rule.FileSystemRights & rights) != rights)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the stored rule from the path's current ACL and writes it back; a path that no
        /// longer exists, or no longer has the recorded kind, is skipped silently.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (directory && Directory.Exists(path))
                {
                    DirectorySecurity security = Directory.GetAccessControl(
                        path,
                        AccessControlSections.Access);
                    security.RemoveAccessRule(rule);
                    Directory.SetAccessControl(path, security);
                }
                else if (!directory && File.Exists(path))
                {
                    FileSecurity security = File.GetAccessControl(
                        path,
                        AccessControlSections.Access);
                    security.RemoveAccessRule(rule);
                    File.SetAccessControl(path, security);
                }
            }
            catch (Exception error)
            {
                // Any failure during cleanup is reported to standard error and swallowed, so
                // Dispose never throws and later handles still get disposed.
                Console.Error.WriteLine("[CalriLix Sandbox] ACL cleanup warning: " + error.Message);
            }
        }
    }
}
