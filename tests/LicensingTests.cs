/*
 * Tests the license manager, its registry stores and the about form against real files and the
 * current user's registry. xUnit builds a new instance of the class for each test, so each test
 * gets its own temp folder and registry key, and Dispose removes both. Because of that, no test
 * sees another's license file, trial record or stored code. Manager builds a fresh LicenseManager
 * over the shared store and license path. A test can therefore make several managers in a row,
 * each reading what the earlier ones left on disk and in the registry.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZalvaNoDLSW;

public sealed class LicensingTests : IDisposable
{
    private const string Product = "ZalvaNoTests";
    /// <summary>
    /// This folder holds both the .lic file and the .trial record that the tests read or plant.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _key = @"Software\ZalvaNo\Tests\" + Guid.NewGuid().ToString("N");
    private readonly RegistryLicenseStore _store;

    public LicensingTests()
    {
        Directory.CreateDirectory(_dir);
        _store = new RegistryLicenseStore(_key, null);
    }

    public void Dispose()
    {
        // Passing false lets Dispose succeed when a test never created the key.
        Registry.CurrentUser.DeleteSubKeyTree(_key, false);
        Directory.Delete(_dir, true);
    }

    private string LicenseFile => Path.Combine(_dir, Product + ".lic");

    /// <summary>
    /// The defaults match the example program: 30 trial days, the normal state and automatic trial
    /// install.
    /// </summary>
    private LicenseManager Manager(int demoExpiration = 30,
        LicenseContext.LicenseState2 state = LicenseContext.LicenseState2.Normal,
        LicenseContext.DemoMode2 demoMode = LicenseContext.DemoMode2.AutoInstall)
    {
        LicenseSettings settings = new LicenseSettings(Product, "1.0", "key", LicenseFile, demoExpiration, LicenseSettings.MatchAlgorithm2.Default);
        return new LicenseManager(new LicenseContext(_store, state, demoMode, settings));
    }

    [Fact]
    public void VerifyAtStartInstallsTheTrial()
    {
        LicenseManager manager = Manager();
        Assert.True(manager.VerifyWithRetries());
        Assert.Equal(30u, manager.GetDemoDaysRemaining());
        Assert.Equal("Unlicensed version for evaluation use only.", manager.GetLicenseInfo());
        Assert.True(File.Exists(LicenseFile));
    }

    [Fact]
    public void VerifyInstallsNoTrialForIntegrationOnlyOrWithoutAutoInstall()
    {
        Assert.True(Manager(state: LicenseContext.LicenseState2.IntegrationOnly).VerifyWithRetries());
        Assert.False(File.Exists(LicenseFile));
        LicenseManager manager = Manager(demoMode: LicenseContext.DemoMode2.None);
        Assert.True(manager.VerifyWithRetries());
        Assert.Equal(0u, manager.GetDemoDaysRemaining());
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public void TrialThatHasRunOutIsNotInstalledAgain()
    {
        // The first manager records when the trial started. The second, with zero trial days,
        // finds the trial run out, installs no new one and still verifies.
        Assert.True(Manager().VerifyWithRetries());
        LicenseManager manager = Manager(demoExpiration: 0);
        Assert.True(manager.VerifyWithRetries());
        Assert.Equal(0u, manager.GetDemoDaysRemaining());
        Assert.Contains("id 4 ", manager.GetDiagnostics());
    }

    [Fact]
    public void StoredInstallCodeThatDoesNotVerifyDeletesTheLicenseButKeepsTheTrialStart()
    {
        // A trial start planted ten days back makes the expected remainder 30 - 10 = 20 days, and
        // that start must survive the reinstall below.
        File.WriteAllText(Path.Combine(_dir, Product + ".trial"), DateTime.UtcNow.AddDays(-10).ToString("o", CultureInfo.InvariantCulture));
        Assert.True(Manager().VerifyWithRetries());
        string serial = File.ReadAllLines(LicenseFile)[1];
        // Writing InstallCode straight into the store's key leaves a code that does not verify.
        // The next Verify then drops the license and installs a trial with a new serial.
        Registry.CurrentUser.CreateSubKey(_key).SetValue("InstallCode", "ABCD-1234");
        LicenseManager manager = Manager();
        Assert.True(manager.VerifyWithRetries());
        Assert.Contains(" df ", manager.GetDiagnostics());
        Assert.NotEqual(serial, File.ReadAllLines(LicenseFile)[1]);
        Assert.Equal(20u, manager.GetDemoDaysRemaining());
    }

    [Fact]
    public void ActivateRefusesTheKeyAndClearsTheStoredOne()
    {
        LicenseManager manager = Manager();
        manager.VerifyWithRetries();
        _store.SaveInstallCode("OLD");
        // The key contains an en dash. The refusal must still empty the stored active code and
        // delete the license file.
        LicenseResult result = manager.Activate("ABCD-1234 – EFGH");
        Assert.False(result.Licensed);
        Assert.StartsWith("This license key is invalid.", result.Message);
        Assert.Equal("", _store.InstallCodeActive());
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public void QueriesWhileUnlicensed()
    {
        LicenseManager manager = Manager();
        manager.VerifyWithRetries();
        Assert.False(manager.VerifyInstallCode("ABCD-1234"));
        Assert.False(manager.CheckRevocation());
        Assert.EndsWith("NLKS ", manager.GetDiagnostics());
        manager.ResetDiagnostics();
        Assert.Equal("", manager.GetDiagnostics());
    }

    [Fact]
    public void LicenseStoresKeepTheirSettings()
    {
        // A store made with a second argument keeps its code apart from the default store on the
        // same key.
        ILicenseStore administrative = new RegistryLicenseStore(_key, "Admin");
        administrative.SaveInstallCode("KEY");
        Assert.Equal("KEY", administrative.InstallCodeActive());
        Assert.Equal("", _store.InstallCodeActive());
        Assert.False(_store.HideLicenseKey());
        // UIHideLK lives in an Options subkey under the store's key, and setting it to 1 turns
        // HideLicenseKey on.
        Registry.CurrentUser.CreateSubKey(_key + @"\Options").SetValue("UIHideLK", 1);
        Assert.True(_store.HideLicenseKey());

        // With an empty key, the store keeps no saved code and never reports the key as hidden.
        ILicenseStore unrooted = new RegistryLicenseStore("", null);
        unrooted.SaveInstallCode("KEY");
        Assert.Equal("", unrooted.InstallCode());
        Assert.False(unrooted.HideLicenseKey());
        // NullLicenseStore ignores saves and answers null, not an empty string.
        ILicenseStore none = new NullLicenseStore();
        none.SaveInstallCode("KEY");
        Assert.Null(none.InstallCodeActive());
    }

    [Fact]
    public void AboutFormShowsProductDescriptionAndWarning()
    {
        // The test assembly's own version info supplies the product name that the title is checked
        // against.
        string executable = typeof(LicensingTests).Assembly.Location;
        using AboutForm form = new AboutForm(executable, "Licence text");
        Assert.Equal("About " + FileVersionInfo.GetVersionInfo(executable).ProductName, form.Text);
        Assert.Equal("Licence text", form.Controls.Find("textBoxDescription", true)[0].Text);
        Assert.StartsWith("Warning:", form.Controls.Find("labelWarning", true)[0].Text);
    }
}
