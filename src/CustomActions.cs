/*
 * Installer custom actions that keep per-machine values under a fixed application key in the
 * 32-bit HKLM view, delete local-data and log folders on a plain uninstall, remove a separate
 * bundle by running its quiet uninstall command, and post JSON metrics over HTTP. All registry
 * access goes through RegistryKeyInstance, so an assigned IRegistryKey replaces the real registry
 * for every action. Each action logs its start and end through the Windows Installer session,
 * catches its own exceptions and returns Success, with some failures recorded only in the static
 * ExecutionThrowedException flag. Each metric reads back the installation id that
 * AddInstallationId stored.
 */
namespace Box.JalvoRa.Installer.CustomActions
{
    using Box.JalvoRa.Installer.CustomActions.Interfaces;
    using Box.JalvoRa.Installer.CustomActions.Wrappers;
    using Microsoft.Deployment.WindowsInstaller;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Http;
    using System.Reflection;
    using System.Text;
    using System.IO;

    public class CustomActions
    {
        /// <summary>
        /// Value names stored under applicationPath: a DWord rollout id, a string installation id
        /// and the string installation path.
        /// </summary>
        private const string rolloutIdkeyName = "RolloutID";
        private const string installationIdkeyName = "InstallationId";
        private const string pathKeyName = "Path";
        
        /// <summary>
        /// Relative to HKLM. Every caller opens it through the Registry32 view, so on 64-bit
        /// Windows it resolves under the WOW6432Node branch.
        /// </summary>
        private const string applicationPath = @"Software\Box\JalvoRa";

        /// <summary>
        /// Inclusive lower bound of the random rollout id.
        /// </summary>
        private const int minRolloutId = 1;

        /// <summary>
        /// Inclusive upper bound; AddRolloutId passes maxRolloutId + 1 because Random.Next excludes
        /// its upper bound.
        /// </summary>
        private const int maxRolloutId = 100;

        /// <summary>
        /// Relative to the LocalApplicationData folder of the account the action runs under.
        /// </summary>
        private const string AppDataDirectory = "Box\\JalvoRa";

        /// <summary>
        /// Also relative to LocalApplicationData; removed by RemoveLogsUninstall.
        /// </summary>
        private const string LogsDirectory = "Box\\JalvoRaLogs";

        /// <summary>
        /// Relative to the installation path read from the registry Path value, not to
        /// LocalApplicationData.
        /// </summary>
        private const string AutoupdaterLogsDirectory = "Logs";

        /// <summary>
        /// Backing field for RegistryKeyInstance; null means the real registry is used.
        /// </summary>
        private static IRegistryKey registryKeyInstance = null;

        /// <summary>
        /// Process-wide guard so SendMetric changes ServicePointManager.SecurityProtocol only on
        /// the first metric sent.
        /// </summary>
        private static bool setTLS = false;

        /// <summary>
        /// When a key has been assigned, every action uses it. Otherwise each get builds a new
        /// wrapper over HKLM, and callers only use it to call OpenBaseKey, which opens its own base
        /// key.
        /// </summary>
        public static IRegistryKey RegistryKeyInstance
        {
            get
            {
                if (registryKeyInstance == null)
                {
                    // Not cached: a later get with no assigned key builds another wrapper.
                    return new RegistryKeyWrapper(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32));
                }
                return registryKeyInstance;
            }
            set
            {
                registryKeyInstance = value;
            }
        }

        /// <summary>
        /// Set to true when an action catches an exception. The rollout and installation id actions
        /// reset it to false on success, and RemoveCacheFolderUninstall only ever sets it to true.
        /// </summary>
        public static bool ExecutionThrowedException { get; set; }

