/*
 * Builds a list of installed programs from the Uninstall registry keys of the local machine and of
 * each loaded user hive, reading both the 64-bit and 32-bit registry views.
 * GetInstalledApplications sets the scan order, and ScanRegistryKeyExplicit filters each entry and
 * appends new names to one shared list, so when a name repeats the view scanned first wins. For
 * each kept entry, GetAppMD5Hash finds an executable through DisplayIcon, InstallLocation or
 * UninstallString. FindLargestExe then picks a representative .exe near that path, and
 * CalculateMD5 turns it into a lowercase hex digest. Every failure is swallowed and leads to a
 * skipped entry or an empty hash, never an exception to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace GameBlockService
{
    /// <summary>
    /// Stateless: each call builds a fresh list, so results never carry over between scans.
    /// </summary>
    public static class AppRegistryScanner
    {
        /// <summary>
        /// The order of the scans below sets precedence, because duplicates are dropped by name. A
        /// program registered in both machine views keeps its 64-bit entry, and machine-wide
        /// entries beat per-user ones.
        /// </summary>
        public static List<InstalledApp> GetInstalledApplications()
        {
            List<InstalledApp> apps = new List<InstalledApp>();
            
            string uninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            
            // Scan 64-bit View (applies to 32-bit OS too)
            ScanRegistryKeyExplicit(RegistryHive.LocalMachine, uninstallKeyPath, RegistryView.Registry64, apps);
            
            // Scan 32-bit View (WOW6432Node on 64-bit systems)
            ScanRegistryKeyExplicit(RegistryHive.LocalMachine, uninstallKeyPath, RegistryView.Registry32, apps);

            // Scan HKEY_USERS for other user profiles
            try {
                // HKEY_USERS lists only hives that Windows has loaded, usually those of signed-in
                // users and services, so profiles of users who are not signed in are not scanned.
                using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64)) {
                    foreach (string sid in usersKey.GetSubKeyNames()) {
                        // SIDs beginning S-1-5-21 belong to real user accounts, which leaves out
                        // built-in service SIDs such as S-1-5-18. The "_Classes" hives hold file
                        // associations, not an Uninstall key.
                        if (sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase) && !sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) {
                            string userUninstallKeyPath = sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                            ScanRegistryKeyExplicit(RegistryHive.Users, userUninstallKeyPath, RegistryView.Registry64, apps);
                            ScanRegistryKeyExplicit(RegistryHive.Users, userUninstallKeyPath, RegistryView.Registry32, apps);
                        }
                    }
                }
            } catch { }

            // If HKEY_USERS cannot be opened, the machine-wide entries gathered above are still
            // returned.
            return apps;
        }

        /// <summary>
        /// Adds qualifying entries under one hive, path and view to the shared list. A missing key
        /// or a failure to open it adds nothing, and the try inside the loop keeps one unreadable
        /// subkey from ending the whole scan.
        /// </summary>
        private static void ScanRegistryKeyExplicit(RegistryHive hive, string subPath, RegistryView view, List<InstalledApp> apps)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subPath))
                {
                    // OpenSubKey returns null when the path does not exist in this view, for
                    // example a user hive with no per-user installs.
                    if (key == null) return;

                    foreach (string subkeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey subkey = key.OpenSubKey(subkeyName))
                            {
                                if (subkey == null) continue;

                                // The "as string" cast also rejects a DisplayName stored as a
                                // non-string value, which is then treated like a missing name.
                                string displayName = subkey.GetValue("DisplayName") as string;
                                // Entries without a name are not shown by Windows as programs, so
                                // they are skipped.
                                if (string.IsNullOrEmpty(displayName)) continue;

                                // 1. Skip under-the-hood Windows updates and Hotfixes (KBxxxxxx)
                                if (displayName.StartsWith("KB") && displayName.Length > 6 && char.IsDigit(displayName[2])) continue;

                                // 2. Skip Registry Components that are invisible / background entries
                                if (subkey.GetValue("ParentKeyName") != null) continue;

                                // The value is read as an object and parsed from its text, so a
                                // DWORD 1 and a string "1" both count. A value that does not parse
                                // leaves 0 and the entry is kept.
                                int systemComponentValue = 0;
                                object systemComponent = subkey.GetValue("SystemComponent");
                                if (systemComponent != null) int.TryParse(systemComponent.ToString(), out systemComponentValue);
                                if (systemComponentValue == 1) continue;

                                // 3. Filter out common noisy publishers, debugger tools, drivers, VC++ Redistributables
                                string lowerDisplayName = displayName.ToLower();
                                // The keywords are matched as lowercase substrings anywhere in the
                                // name. The trailing space in "amd " keeps names that merely
                                // contain those letters inside a word from matching.
                                string[] blacklist = { 
                                    "microsoft visual c++", "windows update", "security update", "update for microsoft", 
                                    "microsoft .net", "driver", "nvidia", "intel(r)", "amd ", "realtek", "synaptics", 
                                    "language pack", "hotfix", "microsoft silverlight", "microsoft onedrive", 
                                    "windows sdk", "visual studio tools", "windows setup", "microsoft visual studio" 
                                };
                                
                                bool isSystemTool = false;
                                foreach (var keyword in blacklist)
                                {
                                    if (lowerDisplayName.Contains(keyword)) { isSystemTool = true; break; }
                                }
                                if (isSystemTool) continue;

                                // Fallback if version/publisher are deliberately blank from installer
                                string version = subkey.GetValue("DisplayVersion") as string ?? "N/A";
                                // The "N/A" defaults mean Version and Publisher are never null in
                                // the result, while a missing UninstallString becomes "" so the
                                // check below can drop it.
                                string publisher = subkey.GetValue("Publisher") as string ?? "N/A";
                                string uninstallString = subkey.GetValue("UninstallString") as string ?? "";

                                // Skip invalid registry keys that don't have an uninstall string
                                if (string.IsNullOrEmpty(uninstallString)) continue;

                                // Prevent duplicate entries
                                if (!apps.Exists(a => a.AppName.Equals(displayName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    // The hash is computed only after the duplicate check, so file
                                    // scanning and hashing run once per distinct name.
                                    string appHash = GetAppMD5Hash(subkey, uninstallString);

                                    apps.Add(new InstalledApp
                                    {
                                        AppName = displayName,
                                        Version = version,
                                        Publisher = publisher,
                                        UninstallString = uninstallString,
                                        AppHash = appHash
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries three sources in order and returns the digest from the first one that yields a
        /// file. It returns "" when none does or when anything throws.
        /// </summary>
        private static string GetAppMD5Hash(RegistryKey subkey, string uninstallString)
        {
            try
            {
                // Stays "" unless DisplayIcon supplies a path.
                string exePath = "";
                
                // 1. Try DisplayIcon first
                string displayIcon = subkey.GetValue("DisplayIcon") as string;
                if (!string.IsNullOrEmpty(displayIcon))
                {
                    displayIcon = displayIcon.Trim();
                    // Strips a trailing icon index: for "C:\App\app.exe,0" (length 16) the comma
                    // sits at 14, which is at least 11, so the path becomes "C:\App\app.exe".
                    // A comma earlier in the string is left alone as part of the path.
                    int lastComma = displayIcon.LastIndexOf(',');
                    if (lastComma != -1 && lastComma >= displayIcon.Length - 5) // usually ,0 or ,-102
                    {
                        exePath = displayIcon.Substring(0, lastComma).Trim();
                    }
                    else
                    {
                        exePath = displayIcon;
                    }

                    // Remove quotes
                    if (exePath.StartsWith("\"") && exePath.EndsWith("\""))
                    {
                        exePath = exePath.Substring(1, exePath.Length - 2);
                    }

                    // Expand variables
                    exePath = Environment.ExpandEnvironmentVariables(exePath);

                    // An icon taken from a .ico or .dll fails this test and falls through to
                    // InstallLocation.
                    if (File.Exists(exePath) && Path.GetExtension(exePath).ToLower() == ".exe")
                    {
                        // Scan the root directory and subdirectories for the largest EXE to get the actual main application executable!
                        string bestExe = FindLargestExe(Path.GetDirectoryName(exePath), Path.GetFileName(exePath));
                        // The icon's file name is passed as the preferred name, and the icon path
                        // itself is hashed when the search returns nothing.
                        return CalculateMD5(string.IsNullOrEmpty(bestExe) ? exePath : bestExe);
                    }
                }

                // 2. Try InstallLocation
                string installLocation = subkey.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(installLocation))
                {
                    installLocation = Environment.ExpandEnvironmentVariables(installLocation.Trim());
                    if (Directory.Exists(installLocation))
                    {
                        // No preferred name here, so FindLargestExe returns the largest
                        // non-ignored executable.
                        string bestExe = FindLargestExe(installLocation, null);
                        if (!string.IsNullOrEmpty(bestExe))
                        {
                            return CalculateMD5(bestExe);
                        }
                    }
                }

                // 3. Try parsing UninstallString as a fallback
                if (!string.IsNullOrEmpty(uninstallString))
                {
                    string cleanPath = uninstallString.Trim();
                    string uninstallerPath = "";

                    if (cleanPath.StartsWith("\""))
                    {
                        int secondQuote = cleanPath.IndexOf("\"", 1);
                        if (secondQuote != -1)
                        {
                            uninstallerPath = cleanPath.Substring(1, secondQuote - 1);
                        }
                    }
                    else
                    {
                        // The path ends at the first space after ".exe", so a folder name
                        // with spaces stays whole.
                        int space = cleanPath.IndexOf(" ", Math.Max(0, cleanPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase)));
                        if (space != -1)
                        {
                            uninstallerPath = cleanPath.Substring(0, space);
                        }
                        else
                        {
                            uninstallerPath = cleanPath;
                        }
                    }

                    uninstallerPath = Environment.ExpandEnvironmentVariables(uninstallerPath);

                    // Only the uninstaller's folder is used. The uninstaller itself is normally
                    // excluded by the "unins" keyword in FindLargestExe.
                    if (File.Exists(uninstallerPath))
                    {
                        string dir = Path.GetDirectoryName(uninstallerPath);
                        if (Directory.Exists(dir))
                        {
                            string bestExe = FindLargestExe(dir, null);
                            if (!string.IsNullOrEmpty(bestExe))
                            {
                                return CalculateMD5(bestExe);
                            }
                        }
                    }
                }
            }
            catch { }

            return ""; // Return empty string if not found
        }

        /// <summary>
        /// Searches baseDir and its direct subdirectories (one level only) for .exe files, skipping
        /// names that contain any ignore keyword. It returns a full path, or "" if nothing
        /// qualifies or the search fails.
        /// </summary>
        private static string FindLargestExe(string baseDir, string preferredName)
        {
            try
            {
                string[] ignoreKeywords = { "unins", "uninstall", "setup", "helper", "crash", "report", "updater" };
                long maxSize = -1;
                string bestExePath = "";
                DateTime maxDate = DateTime.MinValue;

                List<string> dirsToScan = new List<string> { baseDir };
                try
                {
                    List<string> subDirs = new List<string>(Directory.GetDirectories(baseDir));
                    // Subdirectories are scanned in descending name order after baseDir. Because
                    // replacements need a strictly larger size or a newer time, an exact tie keeps
                    // the file found first.
                    subDirs.Sort((a, b) => string.Compare(b, a, StringComparison.OrdinalIgnoreCase));
                    foreach (var subDir in subDirs)
                    {
                        dirsToScan.Add(subDir);
                    }
                }
                catch { }

                foreach (var dir in dirsToScan)
                {
                    try
                    {
                        string[] files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                        foreach (var file in files)
                        {
                            string lowerName = Path.GetFileName(file).ToLower();
                            bool ignore = false;
                            foreach (var keyword in ignoreKeywords)
                            {
                                if (lowerName.Contains(keyword))
                                {
                                    ignore = true;
                                    break;
                                }
                            }

                            if (!ignore)
                            {
                                try
                                {
                                    long fileSize = new FileInfo(file).Length;
                                    DateTime fileMod = File.GetLastWriteTime(file);

                                    // In this first pass, a file matching preferredName in baseDir
                                    // or a subdirectory and with a nonzero size competes by size,
                                    // then by newer write time.
                                    if (!string.IsNullOrEmpty(preferredName) && 
                                        string.Equals(Path.GetFileName(file), preferredName, StringComparison.OrdinalIgnoreCase) && 
                                        fileSize > 0)
                                    {
                                        if (fileSize > maxSize || (fileSize == maxSize && fileMod > maxDate))
                                        {
                                            maxSize = fileSize;
                                            bestExePath = file;
                                            maxDate = fileMod;
                                        }
                                    }
                                    else if (fileSize > maxSize || (fileSize == maxSize && fileMod > maxDate))
                                    {
                                        // Any other file is recorded only while nothing is chosen
                                        // yet, so the first non-ignored executable becomes a
                                        // placeholder. Its size is not recorded, so any
                                        // preferred-name copy replaces it.
                                        if (string.IsNullOrEmpty(bestExePath))
                                        {
                                            bestExePath = file;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                // Without a preferred name, the first pass is discarded and this pass picks the
                // largest non-ignored executable in every scanned folder. A size tie goes to the
                // later write time: of two 5 MB files, the newer one wins.
                if (string.IsNullOrEmpty(preferredName))
                {
                    maxSize = -1;
                    bestExePath = "";
                    maxDate = DateTime.MinValue;

                    foreach (var dir in dirsToScan)
                    {
                        try
                        {
                            string[] files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                            foreach (var file in files)
                            {
                                string lowerName = Path.GetFileName(file).ToLower();
                                bool ignore = false;
                                foreach (var keyword in ignoreKeywords)
                                {
                                    if (lowerName.Contains(keyword))
                                    {
                                        ignore = true;
                                        break;
                                    }
                                }

                                if (!ignore)
                                {
                                    try
                                    {
                                        long fileSize = new FileInfo(file).Length;
                                        DateTime fileMod = File.GetLastWriteTime(file);
                                        if (fileSize > maxSize || (fileSize == maxSize && fileMod > maxDate))
                                        {
                                            maxSize = fileSize;
                                            bestExePath = file;
                                            maxDate = fileMod;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }
                // With a preferred name, this is the first-pass result: the placeholder, a
                // preferred-name copy, or "" if nothing qualified.
                return bestExePath;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the MD5 of the file's contents as 32 lowercase hex characters, or "" if the file
        /// cannot be opened or read.
        /// </summary>
        private static string CalculateMD5(string filename)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] hashBytes = md5.ComputeHash(stream);
                    // BitConverter gives "AB-CD-..." and the dashes are removed before
                    // lowercasing, so one byte becomes two characters.
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return ""; }
        }
    }
}
