/*
 * Runs the licensing module once, against a registry store and a license file kept beside the
 * executable. It prints the verification result, the trial days and the license text. When a key
 * argument is given, it checks that key, activates it and checks revocation. It then prints
 * diagnostics and shows the about dialog.
 */
using System;
using System.IO;

// Plays the product that uses the licensing module.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string executable = typeof(Program).Assembly.Location;
        // The license file goes in the executable's own folder, and the trial lasts 30 days.
        LicenseSettings settings = new LicenseSettings("ZalvaNoExample", "1.0", "ZalvaNoExampleProductKey",
            Path.Combine(Path.GetDirectoryName(executable), "ZalvaNoExample.lic"), 30, LicenseSettings.MatchAlgorithm2.Default);
        LicenseContext context = new LicenseContext(new RegistryLicenseStore(@"Software\ZalvaNo\Example", null),
            LicenseContext.LicenseState2.Normal, LicenseContext.DemoMode2.AutoInstall, settings);
        LicenseManager manager = new LicenseManager(context);

        Console.WriteLine($"Verified: {manager.VerifyWithRetries()}");
        Console.WriteLine($"Trial days remaining: {manager.GetDemoDaysRemaining()}");
        Console.WriteLine(manager.GetLicenseInfo());
        if (args.Length > 0)
        {
            // Only the first argument is read, and it serves as the key for both the install-code
            // check and activation.
            Console.WriteLine($"Install code verified: {manager.VerifyInstallCode(args[0])}");
            LicenseResult result = manager.Activate(args[0]);
            Console.WriteLine($"Licensed: {result.Licensed}");
            Console.WriteLine(result.Message);
            Console.WriteLine($"Revoked: {manager.CheckRevocation()}");
        }

        Console.WriteLine($"Diagnostics: {manager.GetDiagnostics()}");
        // The about dialog takes the license text as its description, which the tests check
        // through textBoxDescription.
        new AboutForm(executable, manager.GetLicenseInfo()).ShowDialog();
    }
}