        [CustomAction]
        public static ActionResult AddInstallationId(Session session)
        {
            WriteLog("Begin AddInstallationId custom action", session);
            try
            {
                using (IRegistryKey hklm = RegistryKeyInstance.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    string installationId = Guid.NewGuid().ToString();
                    // OpenSubKey returns null when the application key is missing. The GetValue
                    // call then throws, and the catch below logs the exception and sets the flag.
                    using (IRegistryKey key = hklm.OpenSubKey(applicationPath, true))
                    {
                        // The id is written only when absent, so a repair or reinstall keeps the
                        // existing id and later metrics stay tied to it.
                        if(key.GetValue(installationIdkeyName) == null)
                        {
                            key.SetValue(installationIdkeyName, installationId, RegistryValueKind.String);
                            // Flush commits the value to storage now instead of waiting for the
                            // key to be closed lazily.
                            key.Flush();
                        }
                    }
                }
                ExecutionThrowedException = false;
            }
            catch (Exception exception)
            {
                WriteLog($"An error occurs when trying to add installation id. {exception.ToString()}", session);
                ExecutionThrowedException = true;
            }
            WriteLog("Finish AddInstallationId custom action", session);
            // Success is returned even after a failure, so a registry problem never aborts the
            // installation; only the log and the flag record it.
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult AddRolloutId(Session session)
        {
            WriteLog("Begin AddRolloutId custom action", session);
            try
            {
                using (IRegistryKey hklm = RegistryKeyInstance.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (IRegistryKey key = hklm.OpenSubKey(applicationPath, true))
                    {
                        var random = new Random();
                        // Random.Next(1, 101) yields 1 to 100 inclusive. Each run overwrites the
                        // previous rollout id.
                        int rolloutId = random.Next(minRolloutId, maxRolloutId + 1);
                        key.SetValue(rolloutIdkeyName, rolloutId, RegistryValueKind.DWord);
                        key.Flush();
                    }
                }
                ExecutionThrowedException = false;
            }
            catch (Exception exception)
            {
                WriteLog($"An error occurs when trying to add rollout id. {exception.ToString()}", session);
                ExecutionThrowedException = true;
            }
            WriteLog("Finish AddRolloutId custom action", session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveRolloutId(Session session)
        {
            WriteLog("Begin RemoveRolloutId custom action", session);
            try
            {
                using (IRegistryKey hklm = RegistryKeyInstance.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {

                    using (IRegistryKey applicationKey = hklm.OpenSubKey(applicationPath, true))
                    {
                        // A missing key skips deletion without error. A missing value still makes
                        // DeleteValue throw ArgumentException, which the catch below logs and
                        // flags.
                        if (applicationKey != null)
                        {
                            applicationKey.DeleteValue(rolloutIdkeyName);
                        }
                    }
                }
                ExecutionThrowedException = false;
            }
            catch (Exception exception)
            {
                WriteLog($"An error occurs when trying to delete rollout id. {exception.ToString()}", session);
                ExecutionThrowedException = true;
            }
            WriteLog("Finish RemoveRolloutId custom action", session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveCacheFolderUninstall(Session session)
        {
            WriteLog("Begin RemoveCacheFolderUninstall custom action", session);
            try
            {
                // Windows Installer sets UPGRADINGPRODUCTCODE only when this product is being
                // removed by an upgrade. An empty value means a plain uninstall, so the cache
                // survives upgrades. A null session skips all work.
                if (session != null && string.IsNullOrEmpty(session["UPGRADINGPRODUCTCODE"].ToString()))
                {
                    WriteLog("BFO uninstall in progress...", session);
                    string appDataDirectory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            AppDataDirectory);

                    if (System.IO.Directory.Exists(appDataDirectory))
                    {
                        // Recursive delete of the folder and everything under it. A locked file
                        // throws partway through, leaving the rest in place and setting the flag.
                        System.IO.Directory.Delete(appDataDirectory, true);
                        WriteLog($"BFO Cache Folder {appDataDirectory} deleted", session);
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLog($"An error occurred when trying to delete cache folder. {exception}", session);
                ExecutionThrowedException = true;
            }
            WriteLog("Finish RemoveCacheFolderUninstall custom action", session);
            return ActionResult.Success;
        }

        /// <summary>
        /// Has three outcomes. A missing key logs and returns null. A missing Path value gives an
        /// empty string, because Convert.ToString of null returns empty, and nothing is logged.
        /// Otherwise it returns the value as a string. Exceptions from opening keys reach the
        /// caller.
        /// </summary>
        protected static string GetInstallationPath(Session session)
        {
            using (IRegistryKey hklm = RegistryKeyInstance.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (IRegistryKey applicationKey = hklm.OpenSubKey(applicationPath, false))
                {
                    if (applicationKey != null)
                    {
                        return Convert.ToString(applicationKey.GetValue(pathKeyName));
                    }
                }
            }

            WriteLog($"BFO installation path not found in registry.", session);
            return null;
        }

        [CustomAction]
        public static ActionResult RemoveLogsUninstall(Session session)
        {
            WriteLog("Begin RemoveLogsUninstall custom action", session);
            try
            {
                // Same plain-uninstall test as RemoveCacheFolderUninstall: nothing is removed
                // during an upgrade or without a session.
                if (session != null && string.IsNullOrEmpty(session["UPGRADINGPRODUCTCODE"].ToString()))
                {
                    WriteLog("BFO - remove application logs in progress...", session);
                    string logDirectory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            LogsDirectory);

                    if (System.IO.Directory.Exists(logDirectory))
                    {
                        // A failure here jumps to the catch and skips the autoupdater log removal
                        // below, because both share one try block.
                        System.IO.Directory.Delete(logDirectory, true);
                        WriteLog($"BFO Logs Folder {logDirectory} deleted", session);
                    }

                    WriteLog("BFO - remove autoupdater logs in progress...", session);
                    string installationPath = GetInstallationPath(session);
                    // Both outcomes of GetInstallationPath with no usable path, null and empty,
                    // skip the autoupdater folder.
                    if (!string.IsNullOrEmpty(installationPath))
                    {
                        string autoupdaterLogsDirectory = Path.Combine(
                        installationPath, AutoupdaterLogsDirectory);

                        if (System.IO.Directory.Exists(autoupdaterLogsDirectory))
                        {
                            System.IO.Directory.Delete(autoupdaterLogsDirectory, true);
                            WriteLog($"BFO Autoupdater Logs Folder {autoupdaterLogsDirectory} deleted", session);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The error is only logged; ExecutionThrowedException is left unchanged.
                WriteLog($"An error occurred when trying to delete logs folder. {exception}", session);
            }
            WriteLog("Finish RemoveLogsUninstall custom action", session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UninstallWiXProduct(Session session)
        {
            // Prefixes every message with the action name so its lines can be told apart in the
            // installer log.
            void Log(string message)
            {
                WriteLog("UninstallWiXProduct " + message, session);
            }

            Log("Started");

            try
            {
                using (IRegistryKey hklm = RegistryKeyInstance.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // Scanned through the 32-bit view, so only uninstall entries in that view are
                    // seen.
                    string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

                    // Fixed upgrade code identifying the one bundle this action removes.
                    string bundleUpgradeCode = "{DBA3D82B-2DB4-4C07-AFC2-85FA3E5B0FDA}";

                    // If the Uninstall key is missing, registryKey is null and GetSubKeyNames
                    // throws; the outermost catch logs it and sends a failure metric.
                    using (IRegistryKey registryKey = hklm.OpenSubKey(keyName, false))
                    {
                        Log($"Processing {keyName}");

                        string[] subKeyNames = registryKey.GetSubKeyNames();

                        foreach (string subKeyName in subKeyNames)
                        {
                            Log($"Processing subkey {subKeyName}");

                            try
                            {
                                // Skip to next subkey on any failures
                                using (IRegistryKey subKey = registryKey.OpenSubKey(subKeyName, false))
                                {
                                    object bundleUpgradeCodes = subKey.GetValue("BundleUpgradeCode");

                                    // BundleUpgradeCode must be a multi-string value, which the
                                    // registry API returns as string[]. Any other type is skipped.
                                    if (bundleUpgradeCodes == null || !(bundleUpgradeCodes is string[]))
                                        continue;

                                    string[] codes = bundleUpgradeCodes as string[];

                                    // Only entries listing exactly this one code match. A list
                                    // holding it alongside other codes is skipped.
                                    if (codes.Length != 1 || codes[0] != bundleUpgradeCode)
                                        continue;

                                    Log("bundleUpgradeCode is " + codes[0]);

                                    object quietUninstallString = subKey.GetValue("QuietUninstallString");
                                    if (quietUninstallString != null && quietUninstallString is string)
                                    {
                                        string quietUninstallStr = quietUninstallString as string;

                                        // Skip to next subkey on any failures
                                        try
                                        {
                                            Log("Executing " + quietUninstallStr);

                                            // The command must begin with a quoted executable
                                            // path. Missing quotes are reported as an invalid
                                            // string and the scan moves on.
                                            int first = quietUninstallStr.IndexOf("\"");
                                            if (first == -1)
                                            {
                                                Log("Didn't find first quote");
                                                SendWixUninstallFailedMetric("Invalid uninstall str " + quietUninstallStr, session);
                                                continue;
                                            }

                                            int second = quietUninstallStr.IndexOf("\"", first + 1);
                                            if (second == -1)
                                            {
                                                Log("Didn't find second quote");
                                                SendWixUninstallFailedMetric("Invalid uninstall str " + quietUninstallStr, session);
                                                continue;
                                            }

                                            // For "C:\a\b.exe" /x the quotes sit at 0 and 11,
                                            // giving filename Substring(1, 10) = C:\a\b.exe and
                                            // arguments "/x", the trimmed text after index 11.
                                            string filename = quietUninstallStr.Substring(first + 1, second - first - 1);
                                            string arguments = quietUninstallStr.Substring(second + 1).Trim();

                                            Log("filename: " + filename);
                                            Log("arguments: " + arguments);

                                            // A missing executable is skipped without sending a
                                            // metric.
                                            if (File.Exists(filename) == false)
                                            {
                                                Log("Filename doesn't exist, skipping");
                                                continue;
                                            }

                                            ProcessStartInfo info = new ProcessStartInfo();
                                            info.WindowStyle = ProcessWindowStyle.Hidden;

                                            info.FileName = filename;
                                            info.Arguments = arguments;

                                            // Shell execution must be off for standard output and
                                            // error to be redirected.
                                            info.UseShellExecute = false;
                                            info.RedirectStandardError = true;
                                            info.RedirectStandardOutput = true;

                                            using (Process process = new Process())
                                            {
                                                process.StartInfo = info;
                                                process.Start();

                                                TimeSpan timeout = TimeSpan.FromMinutes(5);
                                                // Waits up to 300000 ms. On timeout the process is
                                                // left running and no metric is sent.
                                                if (process.WaitForExit((int)timeout.TotalMilliseconds) == false)
                                                {
                                                    Log("Wait for exit failed");
                                                }
                                                else
                                                {
                                                    Log($"Process exited with code {process.ExitCode}");

                                                    if (process.ExitCode != 0)
                                                    {
                                                        // Only a non-zero exit code is reported; exit code 0
                                                        // sends nothing.
                                                        SendWixUninstallFailedMetric($"Exit code {process.ExitCode}", session);
                                                    }
                                                }
                                                // Scanning stops once one matching command has been
                                                // started, whether it timed out, failed or
                                                // succeeded. An exception thrown before or during
                                                // the start instead lets the scan go on to the next
                                                // subkey.
                                                break;
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            Log($"Exception executing uninstall: {exception}");
                                            SendWixUninstallFailedMetric($"Exception {exception}", session);
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                Log($"Inner exception {exception}");
                                SendWixUninstallFailedMetric($"Exception {exception}", session);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log($"Outter exception {exception}");
                SendWixUninstallFailedMetric($"Exception {exception}", session);
            }

            Log("Finished");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SendInstallationStartedMetric(Session session)
        {
            // The metric details are the CustomActionData available to the action, converted to
            // text.
            SendMetric("InstallationStarted", session.CustomActionData.ToString(), session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SendInstallationFinishedMetric(Session session)
        {
            SendMetric("InstallationFinished", session.CustomActionData.ToString(), session);
            return ActionResult.Success;
        }

        private static void SendWixUninstallFailedMetric(string errorDetails, Session session)
        {
            // Every bundle-removal problem is sent under the single event type WixUninstallFailed,
            // with the specific cause in the details.
            SendMetric("WixUninstallFailed", errorDetails, session);
        }

        private static void SendMetric(string eventType, string details, Session session)
        {
            // The JALVORA_METRICS_ENDPOINT environment variable, when set, overrides the built-in
            // endpoint.
            string metricsEndpoint = Environment.GetEnvironmentVariable("JALVORA_METRICS_ENDPOINT") ?? "https://client-log.example/index.php?rm=gen204_json_record";

            if (!setTLS)
            {
                // This setting is process-wide and sits outside the try, so it applies to any
                // later HTTP use in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                setTLS = true;
            }

            try
            {
                WriteLog("Sending metric " + eventType + " with " + details, session);
                using (var httpClient = new HttpClient())
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, metricsEndpoint))
                    {
                        // The reported version is the file version of this custom-action assembly.
                        string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                        Guid uid = Guid.NewGuid();
                        string platform = Environment.OSVersion.Version.ToString();
                        // Whole seconds since the Unix epoch, cast to int, sent in the duration
                        // field.
                        int epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

                        // The body is a JSON array holding one object, whose property names become
                        // the JSON keys as written. A fresh uid is made for each metric, and
                        // installation_id is empty when it can't be read.
                        var payload = new[] {
                            new
                            {
                                team = "bfo_metrics_autoupgrade",
                                file = eventType,
                                version = fileVersion,
                                platform = platform,
                                uid = uid.ToString(),
                                duration = epoch,
                                subject = details,
                                installation_id = GetInstallationId(session)
                            }
                         };

                        var json = JsonConvert.SerializeObject(payload);

                        var content = new StringContent(json, Encoding.UTF8, "application/json");

                        request.RequestUri = new Uri(metricsEndpoint);
                        request.Method = HttpMethod.Post;
                        request.Content = content;

                        // Result blocks until the response arrives. Network failures surface as an
                        // exception caught below, and a non-success status is only logged, so
                        // sending a metric never fails an action.
                        var response = httpClient.SendAsync(request).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            WriteLog($"Metrics sent to the endpoint with status code {response.StatusCode}", session);
                        }
                        else
                        {
                            WriteLog($"Metrics was not sent to the endpoint, response: {response.StatusCode}", session);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLog($"Error: {exception}", session);
            }
        }

        /// <summary>
        /// A null session makes logging a no-op, so helpers can run without an installer session.
        /// </summary>
        private static void WriteLog(string message, Session session)
        {
            if(session != null)
            {
                session.Log(message);
            }
        }

        /// <summary>
        /// Returns the stored id. It returns an empty string when the value is absent
        /// (Convert.ToString of null) or when the key is missing, in which case the resulting
        /// exception is caught and logged.
        /// </summary>
        private static string GetInstallationId(Session session)
        {
            WriteLog("GetInstallationId called", session);
            try
            {
                using (IRegistryKey hklm = RegistryKeyInstance.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (IRegistryKey key = hklm.OpenSubKey(applicationPath, false))
                    {
                        return Convert.ToString(key.GetValue(installationIdkeyName));
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLog($"An error occurred when trying to read installation id. {exception.ToString()}", session);
            }
            return "";
        }
    }
}
