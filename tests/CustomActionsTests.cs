/*
 * Runs the CustomActions entry points through a DTF Session made from handle 1, then checks their
 * effects directly in HKLM under Software\Box\JalvoRa, in LocalApplicationData and in a per-test
 * temp folder. The constructor creates that folder and the application key and clears
 * UPGRADINGPRODUCTCODE. Dispose resets the static registry override and the metrics endpoint
 * variable, then deletes what the test made. Uninstall entries point at generated shell scripts
 * that record their arguments. A nested Collector captures the metric events posted to the
 * endpoint in JALVORA_METRICS_ENDPOINT, and SubstituteKey shows that an assigned IRegistryKey is
 * used in place of HKLM.
 */
namespace Box.JalvoRa.Installer.CustomActions.Tests
{
    using Box.JalvoRa.Installer.CustomActions.Interfaces;
    using Microsoft.Deployment.WindowsInstaller;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Runs the actions through the real DTF Session on the engine stand-in (libmsi.so), against
    /// Mono's HKLM and the user's LocalApplicationData. One class, so the tests never run in
    /// parallel; each removes the keys, values and folders it made.
    /// </summary>
    public class CustomActionsTests : IDisposable
    {
        private const string applicationPath = @"Software\Box\JalvoRa";
        private const string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Only entries whose BundleUpgradeCode holds this GUID are run by UninstallWiXProduct, as
        /// UninstallWiXProductRunsOnlyTheEntryWithTheBundleUpgradeCode checks.
        /// </summary>
        private const string bundleUpgradeCode = "{DBA3D82B-2DB4-4C07-AFC2-85FA3E5B0FDA}";

        /// <summary>
        /// The topmost key missing before the test ran on each path it writes; Dispose deletes
        /// these with all below them. HKLM\Software itself is left, as Windows always has it (and
        /// Mono can't delete a key right under a hive).
        /// </summary>
        private readonly string[] createdKeys = new[] { applicationPath, uninstallPath + "JalvoRaTest0", uninstallPath + "JalvoRaTest1" }
            .Select(FirstMissingKey).Where(key => key != null).ToArray();

        private readonly string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// A random name under the system temp folder gives each test instance its own folder. It
        /// holds the uninstaller scripts and serves as the install Path in the logs test.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The count gives the next suffix, so entries are named JalvoRaTest0, JalvoRaTest1 in
        /// order; createdKeys covers these two names.
        /// </summary>
        private readonly List<string> uninstallEntries = new List<string>();
        /// <summary>
        /// Made once per test instance and disposed last in Dispose.
        /// </summary>
        private readonly Session session = Session.FromHandle((IntPtr)1, false);

        public CustomActionsTests()
        {
            Directory.CreateDirectory(temp);
            // Field initializers run before this body, so createdKeys has already recorded whether
            // the application key existed before it is created here.
            Registry.LocalMachine.CreateSubKey(applicationPath).Dispose();
            // An empty value makes the removal actions treat the run as a plain uninstall; tests
            // that need an upgrade set a GUID here.
            session["UPGRADINGPRODUCTCODE"] = "";
        }

