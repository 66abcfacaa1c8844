/*
 * Looks for signs of cheating, macro and debugging tools on the machine and inside the game
 * client. Scan takes a process snapshot and skips names in SafeNames. For every other process it
 * tests the lowercased name, then the image path, against BotSignatures. If neither hits, it walks
 * that process's modules, and last it checks for windows of two macro-tool classes. After the walk
 * it reads four registry policy values into DefenderTampering, so that property is only current
 * once Scan returns. CheckClientModules is a separate entry point that inspects one given
 * process's modules against a stricter allow-list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Aldeto
{
    internal static class AntiBot
    {
        /// <summary>
        /// Fragments are matched as substrings, so short entries such as "gadget" or "injector" hit
        /// any name or path that contains them. Match compares ordinally against text that is
        /// already lowercased, so entries must stay lowercase to match at all. The first hit in
        /// list order becomes the reported signature.
        /// </summary>
        private static readonly string[] BotSignatures = new[]
        {
            "rifbot", "rifb0t", "r1fbot", "oldbot", "tibiabot", "tibia bot", "elfbot", "ng bot",
            "blackd", "windbot", "magebot", "ibot", "autohotkey", "autohotkeyu", "uopilot",
            "uo pilot", "cheatengine", "cheat engine", "cheat-engine", "x64dbg", "x32dbg",
            "ollydbg", "ida64", "ida.exe", "windbg", "tinytask", "tiny task", "macro recorder",
            "jitbit", "pulover", "frida", "frida-server", "frida-gadget", "gadget", "scylla",
            "processhacker", "process hacker", "extreme injector", "xenos", "injector", "winject",
            "reclass", "speedhack", "ratibor", "neobot", "tasker bot", "pumpkin bot",
        };

        /// <summary>
        /// Exact module file names compared with == after lowercasing, not as substrings; a hit is
        /// reported even when the module name matches no signature.
        /// </summary>
        private static readonly string[] RifbotModuleHints =
            { "lua5.1.dll", "lua5.1-x64.dll", "lua51-x64.dll" };

        /// <summary>
        /// The set is case-insensitive, so mixed-case entries like "Aldeto.exe" still match the
        /// snapshot's file name. Listed names skip every check, including the module scan.
        /// </summary>
        private static readonly HashSet<string> SafeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "explorer.exe", "svchost.exe", "csrss.exe", "services.exe", "lsass.exe", "smss.exe",
            "wininit.exe", "winlogon.exe", "dwm.exe", "conhost.exe", "fontdrvhost.exe",
            "taskhostw.exe", "runtimebroker.exe", "dllhost.exe", "sihost.exe", "ctfmon.exe",
            "searchhost.exe", "searchindexer.exe", "chrome.exe", "firefox.exe", "msedge.exe",
            "discord.exe", "steam.exe", "spotify.exe", "Aldeto.exe", "DraneVex.exe",
        };

        // Modulos normales dentro del cliente de Tibia. Cualquier cosa fuera de esta lista
        // y fuera de windows\ se considera sospechosa.
        private static readonly HashSet<string> ClientKnownModules = new(StringComparer.OrdinalIgnoreCase)
        {
            "aldeto.exe", "aldeto_dx.exe", "aldeto_dev.exe", "aldeto_dev_dx.exe",
            "discord_partner_sdk.dll", "opengl32.dll",
        };

        /// <summary>
        /// For the registry finding, Pid is 0 and Path carries the comma-joined names of the
        /// settings found, because no process is involved.
        /// </summary>
        public readonly record struct Detection(uint Pid, string Name, string Path, string Reason);

        /// <summary>
        /// Scan running processes for known bot / debugger / injector tooling.
        /// Efectos secundarios: DefenderTampering queda rellenado si se detecta el patron
        /// de Rifbot de desactivar Windows Defender.
        /// </summary>
        public static List<Detection> Scan()
        {
            // An empty list comes back both when nothing matched and when the snapshot or its
            // first entry could not be read, so callers cannot tell a failure from a clean result.
            var found = new List<Detection>();

            // Detect AutoHotkey compiled bots by window class (catches renamed EXEs).
            var autoHotkeyPids = GetAutoHotkeyWindowPids();

            // The snapshot is a point-in-time list; processes started after it are only seen on
            // the next Scan.
            IntPtr snapshot = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            if (snapshot == Native.INVALID_HANDLE_VALUE) return found;

            try
            {
                // dwSize must hold the struct size before Process32FirstW, or the API rejects the
                // call.
                var entry = new Native.PROCESSENTRY32W
                {
                    dwSize = (uint)Marshal.SizeOf<Native.PROCESSENTRY32W>()
                };
                if (!Native.Process32FirstW(snapshot, ref entry)) return found;

                do
                {
                    string? exe = entry.szExeFile;
                    // continue inside a do-while still evaluates Process32NextW, so skipped
                    // entries still advance the walk. A process whose bare file name is in
                    // SafeNames gets no checks at all, whatever its path.
                    if (string.IsNullOrEmpty(exe) || SafeNames.Contains(exe)) continue;

                    string lowerName = exe.ToLowerInvariant();
                    // GetPath yields an empty string when the process cannot be opened; Match then
                    // returns null for the path and the module scan still runs.
                    string fullPath = GetPath(entry.th32ProcessID);
                    string lowerPath = fullPath.ToLowerInvariant();

                    // The name is tried first and the path only when the name has no hit, e.g. a
                    // renamed exe sitting in a folder whose name contains a signature.
                    string? sig = Match(lowerName) ?? Match(lowerPath);

                    // Deep scan: check loaded modules if name is not conclusive.
                    if (sig == null)
                        sig = ScanModules(entry.th32ProcessID);

                    // Fallback: window-class match for AutoHotkey under a renamed exe.
                    if (sig == null && autoHotkeyPids.Contains(entry.th32ProcessID))
                        sig = "AutoHotkey window";

                    // At most one Detection per process: the first check that yields a signature
                    // wins and later checks are not run.
                    if (sig != null)
                        found.Add(new Detection(entry.th32ProcessID, exe, fullPath, sig));

                } while (Native.Process32NextW(snapshot, ref entry));
            }
            finally
            {
                // Closing in finally covers the early return on an unreadable first entry as well
                // as normal completion.
                Native.CloseHandle(snapshot);
            }

            // Reached only when the snapshot opened; the early return on a failed snapshot leaves
            // DefenderTampering holding the previous call's value.
            DefenderTampering = CheckDefenderTampering();
            return found;
        }

        /// <summary>
        /// No nulo si Defender tiene el patron de Rifbot de desactivarlo
        /// (al menos 3 de: DisableAntiSpyware, DisableAntiVirus, DisableRealtimeMonitoring,
        /// SmartScreenEnabled=Disabled). Se ejecuta como efecto secundario de Scan.
        /// </summary>
        public static Detection? DefenderTampering { get; private set; }

        private static Detection? CheckDefenderTampering()
        {
            // Each of the four settings adds one point. For example, antispyware and antivirus
            // disabled while SmartScreen stays on scores 2 and yields null, while any three reach
            // the threshold.
            int score = 0;
            var reasons = new List<string>();

            // The first three checks read DWORD policy values under HKLM; the fourth reads a
            // string value compared case-insensitively.
            if (RegDwordIs(@"SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", 1))
            { score++; reasons.Add("DisableAntiSpyware"); }
            if (RegDwordIs(@"SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiVirus", 1))
            { score++; reasons.Add("DisableAntiVirus"); }
            if (RegDwordIs(@"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring", 1))
            { score++; reasons.Add("DisableRealtimeMonitoring"); }
            if (RegSzIs(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled", "Disabled"))
            { score++; reasons.Add("SmartScreen=Off"); }

            if (score >= 3)
                return new Detection(0, "Windows Defender", string.Join(",", reasons),
                    "Defender disabled by policy (Rifbot script signature)");
            return null;
        }

        private static bool RegDwordIs(string subKey, string valueName, uint expected)
        {
            // RRF_RT_REG_DWORD restricts the read to DWORD data, so a missing value, wrong type or
            // access failure gives a nonzero status and counts as not set.
            var data = new byte[4];
            uint size = 4;
            int status = Native.RegGetValueW(Native.HKEY_LOCAL_MACHINE, subKey, valueName,
                Native.RRF_RT_REG_DWORD, out _, data, ref size);
            // The bytes are read in machine order, little-endian on Windows, so a stored 1 arrives
            // as 01 00 00 00.
            return status == 0 && size >= 4 && BitConverter.ToUInt32(data, 0) == expected;
        }

        private static bool RegSzIs(string subKey, string valueName, string expected)
        {
            // 260 bytes hold at most 130 UTF-16 characters including the terminator; a longer
            // value makes the call fail, which reads as no match.
            var data = new byte[260];
            uint size = (uint)data.Length;
            int status = Native.RegGetValueW(Native.HKEY_LOCAL_MACHINE, subKey, valueName,
                Native.RRF_RT_REG_SZ, out _, data, ref size);
            if (status != 0 || size == 0) return false;
            // size comes back in bytes and includes the terminating null, which TrimEnd strips
            // before the comparison.
            string text = Encoding.Unicode.GetString(data, 0, (int)size).TrimEnd('\0');
            return string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enumerates top-level windows and collects the owning process ids of windows whose class
        /// name equals either target, ignoring case. This catches the tool even when its executable
        /// has been renamed.
        /// </summary>
        public static HashSet<uint> GetAutoHotkeyWindowPids()
        {
            var pids = new HashSet<uint>();
            // One buffer is reused across callbacks; GetClassNameW returns the character count
            // written, so leftovers from a longer earlier name are never read.
            var cls = new char[64];
            Native.EnumWindows((hWnd, _) =>
            {
                int len = Native.GetClassNameW(hWnd, cls, cls.Length);
                // Returning true keeps the enumeration going, so a window whose class cannot be
                // read is skipped rather than ending the walk.
                if (len <= 0) return true;
                string name = new string(cls, 0, len);
                if (name.Equals("AutoHotkey", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("AutoHotkeyGUI", StringComparison.OrdinalIgnoreCase))
                {
                    Native.GetWindowThreadProcessId(hWnd, out uint pid);
                    // A set, so a process owning several matching windows is recorded once.
                    if (pid != 0) pids.Add(pid);
                }
                return true;
            }, IntPtr.Zero);
            return pids;
        }

        /// <summary>
        /// Returns the first entry of BotSignatures that occurs in text, or null for null or empty
        /// text; callers pass already-lowercased text.
        /// </summary>
        private static string? Match(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (string sig in BotSignatures)
                if (text.Contains(sig, StringComparison.Ordinal)) return sig;
            return null;
        }

        private static string GetPath(uint pid)
        {
            // Limited-information access is enough for the image-name query and is granted for
            // more processes than full query access.
            IntPtr handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) return "";
            try
            {
                var buffer = new char[1024];
                uint size = (uint)buffer.Length;
                // On input size is the buffer capacity in characters; on success it holds the path
                // length without the terminator, so the string is sliced exactly.
                if (Native.QueryFullProcessImageNameW(handle, 0, buffer, ref size) != 0)
                    return new string(buffer, 0, (int)size);
            }
            finally
            {
                Native.CloseHandle(handle);
            }
            return "";
        }

        /// <summary>
        /// Si el proceso dado es el cliente de Tibia, busca dentro de sus modulos algo
        /// sospechoso: runtime de Lua de Rifbot, modulo con nombre de bot/debugger, o
        /// alguna DLL fuera de windows\ que no sea estandar. Devuelve la descripcion de
        /// la amenaza o null si el cliente esta limpio.
        /// </summary>
        public static string? CheckClientModules(uint clientPid)
        {
            // Zero is rejected because a module snapshot for process id 0 would describe the
            // calling process itself.
            if (clientPid == 0) return null;
            IntPtr snap = Native.CreateToolhelp32Snapshot(
                Native.TH32CS_SNAPMODULE | Native.TH32CS_SNAPMODULE32, clientPid);
            if (snap == Native.INVALID_HANDLE_VALUE) return null;
            try
            {
                var me = new Native.MODULEENTRY32W
                {
                    dwSize = (uint)Marshal.SizeOf<Native.MODULEENTRY32W>()
                };
                // The first module entry is taken as the client's own image; its path becomes
                // clientPath, so the executable never counts as foreign.
                if (!Native.Module32FirstW(snap, ref me)) return null;

                string clientPath = me.szExePath ?? "";
                do
                {
                    // Checks run in a fixed order per module: signature substring, then exact
                    // runtime name, then the foreign-path test; the first hit ends the scan.
                    string name = (me.szModule ?? "").ToLowerInvariant();
                    string? sig = Match(name);
                    if (sig != null)
                        return $"{name} (module inside client: {sig})";

                    foreach (string hint in RifbotModuleHints)
                        if (name == hint)
                            return $"Rifbot runtime loaded inside the client: {hint}";

                    string path = me.szExePath ?? "";
                    // A module is reported as foreign only if all of these hold: its name is not
                    // in ClientKnownModules, its path differs from the client's, the path lacks
                    // "discord", it lies outside the Windows folder, and the path is non-empty.
                    // For example, C:\Games\plugin.dll meets all five.
                    if (!ClientKnownModules.Contains(name) &&
                        !path.Equals(clientPath, StringComparison.OrdinalIgnoreCase) &&
                        !path.Contains("discord", StringComparison.OrdinalIgnoreCase))
                    {
                        // A prefix test against the Windows directory, so anything under it,
                        // System32 included, is accepted.
                        bool inWindows = path.StartsWith(
                            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                            StringComparison.OrdinalIgnoreCase);
                        if (!inWindows && path.Length > 0)
                            return $"Foreign module loaded inside the client: {path}";
                    }
                } while (Native.Module32NextW(snap, ref me));
            }
            finally
            {
                Native.CloseHandle(snap);
            }
            return null;
        }

        // Scan all loaded DLLs of a process for bot/debugger signatures.
        private static string? ScanModules(uint pid)
        {
            // If the snapshot cannot be taken, for example when access is denied, this returns
            // null and the process is judged only by name, path and window class.
            IntPtr snap = Native.CreateToolhelp32Snapshot(
                Native.TH32CS_SNAPMODULE | Native.TH32CS_SNAPMODULE32, pid);
            if (snap == Native.INVALID_HANDLE_VALUE) return null;
            try
            {
                var me = new Native.MODULEENTRY32W
                {
                    dwSize = (uint)Marshal.SizeOf<Native.MODULEENTRY32W>()
                };
                if (!Native.Module32FirstW(snap, ref me)) return null;
                do
                {
                    // Same signature and runtime checks as CheckClientModules, without the
                    // foreign-path test, because arbitrary processes legitimately load DLLs from
                    // anywhere.
                    string name = (me.szModule ?? "").ToLowerInvariant();
                    string? sig = Match(name);
                    if (sig != null) return $"{sig} (module)";
                    // Rifbot uses Lua - flag it the moment its runtime loads.
                    foreach (string hint in RifbotModuleHints)
                        if (name == hint) return $"Rifbot (runtime {hint})";
                } while (Native.Module32NextW(snap, ref me));
            }
            finally
            {
                Native.CloseHandle(snap);
            }
            return null;
        }
    }
}
