/*
 * Runs AppRegistryScanner against Mono's file-backed registry, moved to a temporary folder through
 * MONO_REGISTRY_PATH before the first registry call, and against temporary folders of small fake
 * executables. Each test starts from empty Uninstall keys, so the whole result can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GameBlockService;
using Microsoft.Win32;
using Xunit;

namespace GameBlockService.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test gets its
    /// own constructor run, with cleared Uninstall keys and a fresh executable folder.
    /// </summary>
    public class AppRegistryScannerTests : IDisposable
    {
        /// <summary>
        /// The path is relative to a hive root; under HKEY_USERS it is placed after a user's key
        /// name, as the last test does.
        /// </summary>
        const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        static AppRegistryScannerTests()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test run gets a registry
            // folder no earlier run used.
            string registryRoot = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryRoot);
        }

        /// <summary>
        /// Each instance gets its own GUID-named folder, so tests never share fake executables.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "apps-" + Guid.NewGuid().ToString("N"));

        public AppRegistryScannerTests()
        {
            // Passing false makes the delete succeed quietly when the key does not exist yet, as
            // on the first test of a run.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                machine.DeleteSubKeyTree(UninstallKeyPath, false);
            // Every user key is removed, including the "_Classes" and "S-1-5-18" keys a test may
            // have written, so no user entry carries over into the next test.
            using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                foreach (string sid in users.GetSubKeyNames()) users.DeleteSubKeyTree(sid);
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The true flag deletes recursively, since WriteExe creates nested subfolders.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// namesAndValues alternates a value name and its value; an odd count reads past the end at
        /// i + 1. An int such as SystemComponent's 1 is stored as a DWORD, a string as a string
        /// value.
        /// </summary>
        static void AddEntry(RegistryHive hive, string keyPath, params object[] namesAndValues)
        {
            // CreateSubKey opens the key if it exists and creates any missing parent keys, so
            // entries can be added to a cleared tree.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey key = baseKey.CreateSubKey(keyPath))
                for (int i = 0; i < namesAndValues.Length; i += 2) key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
        }

        static void AddMachineEntry(string keyName, params object[] namesAndValues)
        {
            AddEntry(RegistryHive.LocalMachine, UninstallKeyPath + @"\" + keyName, namesAndValues);
        }

        /// <summary>
        /// Random bytes seeded from the relative path give files of equal size different content,
        /// so their MD5 values differ. Calling it again with the same path overwrites the file at
        /// the new size, which the DisplayIcon test relies on.
        /// </summary>
        string WriteExe(string relativePath, int size)
        {
            string path = Path.Combine(dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] content = new byte[size];
            new Random(relativePath.GetHashCode()).NextBytes(content);
            File.WriteAllBytes(path, content);
            return path;
        }

        static string Md5Of(string path)
        {
            // The hash becomes 32 lowercase hex digits with no dashes, the form the scanner's
            // AppHash is checked against.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        static InstalledApp Find(List<InstalledApp> apps, string name)
        {
            // Matches the name exactly, case included, and returns null when absent, so a missing
            // app fails with a NullReferenceException.
            return apps.Find(a => a.AppName == name);
        }

        [Fact]
        public void ListsKeptEntriesWithTheirFieldsAndDropsTheRest()
        {
            AddMachineEntry("Full", "DisplayName", "Full App", "DisplayVersion", "2.1", "Publisher", "Acme", "UninstallString", "remove-full");
            AddMachineEntry("Bare", "DisplayName", "Bare App", "UninstallString", "remove-bare");
            AddMachineEntry("Gamdias", "DisplayName", "Gamdias Hub", "UninstallString", "remove-gamdias");
            AddMachineEntry("Nameless", "UninstallString", "remove-nameless");
            AddMachineEntry("Hotfix", "DisplayName", "KB5001234", "UninstallString", "remove-kb");
            AddMachineEntry("Component", "DisplayName", "Component Part", "ParentKeyName", "Full", "UninstallString", "remove-part");
            AddMachineEntry("System", "DisplayName", "System Thing", "SystemComponent", 1, "UninstallString", "remove-system");
            AddMachineEntry("Driver", "DisplayName", "Acme Audio Driver", "UninstallString", "remove-driver");
            AddMachineEntry("NoUninstall", "DisplayName", "Kept Nowhere");
            // Same fields in another case, so whichever copy is read first, one "Full App" remains.
            AddMachineEntry("Repeat", "DisplayName", "FULL APP", "DisplayVersion", "2.1", "Publisher", "Acme", "UninstallString", "remove-full");

            List<InstalledApp> apps = AppRegistryScanner.GetInstalledApplications();

            // Of the ten entries, only these three are expected. The assertion expects Nameless,
            // Hotfix, Component, System, Driver, NoUninstall and the second Full App copy to be
            // dropped. Sorting makes the check ignore result order.
            Assert.Equal(new[] { "bare app", "full app", "gamdias hub" }, apps.Select(a => a.AppName.ToLowerInvariant()).OrderBy(n => n));
            InstalledApp full = apps.Single(a => a.AppName.ToLowerInvariant() == "full app");
            // This entry has no DisplayIcon or InstallLocation, and its uninstall string is not a
            // file path, so its hash is expected to be "".
            Assert.Equal(new[] { "2.1", "Acme", "remove-full", "" }, new[] { full.Version, full.Publisher, full.UninstallString, full.AppHash });
            InstalledApp bare = Find(apps, "Bare App");
            // Missing DisplayVersion and Publisher are expected as "N/A", not null or "".
            Assert.Equal(new[] { "N/A", "N/A", "remove-bare" }, new[] { bare.Version, bare.Publisher, bare.UninstallString });
        }

        [Fact]
        public void HashesTheExecutableFoundThroughIconInstallLocationOrUninstaller()
        {
            string icon = WriteExe("icon/app.exe", 64);
            WriteExe("located/small.exe", 16);
            // Although this is the largest file in the folder, the expected hash is largest.exe's,
            // so this uninstaller-named file must be passed over.
            WriteExe("located/unins000.exe", 4096);
            // This file sits one folder below InstallLocation, so subfolders are expected to be
            // searched and the 256-byte file wins over the 16-byte one beside it.
            string largest = WriteExe("located/bin/largest.exe", 256);
            string uninstaller = WriteExe("uninstaller/uninstall.exe", 4096);
            string beside = WriteExe("uninstaller/game.exe", 32);
            AddMachineEntry("Icon", "DisplayName", "Icon App", "DisplayIcon", icon + ",0", "UninstallString", "none");
            AddMachineEntry("Located", "DisplayName", "Located App", "InstallLocation", Path.Combine(dir, "located"), "UninstallString", "none");
            // The quoted path with a /S argument must be unquoted. The expected hash is
            // game.exe's, which sits beside the uninstaller, not the uninstaller itself.
            AddMachineEntry("Uninstaller", "DisplayName", "Uninstaller App", "UninstallString", "\"" + uninstaller + "\" /S");
            // Every path points into a folder that is never created, so the expected hash is "".
            AddMachineEntry("Missing", "DisplayName", "Missing App", "DisplayIcon", Path.Combine(dir, "gone/app.exe"), "InstallLocation", Path.Combine(dir, "gone"), "UninstallString", Path.Combine(dir, "gone/unins000.exe"));

            List<InstalledApp> apps = AppRegistryScanner.GetInstalledApplications();

            Assert.Matches("^[0-9a-f]{32}$", Find(apps, "Icon App").AppHash);
            Assert.Equal(Md5Of(icon), Find(apps, "Icon App").AppHash);
            Assert.Equal(Md5Of(largest), Find(apps, "Located App").AppHash);
            Assert.Equal(Md5Of(beside), Find(apps, "Uninstaller App").AppHash);
            Assert.Equal("", Find(apps, "Missing App").AppHash);
        }

        [Fact]
        public void DisplayIconRulesPickThePathAndTheCopy()
        {
            string indexed = WriteExe("indexed/app.exe", 64);
            string icon = WriteExe("preferred/app.exe", 64);
            string copy = WriteExe("preferred/old/app.exe", 128);
            // The 4096-byte .ico file is larger than tool.exe, yet tool.exe is expected, so files
            // that are not .exe are not candidates.
            string ico = WriteExe("ico/app.ico", 4096);
            string tool = WriteExe("ico/tool.exe", 32);
            WriteExe("root/one.exe", 16);
            WriteExe("root/two.exe", 16);
            // The icon is whichever file the folder lists last, and the one listed first is made larger.
            string[] listed = Directory.GetFiles(Path.Combine(dir, "root"), "*.exe");
            // Directory.GetFiles gives no fixed order, so the order is read at run time rather
            // than assuming one.exe or two.exe.
            string rootIcon = listed[1];
            // Writing the same relative path again overwrites the first-listed 16-byte file with
            // 4096 bytes.
            WriteExe(Path.Combine("root", Path.GetFileName(listed[0])), 4096);
            AddMachineEntry("Indexed", "DisplayName", "Indexed App", "DisplayIcon", indexed + ",-102", "UninstallString", "none");
            // The surrounding quotes must be removed before the path is found; the expected winner
            // is the 128-byte copy in the old subfolder.
            AddMachineEntry("Preferred", "DisplayName", "Preferred App", "DisplayIcon", "\"" + icon + "\"", "UninstallString", "none");
            AddMachineEntry("Root", "DisplayName", "Root App", "DisplayIcon", rootIcon, "UninstallString", "none");
            AddMachineEntry("Ico", "DisplayName", "Ico App", "DisplayIcon", ico, "InstallLocation", Path.Combine(dir, "ico"), "UninstallString", "none");

            List<InstalledApp> apps = AppRegistryScanner.GetInstalledApplications();

            // A four-character icon index is stripped, so the .exe itself is hashed.
            Assert.Equal(Md5Of(indexed), Find(apps, "Indexed App").AppHash);
            // A larger copy of the icon's file in a subfolder beats the icon's own file.
            Assert.Equal(Md5Of(copy), Find(apps, "Preferred App").AppHash);
            // The icon's own file beats a larger executable listed before it in the same folder.
            Assert.Equal(Md5Of(rootIcon), Find(apps, "Root App").AppHash);
            // An icon that is no .exe falls through to InstallLocation.
            Assert.Equal(Md5Of(tool), Find(apps, "Ico App").AppHash);
        }

        [Fact]
        public void ScansLoadedUserHivesAfterTheMachineEntries()
        {
            string user = @"S-1-5-21-1111-2222-3333-1001";
            // User entries sit below the user's key name, then the same Uninstall path as under
            // the machine hive.
            AddEntry(RegistryHive.Users, user + @"\" + UninstallKeyPath + @"\Mine", "DisplayName", "User App", "UninstallString", "remove-user");
            AddEntry(RegistryHive.Users, user + @"\" + UninstallKeyPath + @"\Shared", "DisplayName", "Shared App", "Publisher", "User", "UninstallString", "remove-user-copy");
            // This key name ends in "_Classes", and the test expects its entry to be absent from
            // the result.
            AddEntry(RegistryHive.Users, user + @"_Classes\" + UninstallKeyPath + @"\Classes", "DisplayName", "Classes App", "UninstallString", "remove-classes");
            // The test expects this entry to be absent as well.
            AddEntry(RegistryHive.Users, @"S-1-5-18\" + UninstallKeyPath + @"\Service", "DisplayName", "Service App", "UninstallString", "remove-service");
            AddMachineEntry("Shared", "DisplayName", "Shared App", "Publisher", "Machine", "UninstallString", "remove-shared");

            List<InstalledApp> apps = AppRegistryScanner.GetInstalledApplications();

            Assert.Equal(new[] { "Shared App", "User App" }, apps.Select(a => a.AppName).OrderBy(n => n));
            InstalledApp shared = Find(apps, "Shared App");
            // Both hives have a "Shared App" entry, and only one is kept. The machine copy's
            // fields are expected, so the machine entries are read first and the later user copy
            // is dropped.
            Assert.Equal(new[] { "Machine", "remove-shared" }, new[] { shared.Publisher, shared.UninstallString });
        }
    }
}