        public void Dispose()
        {
            // Clears a substitute set by AssignedRegistryKeyInstanceReplacesHklm, so later tests
            // hit HKLM again.
            CustomActions.RegistryKeyInstance = null;
            Environment.SetEnvironmentVariable("JALVORA_METRICS_ENDPOINT", null);
            foreach (string key in createdKeys)
            {
                // Passing false means no exception is thrown if a test already deleted the key, as
                // AddInstallationIdSetsTheFlagWhenTheApplicationKeyIsMissing does.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Directory.Delete(temp, true);
            // Removes the Box folder together with the JalvoRa cache and JalvoRaLogs folders the
            // tests create under it.
            if (Directory.Exists(Path.Combine(localAppData, "Box")))
            {
                Directory.Delete(Path.Combine(localAppData, "Box"), true);
            }
            session.Dispose();
        }

        [Fact]
        public void AddInstallationIdWritesAGuidOnceAndKeepsIt()
        {
            Assert.Equal(ActionResult.Success, CustomActions.AddInstallationId(session));
            string installationId = ReadValue("InstallationId") as string;
            Assert.True(Guid.TryParse(installationId, out _));
            Assert.False(CustomActions.ExecutionThrowedException);

            // The second call must keep the existing id rather than write a new one.
            CustomActions.AddInstallationId(session);
            Assert.Equal(installationId, ReadValue("InstallationId"));
        }

        [Fact]
        public void AddInstallationIdSetsTheFlagWhenTheApplicationKeyIsMissing()
        {
            // With the application key gone the action cannot write; it still returns Success and
            // reports the failure only through the flag.
            Registry.LocalMachine.DeleteSubKeyTree(applicationPath);

            Assert.Equal(ActionResult.Success, CustomActions.AddInstallationId(session));
            Assert.True(CustomActions.ExecutionThrowedException);
        }

        [Fact]
        public void AddRolloutIdWritesADwordGroupFrom1To100()
        {
            CustomActions.AddRolloutId(session);

            // IsType<int> together with the DWord value kind shows the group is stored as a 32-bit
            // number, not as a string.
            int rolloutId = Assert.IsType<int>(ReadValue("RolloutID"));
            Assert.InRange(rolloutId, 1, 100);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(applicationPath))
            {
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("RolloutID"));
            }
            Assert.False(CustomActions.ExecutionThrowedException);
        }

        [Fact]
        public void RemoveRolloutIdDeletesTheValueAndSetsTheFlagWhenItIsAbsent()
        {
            WriteValue("RolloutID", 42);

            CustomActions.RemoveRolloutId(session);
            Assert.Null(ReadValue("RolloutID"));
            Assert.False(CustomActions.ExecutionThrowedException);

            // With no value left to delete, the action still returns Success but sets the flag.
            Assert.Equal(ActionResult.Success, CustomActions.RemoveRolloutId(session));
            Assert.True(CustomActions.ExecutionThrowedException);
        }

        [Fact]
        public void RemoveCacheFolderUninstallDeletesTheCacheWithItsFilesOnlyOnAPlainUninstall()
        {
            string cache = Path.Combine(localAppData, "Box", "JalvoRa");
            CreateFile(Path.Combine(cache, "nested", "cache.bin"));
            // The flag is static, so it is cleared first; otherwise the final check could see a
            // value left by an earlier test.
            CustomActions.ExecutionThrowedException = false;

            // A non-empty code means removal during an upgrade, which must leave the cache in
            // place.
            session["UPGRADINGPRODUCTCODE"] = "{11111111-2222-3333-4444-555555555555}";
            CustomActions.RemoveCacheFolderUninstall(session);
            Assert.True(Directory.Exists(cache));

            session["UPGRADINGPRODUCTCODE"] = "";
            Assert.Equal(ActionResult.Success, CustomActions.RemoveCacheFolderUninstall(session));
            Assert.False(Directory.Exists(cache));
            Assert.False(CustomActions.ExecutionThrowedException);
        }

        [Fact]
        public void RemoveLogsUninstallDeletesBothLogFoldersOnlyOnAPlainUninstall()
        {
            string logs = Path.Combine(localAppData, "Box", "JalvoRaLogs");
            string autoupdaterLogs = Path.Combine(temp, "Logs");
            CreateFile(Path.Combine(logs, "nested", "app.log"));
            CreateFile(Path.Combine(autoupdaterLogs, "update.log"));
            // The autoupdater's Logs folder is found under the folder named by the Path value,
            // here temp\Logs.
            WriteValue("Path", temp);

            session["UPGRADINGPRODUCTCODE"] = "{11111111-2222-3333-4444-555555555555}";
            CustomActions.RemoveLogsUninstall(session);
            Assert.True(Directory.Exists(logs));
            Assert.True(Directory.Exists(autoupdaterLogs));

            session["UPGRADINGPRODUCTCODE"] = "";
            Assert.Equal(ActionResult.Success, CustomActions.RemoveLogsUninstall(session));
            Assert.False(Directory.Exists(logs));
            Assert.False(Directory.Exists(autoupdaterLogs));
        }

