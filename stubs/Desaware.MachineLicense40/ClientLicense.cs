// Stand-in for Desaware.MachineLicense40, Desaware's commercial licensing client, and its licence server.
// Written from the callers in src/ZalvaNo/Licensing/Activation.cs; only the members they use.
// The licence server always refuses: no key installs, so Licensed is never true.
// The trial is real: its start is kept per product beside the license file and never restarts.
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Desaware.MachineLicense40
{
    public enum ValidationStatus
    {
        vsNotInstalled,
        vsNotLoadedForVerification,
        vsVMIssue,
        vsDemo,
        vsDemoExpired
    }

    public enum InstallErrorResults
    {
        ierSuccess,
        ierOverride,
        ierBlacklisted,
        ierMultipleOverrideRequired,
        ierProductNotAvailableForDemoInstallation
    }

    public enum InstallationModes
    {
        imFirstTime
    }

    public enum TimeServerOptions
    {
        NoServer
    }

    public class ClientLicenseEventArgs : EventArgs
    {
        public InstallErrorResults InstallResults { get; set; }
    }

    public class SaveLicenseEventArgs : EventArgs
    {
        public bool DoNotOverwriteExistingLicense { get; set; }
    }

    public class ClientLicense
    {
        public delegate void DeferredInstallCompleteEventHandler(object sender, ClientLicenseEventArgs e);

        public delegate void KillRecentLicenseEventHandler(object sender, SaveLicenseEventArgs e);

        // Every call answers at once, so nothing is deferred and neither event is raised.
#pragma warning disable CS0067
        public event DeferredInstallCompleteEventHandler DeferredInstallComplete;

        public event KillRecentLicenseEventHandler KillRecentLicense;
#pragma warning restore CS0067

        private readonly string _productCode;
        private readonly StringBuilder _diagnostics = new();

        public ClientLicense(string productCode, string productVersion, string productKey)
        {
            _productCode = productCode;
        }

        public int DefaultMatchAlgorithm { get; set; }

        public string[] LicenseServers { get; set; }

        public string LicenseFilePath { get; set; }

        public int DemoExpiration { get; set; }

        public TimeServerOptions TimerServerSettings { get; set; }

        public int ServerTimeout { get; set; }

        public SourceLevels DiagnosticLevel { get; set; }

        // Only the licence server grants a licence, and it always refuses.
        public bool Licensed => false;

        public bool DemoVersion { get; private set; }

        public int DemoDaysRemaining { get; private set; }

        public string InstallationSerial { get; private set; } = "";

        public ValidationStatus VerifyLicense(bool reload)
        {
            _diagnostics.Length = 0;
            DemoVersion = false;
            DemoDaysRemaining = 0;
            InstallationSerial = "";
            string[] lines = File.Exists(LicenseFilePath) ? File.ReadAllLines(LicenseFilePath) : new string[0];
            if (lines.Length < 3 || lines[0] != _productCode)
            {
                Trace("License not loaded during VerifyLicense: no license file for this product.");
                return ValidationStatus.vsNotInstalled;
            }

            InstallationSerial = lines[1];
            DemoDaysRemaining = DaysRemaining(ParseDate(lines[2]));
            DemoVersion = DemoDaysRemaining > 0;
            Trace($"Demo license {InstallationSerial} loaded, {DemoDaysRemaining} days remaining.");
            return DemoVersion ? ValidationStatus.vsDemo : ValidationStatus.vsDemoExpired;
        }

        public InstallErrorResults InstallDemo(InstallationModes mode)
        {
            string recordPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(LicenseFilePath)), _productCode + ".trial");
            if (!File.Exists(recordPath))
            {
                File.WriteAllText(recordPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }

            string started = File.ReadAllText(recordPath).Trim();
            if (DaysRemaining(ParseDate(started)) <= 0)
            {
                return InstallErrorResults.ierProductNotAvailableForDemoInstallation;
            }

            InstallationSerial = Guid.NewGuid().ToString("N");
            File.WriteAllLines(LicenseFilePath, new[] { _productCode, InstallationSerial, started });
            return InstallErrorResults.ierSuccess;
        }

        public InstallErrorResults InstallLicense(string licenseKey, InstallationModes mode)
        {
            return InstallErrorResults.ierProductNotAvailableForDemoInstallation;
        }

        public bool VerifyInstallationCode(string installationCode) => false;

        public object PluginCommand(string plugin, string command, IDictionary parameters, bool useServer) => null;

        public string GetDiagnosticsText() => _diagnostics.ToString();

        public string GetResultDescription(InstallErrorResults result)
        {
            switch (result)
            {
                case InstallErrorResults.ierSuccess: return "The license was installed.";
                case InstallErrorResults.ierOverride: return "An existing license was overridden.";
                case InstallErrorResults.ierBlacklisted: return "The license key is blocked.";
                case InstallErrorResults.ierMultipleOverrideRequired: return "The license key has been installed too many times.";
                case InstallErrorResults.ierProductNotAvailableForDemoInstallation: return "The license server did not grant this installation.";
                default: return $"Unknown result {(int) result}.";
            }
        }

        private int DaysRemaining(DateTime started)
        {
            return Math.Max(0, DemoExpiration - (int) (DateTime.UtcNow - started).TotalDays);
        }

        private static DateTime ParseDate(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private void Trace(string message)
        {
            if ((DiagnosticLevel & SourceLevels.Verbose) == SourceLevels.Verbose)
            {
                _diagnostics.Append(message).Append(' ');
            }
        }
    }
}
