/*
 * Runs one executable inside a Windows AppContainer and returns its exit code, or 125 when the
 * helper itself fails. Main reads and validates a JSON request. It strips explicit allow rules
 * held by older per-agent profiles from the requested roots and grants ALL APPLICATION PACKAGES
 * read access on the shared runtime roots. It then creates or reuses the per-run AppContainer
 * profile and grants that profile's SID read or write access on the requested roots. Launch starts
 * the command suspended inside a kill-on-close job, resumes it and waits for it. Main's finally
 * disposes the collected grants in reverse order, deletes the profile and frees the native SID and
 * capability buffers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Principal;

namespace CalriLix.WindowsSandbox {
    internal static class Program {
        /// <summary>
        /// Standard-handle selectors passed to GetStdHandle for the child's stdin, stdout and
        /// stderr.
        /// </summary>
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_ERROR_HANDLE = -12;
        /// <summary>
        /// Serves as the infinite wait timeout and also as the (DWORD)-1 value that ResumeThread
        /// returns on failure.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_OBJECT_0 = 0;
        /// <summary>
        /// GetExitCodeProcess reports this value while a process is still running, so an exit code
        /// of 259 cannot be told apart from "not finished".
        /// </summary>
        private const uint STILL_ACTIVE = 259;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// Under HKCU, each subkey of this key is named by an AppContainer SID and carries a
        /// Moniker value; LegacyProfiles scans it.
        /// </summary>
        private const string AppContainerMappingsKey =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Mappings";
        /// <summary>
        /// Starts when the class initialises, so Trace timestamps are milliseconds since helper
        /// start.
        /// </summary>
        private static readonly Stopwatch diagnosticsClock = Stopwatch.StartNew();
        /// <summary>
        /// Well-known ALL APPLICATION PACKAGES group; shared runtime roots are granted to it rather
        /// than to one run's SID, so every AppContainer can read them.
        /// </summary>
        private static readonly SecurityIdentifier AllApplicationPackagesSid =
            new SecurityIdentifier("S-1-15-2-1");

        /// <summary>
        /// One AppContainer mapping whose moniker matches the older per-agent naming pattern,
        /// holding the moniker and the SID string taken from the registry subkey name.
        /// </summary>
        private sealed class LegacyProfile {
            internal string Name;
            internal string Sid;
        }

        /// <summary>
        /// Returns the number of characters written without the terminator, the required size
        /// including the terminator if the buffer is too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode, EntryPoint="GetShortPathNameW")]
        private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint length);

        /// <summary>
        /// Writes to stderr only when CALRILIX_SANDBOX_DIAGNOSTICS is exactly "1"; any other value,
        /// or none, makes this a no-op.
        /// </summary>
        private static void Trace(string message) {
            if (Environment.GetEnvironmentVariable("CALRILIX_SANDBOX_DIAGNOSTICS") == "1") {
                Console.Error.WriteLine("[CalriLix Sandbox +" + diagnosticsClock.ElapsedMilliseconds + "ms] " + message);
            }
        }

        /// <summary>
        /// Appends the native error code for Win32Exception so launch failures show the underlying
        /// Win32 error, not just its text.
        /// </summary>
        private static string Describe(Exception error) {
            Win32Exception win32 = error as Win32Exception;
            if (win32 != null) {
                return error.Message + " (Win32 " + win32.NativeErrorCode + ")";
            }
            return error.Message;
        }

        /// <summary>
        /// Converts a canonical path into the form passed as CreateProcessW's working directory.
        /// For example, \\?\UNC\srv\share\dir becomes \\srv\share\dir and \\?\C:\dir becomes
        /// C:\dir. Paths of 258 characters or fewer are returned as is.
        /// </summary>
        private static string ProcessWorkingDirectory(string canonicalPath) {
            string directory = canonicalPath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
                ? @"\\" + canonicalPath.Substring(8)
                : canonicalPath.StartsWith(@"\\?\", StringComparison.Ordinal) ? canonicalPath.Substring(4) : canonicalPath;
            if (directory.Length <= 258) return directory;

            // Resolve an existing Windows 8.3 alias only for the process working
            // directory; policy grants and the sandbox itself continue to use
            // canonical paths.
            StringBuilder shortPath = new StringBuilder(32768);
            // The long-path-prefixed canonical form is queried, and the prefix is stripped again
            // from the result below.
            uint written = GetShortPathNameW(canonicalPath, shortPath, (uint)shortPath.Capacity);
            // Zero means failure, for example when the volume does not expose 8.3 names for this
            // path.
            if (written == 0) {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Working directory short-path resolution failed");
            }
            string resolved = shortPath.ToString();
            if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) {
                resolved = @"\\" + resolved.Substring(8);
            } else if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) {
                resolved = resolved.Substring(4);
            }
            // A return at or above capacity means the buffer was too small. A result still longer
            // than 258 means the short alias does not bring the path under the limit, so both
            // cases are rejected rather than passing a truncated or overlong directory.
            if (written >= shortPath.Capacity || resolved.Length > 258) {
                throw new InvalidDataException("Working directory exceeds the Windows process path limit and has no usable short name");
            }
            return resolved;
        }

        /// <summary>
        /// Turns a rooted request path into its full, existing form. Relative or blank input
        /// throws, GetFullPath resolves . and .. segments, and paths of 248 or more characters
        /// receive the \\?\ or \\?\UNC\ prefix so later file and ACL calls can reach them. For
        /// example, \\srv\share\deep\... becomes \\?\UNC\srv\share\deep\....
        /// </summary>
        private static string CanonicalExistingPath(string value) {
            if (String.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) {
                throw new InvalidDataException("Sandbox paths must be absolute");
            }

            string path = Path.GetFullPath(value);
            if (path.Length >= 248 && !path.StartsWith(@"\\?\", StringComparison.Ordinal)) {
                path = path.StartsWith(@"\\", StringComparison.Ordinal)
                    ? @"\\?\UNC\" + path.Substring(2)
                    : @"\\?\" + path;
            }

            // Existence is checked here, but whether the path is a file or a directory is left to
            // the caller.
            if (!Directory.Exists(path) && !File.Exists(path)) {
                throw new FileNotFoundException("Sandbox path does not exist", path);
            }
            // Trailing separators are trimmed after the existence check, so "C:\x\" and "C:\x"
            // yield the same string and collapse in the Distinct calls below.
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Deserializes the request and normalises it in place. Every path is canonicalised, so any
        /// missing path fails validation, and missing lists become empty arrays.
        /// </summary>
        private static SandboxRequest ReadRequest(string requestPath) {
            using (FileStream stream = File.OpenRead(requestPath)) {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SandboxRequest));
                SandboxRequest request = serializer.ReadObject(stream) as SandboxRequest;
                if (request == null) throw new InvalidDataException("Invalid sandbox request");
                request.Executable = CanonicalExistingPath(request.Executable);
                request.Cwd = CanonicalExistingPath(request.Cwd);
                // These checks run after canonicalisation, which accepts either kind of path, to
                // make sure the executable is a file and Cwd is a directory.
                if (!File.Exists(request.Executable)) throw new FileNotFoundException("Executable not found", request.Executable);
                if (!Directory.Exists(request.Cwd)) throw new DirectoryNotFoundException(request.Cwd);
                request.Arguments = request.Arguments ?? new string[0];
                // Each root list is canonicalised and then deduplicated case-insensitively, so a
                // root given twice with different casing or a trailing slash is granted once.
                request.ReadRoots = (request.ReadRoots ?? new string[0]).Select(CanonicalExistingPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                request.SharedReadRoots = (request.SharedReadRoots ?? new string[0]).Select(CanonicalExistingPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                request.RepairableReadRoots = (request.RepairableReadRoots ?? new string[0]).Select(CanonicalExistingPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                request.WriteRoots = (request.WriteRoots ?? new string[0]).Select(CanonicalExistingPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Repairable roots must be a subset of the shared roots, because
                // PrepareSharedRuntimeRoots only repairs roots it is already iterating as shared
                // ones.
                HashSet<string> sharedReadRoots = new HashSet<string>(request.SharedReadRoots, StringComparer.OrdinalIgnoreCase);
                if (request.RepairableReadRoots.Any(path => !sharedReadRoots.Contains(path))) {
                    throw new InvalidDataException("Repairable Runtime roots must also be shared read roots");
                }
                request.Environment = request.Environment ?? new EnvironmentEntry[0];
                // Per-run names carry ".run." before the 32 lowercase hex digits. The legacy
                // pattern in LegacyProfiles has no such segment, so a current run profile is never
                // treated as a legacy one.
                if (String.IsNullOrEmpty(request.ProfileName) ||
                    !Regex.IsMatch(request.ProfileName, @"^ai\.calrilix\.agent\.run\.[a-f0-9]{32}$")) {
                    throw new InvalidDataException("Invalid sandbox profile name");
                }
                return request;
            }
        }

        /// <summary>
        /// Collects mapped AppContainers whose moniker matches the older ai.calrilix.agent.&lt;32
        /// hex&gt; form. A missing Mappings key yields an empty list, and subkeys without a string
        /// Moniker are skipped.
        /// </summary>
        private static List<LegacyProfile> LegacyProfiles() {
            List<LegacyProfile> profiles = new List<LegacyProfile>();
            using (RegistryKey mappings = Registry.CurrentUser.OpenSubKey(AppContainerMappingsKey, false)) {
                if (mappings == null) return profiles;
                foreach (string sid in mappings.GetSubKeyNames()) {
                    using (RegistryKey key = mappings.OpenSubKey(sid, false)) {
                        string moniker = key == null ? null : key.GetValue("Moniker") as string;
                        if (moniker != null &&
                            Regex.IsMatch(moniker, @"^ai\.calrilix\.agent\.[a-f0-9]{32}$")) {
                            profiles.Add(new LegacyProfile {
                                Name = moniker,
                                Sid = sid
                            });
                        }
                    }
                }
            }
            return profiles;
        }

        /// <summary>
        /// Prepares each shared read root for every AppContainer. On repairable roots, explicit
        /// AppContainer allow rules other than ALL APPLICATION PACKAGES are removed first. Allow
        /// rules for legacy SIDs are then removed, and a read grant to ALL APPLICATION PACKAGES is
        /// added.
        /// </summary>
        private static void PrepareSharedRuntimeRoots(
            SandboxRequest request,
            List<LegacyProfile> legacyProfiles) {
            FileSystemRights readAccess = FileSystemRights.ReadData |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.ExecuteFile |
                FileSystemRights.ReadAttributes |
                FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize;
            HashSet<string> legacySids = new HashSet<string>(
                legacyProfiles.Select(profile => profile.Sid),
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> repairableRoots = new HashSet<string>(
                request.RepairableReadRoots,
                StringComparer.OrdinalIgnoreCase);

            foreach (string root in request.SharedReadRoots) {
                Trace("shared runtime grant start: " + root);
                int removedRules = 0;
                try {
                    if (repairableRoots.Contains(root)) {
                        removedRules = AclGrant.RemoveExplicitAppContainerAllowRulesExcept(
                            root,
                            AllApplicationPackagesSid);
                    }
                    if (legacySids.Count > 0) {
                        removedRules += AclGrant.RemoveExplicitAllowRules(root, legacySids);
                    }
                    // The AclGrant returned here is not stored, so unlike the per-run grants in
                    // GrantFilesystem it is not disposed in Main's finally.
                    AclGrant.Add(root, AllApplicationPackagesSid, readAccess, true);
                } catch (UnauthorizedAccessException) {
                }
                Trace(
                    "shared runtime grant complete: " +
                    root +
                    "; legacy rules removed: " +
                    removedRules);
            }
        }

        /// <summary>
        /// Strips legacy SIDs' explicit allow rules from every read and write root and returns the
        /// total count removed. It returns 0 at once when no legacy profiles exist, so no ACL is
        /// touched.
        /// </summary>
        private static int RemoveLegacyDynamicRules(
            SandboxRequest request,
            List<LegacyProfile> legacyProfiles) {
            HashSet<string> legacySids = new HashSet<string>(
                legacyProfiles.Select(profile => profile.Sid),
                StringComparer.OrdinalIgnoreCase);
            if (legacySids.Count == 0) return 0;
            int removedRules = 0;
            foreach (string root in request.ReadRoots.Concat(request.WriteRoots).Distinct(StringComparer.OrdinalIgnoreCase)) {
                try {
                    // A root this process cannot modify is skipped rather than failing the run.
                    removedRules += AclGrant.RemoveExplicitAllowRules(root, legacySids);
                } catch (UnauthorizedAccessException) {
                }
            }
            return removedRules;
        }

        /// <summary>
        /// Quotes one argument for the usual Windows command-line parsing rules. Backslashes are
        /// doubled only before a quote or the closing quote, and each embedded quote gets one more
        /// escaping backslash. For example, a"b becomes "a\"b", C:\dir\ with a space becomes "C:\my
        /// dir\\", and the empty string becomes "".
        /// </summary>
        private static string QuoteArgument(string argument) {
            // Non-empty arguments with no whitespace or quotes are returned unchanged, including
            // any backslashes they contain.
            if (argument.Length > 0 && argument.All(c => !Char.IsWhiteSpace(c) && c != '"')) return argument;
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in argument) {
                if (ch == '\\') {
                    backslashes++;
                } else if (ch == '"') {
                    // n pending backslashes before a quote become 2n+1 here, so the parser reads n
                    // literal backslashes followed by a literal quote.
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                    backslashes = 0;
                } else {
                    quoted.Append('\\', backslashes);
                    quoted.Append(ch);
                    backslashes = 0;
                }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Builds a Unicode environment block for CREATE_UNICODE_ENVIRONMENT. Entries are sorted
        /// case-insensitively by name and joined as Name=Value with NUL separators and a final
        /// double NUL. For example, B=2 and a=1 give "a=1\0B=2\0\0". The caller owns the returned
        /// HGLOBAL and must free it.
        /// </summary>
        private static IntPtr BuildEnvironmentBlock(EnvironmentEntry[] entries) {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> lines = new List<string>();
            foreach (EnvironmentEntry entry in entries.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)) {
                // Names of the form =C: hold per-drive working directories and are the one allowed
                // case of a name containing '='.
                bool driveWorkingDirectory = entry != null &&
                    Regex.IsMatch(entry.Name ?? "", @"^=[A-Za-z]:$");
                if (entry == null || String.IsNullOrEmpty(entry.Name) ||
                    (!driveWorkingDirectory && entry.Name.Contains("=")) ||
                    entry.Name.Contains("\0")) {
                    throw new InvalidDataException("Invalid environment name");
                }
                if (entry.Value == null || entry.Value.Contains("\0")) {
                    throw new InvalidDataException("Invalid environment value");
                }
                // Duplicates are detected case-insensitively, so PATH and Path together are
                // rejected rather than one silently winning.
                if (!names.Add(entry.Name)) {
                    throw new InvalidDataException("Duplicate environment name: " + entry.Name);
                }
                lines.Add(entry.Name + "=" + entry.Value);
            }
            String block = String.Join("\0", lines.ToArray()) + "\0\0";
            return Marshal.StringToHGlobalUni(block);
        }

        /// <summary>
        /// Creates the Internet client capability SID in an HGLOBAL that the caller frees with
        /// FreeHGlobal.
        /// </summary>
        private static IntPtr CreateInternetCapabilitySid() {
            uint length = 0;
            // The first call passes no buffer only to learn the size. It must fail with the
            // insufficient-buffer error (122) and set length, and anything else is treated as
            // failure.
            NativeMethods.CreateWellKnownSid(85, IntPtr.Zero, IntPtr.Zero, ref length);
            if (length == 0 || Marshal.GetLastWin32Error() != 122) {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to size Internet capability SID");
            }
            IntPtr sid = Marshal.AllocHGlobal((int)length);
            if (!NativeMethods.CreateWellKnownSid(85, IntPtr.Zero, sid, ref length)) {
                int error = Marshal.GetLastWin32Error();
                // The buffer is freed here because the caller never receives the pointer on this
                // path.
                Marshal.FreeHGlobal(sid);
                throw new Win32Exception(error, "Unable to create Internet capability SID");
            }
            return sid;
        }

        /// <summary>
        /// Grants the run's AppContainer SID access on each distinct read or write root. A root
        /// listed in both gets write access, since write roots take precedence. Each non-null grant
        /// is appended to the caller's list as soon as it exists, so Main can dispose the earlier
        /// grants even if a later root throws.
        /// </summary>
        private static void GrantFilesystem(
            SandboxRequest request,
            SecurityIdentifier sid,
            List<AclGrant> grants) {
            FileSystemRights readAccess = FileSystemRights.ReadData |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.ExecuteFile |
                FileSystemRights.ReadAttributes |
                FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize;
            // Write roots also receive read, execute and delete rights, so the sandboxed command
            // can create, modify and remove entries there.
            FileSystemRights allWriteAccess = FileSystemRights.ReadData |
                FileSystemRights.WriteData |
                FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ExecuteFile |
                FileSystemRights.ReadAttributes |
                FileSystemRights.WriteAttributes |
                FileSystemRights.Delete |
                FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize;
            HashSet<string> writeRoots = new HashSet<string>(request.WriteRoots, StringComparer.OrdinalIgnoreCase);

            foreach (string root in request.ReadRoots.Concat(request.WriteRoots).Distinct(StringComparer.OrdinalIgnoreCase)) {
                Trace("grant start: " + root);
                try {
                    AclGrant grant = AclGrant.Add(root, sid,
                        writeRoots.Contains(root) ? allWriteAccess : readAccess, true);
                    if (grant != null) grants.Add(grant);
                } catch (UnauthorizedAccessException) {
                    // Access denied is tolerated for read-only roots but rethrown for write roots,
                    // because a command without its write root cannot do its job.
                    if (writeRoots.Contains(root)) throw;
                }
                Trace("grant complete: " + root);
            }
        }

        /// <summary>
        /// Returns a job whose processes are all terminated when its last handle is closed. The
        /// caller owns the handle. If configuring the job fails, the handle is closed here, and the
        /// marshalled structure buffer is freed on both paths.
        /// </summary>
        private static IntPtr CreateKillOnCloseJob() {
            IntPtr job = NativeMethods.CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateJobObject failed");

            NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION info = new NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
            info.BasicLimitInformation.LimitFlags = NativeMethods.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
            int length = Marshal.SizeOf(typeof(NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
            IntPtr infoPointer = Marshal.AllocHGlobal(length);
            try {
                Marshal.StructureToPtr(info, infoPointer, false);
                if (!NativeMethods.SetInformationJobObject(job,
                    NativeMethods.JOBOBJECTINFOCLASS_JOBOBJECT_EXTENDED_LIMIT_INFORMATION,
                    infoPointer, (uint)length)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "SetInformationJobObject failed");
                }
                return job;
            } catch {
                NativeMethods.CloseHandle(job);
                throw;
            } finally {
                Marshal.FreeHGlobal(infoPointer);
            }
        }

        /// <summary>
        /// Starts the request's executable in the AppContainer described by appContainerSid and
        /// blocks until it exits, returning its exit code. Each native buffer is tracked in a local
        /// that starts at IntPtr.Zero, so the outer finally frees exactly what was allocated before
        /// any failure.
        /// </summary>
        private static int Launch(SandboxRequest request, IntPtr appContainerSid) {
            IntPtr attributes = IntPtr.Zero;
            IntPtr capabilities = IntPtr.Zero;
            IntPtr securityCapabilities = IntPtr.Zero;
            IntPtr capabilitySid = IntPtr.Zero;
            IntPtr inheritedHandles = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            IntPtr job = IntPtr.Zero;
            NativeMethods.PROCESS_INFORMATION processInformation = new NativeMethods.PROCESS_INFORMATION();
            try {
                IntPtr size = IntPtr.Zero;
                // This sizing call is expected to fail. It only reports the buffer size needed for
                // the two attributes set below: security capabilities and the handle list.
                NativeMethods.InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref size);
                attributes = Marshal.AllocHGlobal(size);
                if (!NativeMethods.InitializeProcThreadAttributeList(attributes, 2, 0, ref size)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "InitializeProcThreadAttributeList failed");
                }

                NativeMethods.SECURITY_CAPABILITIES capabilitiesInfo = new NativeMethods.SECURITY_CAPABILITIES();
                capabilitiesInfo.AppContainerSid = appContainerSid;
                // The Internet capability is attached to the process only when the request asks
                // for network access. This SID buffer is separate from the one Main passes to
                // profile creation.
                if (request.NetworkAccess) {
                    capabilitySid = CreateInternetCapabilitySid();
                    NativeMethods.SID_AND_ATTRIBUTES capability = new NativeMethods.SID_AND_ATTRIBUTES();
                    capability.Sid = capabilitySid;
                    capability.Attributes = NativeMethods.SE_GROUP_ENABLED;
                    capabilities = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SID_AND_ATTRIBUTES)));
                    Marshal.StructureToPtr(capability, capabilities, false);
                    capabilitiesInfo.Capabilities = capabilities;
                    capabilitiesInfo.CapabilityCount = 1;
                }
                securityCapabilities = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SECURITY_CAPABILITIES)));
                Marshal.StructureToPtr(capabilitiesInfo, securityCapabilities, false);
                if (!NativeMethods.UpdateProcThreadAttribute(attributes, 0,
                    new IntPtr(NativeMethods.PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES),
                    securityCapabilities, new IntPtr(Marshal.SizeOf(typeof(NativeMethods.SECURITY_CAPABILITIES))), IntPtr.Zero, IntPtr.Zero)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to apply AppContainer capabilities");
                }

                IntPtr standardInput = NativeMethods.GetStdHandle(STD_INPUT_HANDLE);
                IntPtr standardOutput = NativeMethods.GetStdHandle(STD_OUTPUT_HANDLE);
                IntPtr standardError = NativeMethods.GetStdHandle(STD_ERROR_HANDLE);
                // Null and INVALID_HANDLE_VALUE entries are dropped, and Distinct removes repeats,
                // for example when stdout and stderr share one console handle.
                IntPtr[] handles = new[] { standardInput, standardOutput, standardError }
                    .Where(handle => handle != IntPtr.Zero && handle != new IntPtr(-1)).Distinct().ToArray();
                foreach (IntPtr handle in handles) {
                    // Handles in a PROC_THREAD_ATTRIBUTE_HANDLE_LIST must be inheritable. That
                    // list limits inheritance to these standard handles even though CreateProcessW
                    // is called with inheritance enabled.
                    if (!NativeMethods.SetHandleInformation(handle,
                        NativeMethods.HANDLE_FLAG_INHERIT, NativeMethods.HANDLE_FLAG_INHERIT)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to mark standard handle inheritable");
                    }
                }
                inheritedHandles = Marshal.AllocHGlobal(IntPtr.Size * handles.Length);
                Marshal.Copy(handles, 0, inheritedHandles, handles.Length);
                if (!NativeMethods.UpdateProcThreadAttribute(attributes, 0,
                    new IntPtr(NativeMethods.PROC_THREAD_ATTRIBUTE_HANDLE_LIST), inheritedHandles,
                    new IntPtr(IntPtr.Size * handles.Length), IntPtr.Zero, IntPtr.Zero)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to apply inherited handle allowlist");
                }

                NativeMethods.STARTUPINFOEX startupInfo = new NativeMethods.STARTUPINFOEX();
                startupInfo.StartupInfo.cb = Marshal.SizeOf(typeof(NativeMethods.STARTUPINFOEX));
                startupInfo.StartupInfo.dwFlags = NativeMethods.STARTF_USESTDHANDLES;
                startupInfo.StartupInfo.hStdInput = standardInput;
                startupInfo.StartupInfo.hStdOutput = standardOutput;
                startupInfo.StartupInfo.hStdError = standardError;
                startupInfo.lpAttributeList = attributes;

                // The executable path is quoted with the same rules as the arguments, so a path
                // containing spaces stays a single first token.
                string commandLine = QuoteArgument(request.Executable) + (request.Arguments.Length == 0 ? ""
                    : " " + String.Join(" ", request.Arguments.Select(QuoteArgument)));
                environment = BuildEnvironmentBlock(request.Environment);
                job = CreateKillOnCloseJob();
                uint flags = NativeMethods.CREATE_UNICODE_ENVIRONMENT |
                    NativeMethods.CREATE_SUSPENDED | NativeMethods.EXTENDED_STARTUPINFO_PRESENT |
                    CREATE_NO_WINDOW;
                // The command line goes in a StringBuilder because CreateProcessW may write into
                // that buffer.
                if (!NativeMethods.CreateProcessW(
                    request.Executable,
                    new StringBuilder(commandLine),
                    IntPtr.Zero, IntPtr.Zero, true, flags, environment,
                    ProcessWorkingDirectory(request.Cwd), ref startupInfo, out processInformation)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessW failed");
                }

                try {
                    // The process starts suspended and joins the job before its thread runs, so
                    // any child it spawns is also in the job.
                    if (!NativeMethods.AssignProcessToJobObject(job, processInformation.hProcess)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "AssignProcessToJobObject failed");
                    }
                    if (NativeMethods.ResumeThread(processInformation.hThread) == INFINITE) {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "ResumeThread failed");
                    }
                    if (NativeMethods.WaitForSingleObject(processInformation.hProcess, INFINITE) != WAIT_OBJECT_0) {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "WaitForSingleObject failed");
                    }
                    uint exitCode;
                    // A reported STILL_ACTIVE after the wait is treated as failure, because 259 is
                    // ambiguous.
                    if (!NativeMethods.GetExitCodeProcess(processInformation.hProcess, out exitCode) || exitCode == STILL_ACTIVE) {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "GetExitCodeProcess failed");
                    }
                    // The unsigned code is reinterpreted as int, so 0xC0000005 is returned as
                    // -1073741819.
                    return (int)exitCode;
                } finally {
                    NativeMethods.CloseHandle(processInformation.hThread);
                    NativeMethods.CloseHandle(processInformation.hProcess);
                }
            } finally {
                // Closing the job handle ends any process still in the kill-on-close job, such as
                // children that outlived the main process.
                if (job != IntPtr.Zero) NativeMethods.CloseHandle(job);
                if (environment != IntPtr.Zero) Marshal.FreeHGlobal(environment);
                if (inheritedHandles != IntPtr.Zero) Marshal.FreeHGlobal(inheritedHandles);
                if (securityCapabilities != IntPtr.Zero) Marshal.FreeHGlobal(securityCapabilities);
                if (capabilities != IntPtr.Zero) Marshal.FreeHGlobal(capabilities);
                if (capabilitySid != IntPtr.Zero) Marshal.FreeHGlobal(capabilitySid);
                if (attributes != IntPtr.Zero) {
                    // The attribute list is deleted before its memory is freed.
                    NativeMethods.DeleteProcThreadAttributeList(attributes);
                    Marshal.FreeHGlobal(attributes);
                }
            }
        }

        public static int Main(String[] args) {
            // Paths arrive already canonicalized. Do not reinterpret those
            // absolute paths through the legacy MAX_PATH compatibility check;
            // deep generated project/preview Runtime files need their long path.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);

            // A usage error returns the same 125 that the catch below returns for any helper
            // failure.
            if (args.Length != 2 || args[0] != "--request") {
                Console.Error.WriteLine("Usage: calrilix-windows-sandbox-helper.exe --request <request.json>");
                return 125;
            }

            String profileName = null;
            bool profileCreated = false;
            IntPtr sidPointer = IntPtr.Zero;
            IntPtr internetSid = IntPtr.Zero;
            IntPtr capability = IntPtr.Zero;
            List<AclGrant> grants = new List<AclGrant>();
            List<LegacyProfile> legacyProfiles = new List<LegacyProfile>();
            try {
                SandboxRequest request;
                try { request = ReadRequest(args[1]); }
                catch (Exception error) { throw new Exception("request validation failed: " + error.Message, error); }
                Trace("request validated");
                profileName = request.ProfileName;
                // Legacy cleanup and shared-root preparation run before the per-run profile
                // exists, so their failures leave no profile behind.
                legacyProfiles = LegacyProfiles();
                PrepareSharedRuntimeRoots(request, legacyProfiles);
                Trace("legacy dynamic rules removed: " + RemoveLegacyDynamicRules(request, legacyProfiles));

                // This capability buffer is only for profile creation; Launch builds its own copy
                // for the process attributes.
                if (request.NetworkAccess) {
                    internetSid = CreateInternetCapabilitySid();
                    NativeMethods.SID_AND_ATTRIBUTES networkCapability = new NativeMethods.SID_AND_ATTRIBUTES();
                    networkCapability.Sid = internetSid;
                    networkCapability.Attributes = NativeMethods.SE_GROUP_ENABLED;
                    capability = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SID_AND_ATTRIBUTES)));
                    Marshal.StructureToPtr(networkCapability, capability, false);
                }
                int hresult = NativeMethods.CreateAppContainerProfile(
                    profileName, "CalriLix Agent Sandbox", "Least-privilege sandbox for a CalriLix Agent command",
                    capability, (uint)(request.NetworkAccess ? 1 : 0), out sidPointer);
                Trace("profile resolved");
                // The flag is set before the HRESULT is checked, so the finally tries to delete
                // the profile after any outcome of the create call, including reuse of an existing
                // profile with this name.
                profileCreated = true;
                if (hresult < 0) {
                    // Only the already-exists HRESULT falls through. In that case the SID is
                    // derived from the name instead of being returned by creation.
                    if (hresult != unchecked((int)0x800700B7)) {
                        throw new Exception("CreateAppContainerProfile failed with HRESULT 0x" + hresult.ToString("x8"));
                    }
                    hresult = NativeMethods.DeriveAppContainerSidFromAppContainerName(profileName, out sidPointer);
                    if (hresult < 0) throw new Exception("DeriveAppContainerSid failed with HRESULT 0x" + hresult.ToString("x8"));
                }
                SecurityIdentifier sid;
                try { sid = new SecurityIdentifier(sidPointer); }
                catch (Exception error) { throw new Exception("AppContainer SID conversion failed: " + error.Message, error); }
                try { GrantFilesystem(request, sid, grants); }
                catch (Exception error) { throw new Exception("filesystem grant failed: " + error.Message, error); }
                Trace("filesystem grants complete");
                Trace("launch start");
                // The raw SID pointer is handed to Launch. It stays valid until the finally below
                // frees it, which happens only after Launch has returned.
                try { return Launch(request, sidPointer); }
                catch (Exception error) { throw new Exception("sandboxed process launch failed: " + Describe(error), error); }
            } catch (Exception error) {
                // Every failure, including wrapped ones, becomes a single stderr line and exit
                // code 125.
                Console.Error.WriteLine("[CalriLix Sandbox] " + error.GetType().Name + ": " + error.Message);
                return 125;
            } finally {
                // Grants are disposed newest first, the reverse of the order GrantFilesystem added
                // them.
                for (int index = grants.Count - 1; index >= 0; index--) grants[index].Dispose();
                if (profileCreated && profileName != null) {
                    // A failed deletion is only reported as a warning, so it does not change the
                    // exit code already chosen.
                    int cleanupResult = NativeMethods.DeleteAppContainerProfile(profileName);
                    if (cleanupResult < 0) {
                        Console.Error.WriteLine("[CalriLix Sandbox] Profile cleanup warning: HRESULT 0x" +
                            cleanupResult.ToString("x8"));
                    }
                }
                if (sidPointer != IntPtr.Zero) NativeMethods.LocalFree(sidPointer);
                if (capability != IntPtr.Zero) Marshal.FreeHGlobal(capability);
                if (internetSid != IntPtr.Zero) Marshal.FreeHGlobal(internetSid);
            }
        }
    }
}