        [Fact]
        public void UninstallWiXProductRunsOnlyTheEntryWithTheBundleUpgradeCode()
        {
            // An entry with a different code, whose script must not run.
            AddUninstallEntry("{00000000-0000-0000-0000-000000000000}", $"\"{WriteUninstaller("other", 0)}\" /uninstall");
            AddUninstallEntry(bundleUpgradeCode, $"\"{WriteUninstaller("bundle", 0)}\" /uninstall /quiet");

            Assert.Equal(ActionResult.Success, CustomActions.UninstallWiXProduct(session));
            // The script wrote exactly the arguments after the quoted executable, so the action
            // split the command at the closing quote.
            Assert.Equal("/uninstall /quiet", File.ReadAllText(Path.Combine(temp, "bundle.args")).Trim());
            Assert.False(File.Exists(Path.Combine(temp, "other.args")));
        }

        [Fact]
        public void UninstallWiXProductReportsAnUnquotedCommandAndAFailedUninstall()
        {
            using (var collector = new Collector())
            {
                string uninstaller = WriteUninstaller("failing", 3);
                // Unquoted path: the action reports it as an event and does not start the script,
                // so no args file appears.
                AddUninstallEntry(bundleUpgradeCode, uninstaller + " /uninstall");

                CustomActions.UninstallWiXProduct(session);
                Assert.StartsWith("Invalid uninstall str", (string)Assert.Single(collector.Events)["subject"]);
                Assert.False(File.Exists(Path.Combine(temp, "failing.args")));

                collector.Events.Clear();
                AddUninstallEntry(bundleUpgradeCode, $"\"{uninstaller}\" /uninstall");
                // Removes the first, unquoted entry so only the quoted one from JalvoRaTest1 is
                // left.
                Registry.LocalMachine.DeleteSubKeyTree(uninstallPath + uninstallEntries[0]);

                CustomActions.UninstallWiXProduct(session);
                JObject failure = Assert.Single(collector.Events);
                Assert.Equal("WixUninstallFailed", (string)failure["file"]);
                // The script's exit code 3 comes back as an event with file WixUninstallFailed.
                Assert.Equal("Exit code 3", (string)failure["subject"]);
            }
        }

        [Fact]
        public void InstallationMetricsPostTheEventWithCustomActionDataAndInstallationId()
        {
            string installationId = Guid.NewGuid().ToString();
            WriteValue("InstallationId", installationId);
            session["CustomActionData"] = "Version=1.2.3";

            using (var collector = new Collector())
            {
                Assert.Equal(ActionResult.Success, CustomActions.SendInstallationStartedMetric(session));
                Assert.Equal(ActionResult.Success, CustomActions.SendInstallationFinishedMetric(session));

                // Each event carries its name in file, the CustomActionData in subject and the
                // registry's InstallationId in installation_id.
                Assert.Equal(new[] { "InstallationStarted", "InstallationFinished" }, collector.Events.Select(e => (string)e["file"]));
                Assert.All(collector.Events, e => Assert.Equal("Version=1.2.3", (string)e["subject"]));
                Assert.All(collector.Events, e => Assert.Equal(installationId, (string)e["installation_id"]));
            }
        }

        [Fact]
        public void MetricActionSucceedsWithNoCollectorListening()
        {
            // The port is free when checked but nothing listens on it, so the post fails; the
            // action must still return Success.
            Environment.SetEnvironmentVariable("JALVORA_METRICS_ENDPOINT", $"http://127.0.0.1:{FreePort()}/");
            session["CustomActionData"] = "Version=1.2.3";

            Assert.Equal(ActionResult.Success, CustomActions.SendInstallationStartedMetric(session));
        }

        [Fact]
        public void AssignedRegistryKeyInstanceReplacesHklm()
        {
            var substitute = new SubstituteKey();
            CustomActions.RegistryKeyInstance = substitute;

            CustomActions.AddRolloutId(session);

            Assert.InRange((int)substitute.Values["RolloutID"], 1, 100);
            // HKLM stays untouched when a substitute is assigned.
            Assert.Null(ReadValue("RolloutID"));
        }

        private static string FirstMissingKey(string path)
        {
            // TrimEnd drops a trailing backslash, which would otherwise yield an empty last name.
            string[] names = path.TrimEnd('\\').Split('\\');
            // Starting at two names skips the hive's Software key. For Software\Box\JalvoRa, it
            // checks Software\Box, then Software\Box\JalvoRa, returning the first missing one, or
            // null when both exist so nothing is deleted.
            for (int count = 2; count <= names.Length; count++)
            {
                string key = string.Join("\\", names, 0, count);
                if (Registry.LocalMachine.OpenSubKey(key) == null)
                {
                    return key;
                }
            }
            return null;
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static object ReadValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(applicationPath))
            {
                return key.GetValue(name);
            }
        }

        private static void WriteValue(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(applicationPath, true))
            {
                key.SetValue(name, value);
            }
        }

        private static void CreateFile(string path)
        {
            // Creates every missing parent folder, e.g. both nested and its parent in the cache
            // test.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "test");
        }

        private void AddUninstallEntry(string code, string quietUninstallString)
        {
            string name = "JalvoRaTest" + uninstallEntries.Count;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstallPath + name))
            {
                // Stored as a one-element REG_MULTI_SZ.
                key.SetValue("BundleUpgradeCode", new[] { code }, RegistryValueKind.MultiString);
                key.SetValue("QuietUninstallString", quietUninstallString);
            }
            uninstallEntries.Add(name);
        }

        /// <summary>
        /// A script that records its arguments in NAME.args beside it and exits with the given code.
        /// </summary>
        private string WriteUninstaller(string name, int exitCode)
        {
            string script = Path.Combine(temp, name + ".sh");
            // "$@" writes all arguments, space-separated, into NAME.args, which is how the tests
            // see what the action passed.
            File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > \"{Path.Combine(temp, name + ".args")}\"\nexit {exitCode}\n");
            // Marks the script executable and waits, so it can be run as soon as this method
            // returns.
            Process.Start("chmod", $"+x \"{script}\"").WaitForExit();
            return script;
        }

        /// <summary>
        /// The test's own receiving end for metrics: an HttpListener on 127.0.0.1 that
        /// JALVORA_METRICS_ENDPOINT points at. It keeps each posted event and answers 204.
        /// </summary>
        private sealed class Collector : IDisposable
        {
            /// <summary>
            /// Filled by the background Receive task and read by the test thread after each action
            /// returns.
            /// </summary>
            public readonly List<JObject> Events = new List<JObject>();

            private readonly HttpListener listener = new HttpListener();

            public Collector()
            {
                // The listener is started before the variable is set, so the actions only ever see
                // a live endpoint.
                string endpoint = $"http://127.0.0.1:{FreePort()}/";
                listener.Prefixes.Add(endpoint);
                listener.Start();
                Environment.SetEnvironmentVariable("JALVORA_METRICS_ENDPOINT", endpoint);
                // Started without being awaited; it runs until the listener is closed.
                Task.Run(Receive);
            }

            private async Task Receive()
            {
                // Close in Dispose ends the loop; the pending GetContextAsync then ends with an
                // exception inside this unawaited task.
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // Each body must be a JSON array with exactly one object; Single throws
                        // otherwise, which stops the loop.
                        Events.Add((JObject)JArray.Parse(reader.ReadToEnd()).Single());
                    }
                    // 204 tells the sender the post succeeded with no response body.
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Every open returns the same instance, so hive and path are ignored and all values land
        /// in one dictionary.
        /// </summary>
        private sealed class SubstituteKey : IRegistryKey
        {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            public IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => this;

            public IRegistryKey OpenSubKey(string name, bool writable) => this;

            public void SetValue(string name, object value, RegistryValueKind valueKind) => Values[name] = value;

            public void DeleteValue(string name) => Values.Remove(name);

            public void Flush() { }

            public string[] GetSubKeyNames() => new string[0];

            /// <summary>
            /// A missing name gives null, as RegistryKey.GetValue does.
            /// </summary>
            public object GetValue(string name) => Values.TryGetValue(name, out object value) ? value : null;

            public void Dispose() { }
        }
    }
}
