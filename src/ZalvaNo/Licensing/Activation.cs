/*
 * Checks, activates and reports a machine license through the Desaware ClientLicense library,
 * keeping the accepted key in an ILicenseStore. That store is either the per-user registry store
 * or a store that keeps nothing. LicenseManager builds a fresh ClientLicense from the
 * LicenseContext's settings on every verification attempt, and appends short progress codes and
 * exception text to one shared diagnostics buffer. VerifyWithRetries or TryVerify has to run
 * first, because only that path creates the license object; calls made before it fail inside their
 * own catch blocks and return their fallback values. AboutForm shows version details and license
 * text in a fixed dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using ZalvaNoDLSW;
using Desaware.MachineLicense40;

#region internal classes

/// <summary>
/// Keeps license values under HKEY_CURRENT_USER at the given root key; with an empty root key every
/// read returns its default and every write does nothing.
/// </summary>
sealed class RegistryLicenseStore : ILicenseStore
{
    private readonly string _rootKey;
    /// <summary>
    /// Appended to the install-code value names, so "InstallCode" with a suffix "X" becomes the
    /// value "InstallCodeX".
    /// </summary>
    private readonly string _administrativeKeySuffix;

    internal RegistryLicenseStore(string rootKey, string administrativeKeySuffix)
    {
        _rootKey = rootKey;
        _administrativeKeySuffix = administrativeKeySuffix;
    }

    /// <summary>
    /// Reads the suffixed "InstallCode" value from the root key itself, since a null path adds
    /// nothing to the key name; gives "" when the key or value is absent.
    /// </summary>
    public string InstallCode() => RegistryLicenseSettings<string>(null, RegistryLicenseSettingSuffix("InstallCode"), "");

    public string InstallCodeActive() => RegistryLicenseSettings<string>(null, RegistryLicenseSettingSuffix("InstallCodeActive"), "");

    /// <summary>
    /// Writes under the suffixed "InstallCodeActive" name, not "InstallCode", so InstallCodeActive
    /// reads back what was saved here; CreateSubKey opens the root key or creates it.
    /// </summary>
    public void SaveInstallCode(string installCode)
    {
        if (string.IsNullOrEmpty(_rootKey))
        {
            return;
        }

        using (RegistryKey subkey = Registry.CurrentUser.CreateSubKey(_rootKey))
        {
            subkey?.SetValue(RegistryLicenseSettingSuffix("InstallCodeActive"), installCode);
        }
    }

    /// <summary>
    /// The option is read from the Options subkey without the suffix, and any nonzero number hides
    /// the key.
    /// </summary>
    public bool HideLicenseKey()
    {
        return RegistryLicenseSettings("\\Options", "UIHideLK", 0) != 0;
    }

    /// <summary>
    /// The stored value must already be of type T; the cast does no conversion, so for example a
    /// string stored where an int is expected throws InvalidCastException.
    /// </summary>
    private T RegistryLicenseSettings<T>(string sPath, string sName, T sDefault)
    {
        if (string.IsNullOrEmpty(_rootKey))
        {
            return sDefault;
        }

        string subkey = _rootKey + sPath;
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey, false);
        // The default is returned both when the key is missing and, through GetValue, when the
        // value name is missing.
        return key != null ? (T) key.GetValue(sName, (object) sDefault) : sDefault;
    }

    private string RegistryLicenseSettingSuffix(string sPath)
    {
        return string.IsNullOrEmpty(_administrativeKeySuffix) ? sPath : sPath + _administrativeKeySuffix;
    }
}

/// <summary>
/// Stands in when no storage is wanted; callers test the nulls with IsNullOrEmpty, so nothing is
/// read and nothing is ever saved.
/// </summary>
sealed class NullLicenseStore : ILicenseStore
{
    public string InstallCode() => null;

    public string InstallCodeActive() => null;

    public void SaveInstallCode(string sData)
    {
    }

    public bool HideLicenseKey() => false;
}

/// <summary>
/// The support link saves its mailto target and closes the dialog, and AboutFormClosed opens that
/// target once the form is gone; the website link opens its page at once.
/// </summary>
sealed class AboutForm : BaseForm
{
    private IContainer components = null;
    private TableLayoutPanel tableLayoutPanel;
    private PictureBox logoPictureBox;
    private Label labelCopyright;
    private Label labelCompanyName;
    private TextBox textBoxDescription;
    private Button okButton;
    private Panel panel2;
    private LinkLabel linkSupportEmail;
    private LinkLabel linkWebsite;
    private Label labelWarning;
    private Label labelProductName;
    /// <summary>
    /// Set only by the support link; it stays null when the dialog is closed any other way, so
    /// nothing is opened then.
    /// </summary>
    private string _linkTarget;

    public AboutForm(string executable,
        string description)
    {
        this.InitializeComponent();
        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(executable);
        if (fileVersionInfo != null)
        {
            Text = $"About {fileVersionInfo.ProductName}";
            labelProductName.Text = $"{fileVersionInfo.ProductName} ({fileVersionInfo.FileVersion})";
            labelCopyright.Text = fileVersionInfo.LegalCopyright;
        }

        textBoxDescription.Text = description;

        // ToBitmap gives a separate copy, so the sized icon can be disposed right after the image
        // is set.
        Icon icon = new Icon(Icon.ExtractAssociatedIcon(executable), 64, 64);
        try
        {
            logoPictureBox.Image = icon.ToBitmap();
        }
        finally
        {
            icon.Dispose();
        }
    }

    private void LinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        OpenUrl("http://www.vendor.example/");
    }

    /// <summary>
    /// Hands the URL or mailto string to the shell; any failure to start it is ignored.
    /// </summary>
    private static void OpenUrl(string sUrl)
    {
        try
        {
            Process.Start(sUrl);
        }
        catch (System.Exception)
        {
        }
    }

    private void AboutFormClosed(
        object sender,
        FormClosedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_linkTarget))
        {
            OpenUrl(_linkTarget);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a two-column table: the logo spans six rows in the first column, and the text rows
    /// sit in the second. The description and warning rows share the leftover height 45 to 55. The
    /// OK button serves as both accept and cancel.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutForm));
        this.tableLayoutPanel = new TableLayoutPanel();
        this.labelProductName = new Label();
        this.logoPictureBox = new PictureBox();
        this.labelCopyright = new Label();
        this.labelCompanyName = new Label();
        this.textBoxDescription = new TextBox();
        this.panel2 = new Panel();
        this.linkSupportEmail = new LinkLabel();
        this.linkWebsite = new LinkLabel();
        this.okButton = new Button();
        this.labelWarning = new Label();
        this.tableLayoutPanel.SuspendLayout();
        ((ISupportInitialize) this.logoPictureBox).BeginInit();
        this.panel2.SuspendLayout();
        this.SuspendLayout();
        this.tableLayoutPanel.ColumnCount = 2;
        this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
        this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        this.tableLayoutPanel.Controls.Add(this.labelProductName, 1, 0);
        this.tableLayoutPanel.Controls.Add(this.logoPictureBox, 0, 0);
        this.tableLayoutPanel.Controls.Add(this.labelCopyright, 1, 1);
        this.tableLayoutPanel.Controls.Add(this.labelCompanyName, 1, 3);
        this.tableLayoutPanel.Controls.Add(this.textBoxDescription, 1, 4);
        this.tableLayoutPanel.Controls.Add(this.panel2, 1, 2);
        this.tableLayoutPanel.Controls.Add(this.okButton, 1, 6);
        this.tableLayoutPanel.Controls.Add(this.labelWarning, 1, 5);
        this.tableLayoutPanel.Dock = DockStyle.Fill;
        this.tableLayoutPanel.Location = new Point(10, 10);
        this.tableLayoutPanel.Name = "tableLayoutPanel";
        this.tableLayoutPanel.RowCount = 7;
        this.tableLayoutPanel.RowStyles.Add(new RowStyle());
        this.tableLayoutPanel.RowStyles.Add(new RowStyle());
        this.tableLayoutPanel.RowStyles.Add(new RowStyle());
        this.tableLayoutPanel.RowStyles.Add(new RowStyle());
        this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
        this.tableLayoutPanel.RowStyles.Add(new RowStyle());
        this.tableLayoutPanel.Size = new Size(339, 311);
        this.tableLayoutPanel.TabIndex = 0;
        this.labelProductName.AutoSize = true;
        this.labelProductName.Dock = DockStyle.Fill;
        this.labelProductName.Location = new Point(45, 0);
        this.labelProductName.Margin = new Padding(0, 0, 3, 0);
        this.labelProductName.MaximumSize = new Size(0, 20);
        this.labelProductName.Name = "labelProductName";
        this.labelProductName.Size = new Size(291, 15);
        this.labelProductName.TabIndex = 29;
        this.labelProductName.Text = "ZalvaNo <Product> (4.3.2.1)";
        this.logoPictureBox.ErrorImage = null;
        this.logoPictureBox.InitialImage = null;
        this.logoPictureBox.Location = new Point(3, 3);
        this.logoPictureBox.Margin = new Padding(3, 3, 10, 3);
        this.logoPictureBox.Name = "logoPictureBox";
        this.tableLayoutPanel.SetRowSpan(this.logoPictureBox, 6);
        this.logoPictureBox.Size = new Size(32, 32);
        this.logoPictureBox.TabIndex = 12;
        this.logoPictureBox.TabStop = false;
        this.labelCopyright.Dock = DockStyle.Fill;
        this.labelCopyright.Location = new Point(45, 15);
        this.labelCopyright.Margin = new Padding(0, 0, 3, 0);
        this.labelCopyright.MaximumSize = new Size(0, 20);
        this.labelCopyright.Name = "labelCopyright";
        this.labelCopyright.Size = new Size(291, 20);
        this.labelCopyright.TabIndex = 21;
        this.labelCopyright.Text = "Copyright (c) 2018 ZalvaNo. All rights reserved.";
        this.labelCompanyName.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.labelCompanyName.AutoSize = true;
        this.labelCompanyName.Location = new Point(45, 54);
        this.labelCompanyName.Margin = new Padding(0, 0, 3, 0);
        this.labelCompanyName.MaximumSize = new Size(0, 20);
        this.labelCompanyName.Name = "labelCompanyName";
        this.labelCompanyName.Size = new Size(115, 15);
        this.labelCompanyName.TabIndex = 22;
        this.labelCompanyName.Text = "License Information:";
        this.textBoxDescription.Dock = DockStyle.Fill;
        this.textBoxDescription.Location = new Point(48, 69);
        this.textBoxDescription.Margin = new Padding(3, 0, 3, 3);
        this.textBoxDescription.Multiline = true;
        this.textBoxDescription.Name = "textBoxDescription";
        this.textBoxDescription.ReadOnly = true;
        this.textBoxDescription.ScrollBars = ScrollBars.Both;
        this.textBoxDescription.Size = new Size(288, 91);
        this.textBoxDescription.TabIndex = 23;
        this.textBoxDescription.TabStop = false;
        this.textBoxDescription.Text = "Description";
        this.panel2.Controls.Add(this.linkSupportEmail);
        this.panel2.Controls.Add(this.linkWebsite);
        this.panel2.Dock = DockStyle.Fill;
        this.panel2.Location = new Point(45, 35);
        this.panel2.Margin = new Padding(0, 0, 3, 0);
        this.panel2.Name = "panel2";
        this.panel2.Size = new Size(291, 19);
        this.panel2.TabIndex = 26;
        this.linkSupportEmail.AutoSize = true;
        this.linkSupportEmail.LinkBehavior = LinkBehavior.HoverUnderline;
        this.linkSupportEmail.Location = new Point(120, 0);
        this.linkSupportEmail.Name = "linkSupportEmail";
        this.linkSupportEmail.Size = new Size(128, 15);
        this.linkSupportEmail.TabIndex = 1;
        this.linkSupportEmail.TabStop = true;
        this.linkSupportEmail.Text = "support@vendor.example";
        this.linkSupportEmail.LinkClicked += (sender, e) =>
        {
            this._linkTarget = "mailto:support@vendor.example";
            this.Close();
        };
        this.linkWebsite.AutoSize = true;
        this.linkWebsite.LinkBehavior = LinkBehavior.HoverUnderline;
        this.linkWebsite.Location = new Point(0, 0);
        this.linkWebsite.Margin = new Padding(0, 0, 3, 0);
        this.linkWebsite.Name = "linkWebsite";
        this.linkWebsite.Size = new Size(106, 15);
        this.linkWebsite.TabIndex = 0;
        this.linkWebsite.TabStop = true;
        this.linkWebsite.Text = "www.vendor.example";
        this.linkWebsite.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkLabelLinkClicked);
        this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.okButton.DialogResult = DialogResult.Cancel;
        this.okButton.Location = new Point(249, 281);
        this.okButton.Name = "okButton";
        this.okButton.Size = new Size(87, 27);
        this.okButton.TabIndex = 24;
        this.okButton.Text = "&OK";
        this.labelWarning.AutoSize = true;
        this.labelWarning.Location = new Point(45, 166);
        this.labelWarning.Margin = new Padding(0, 3, 3, 0);
        this.labelWarning.Name = "labelWarning";
        this.labelWarning.Size = new Size(290, 75);
        this.labelWarning.TabIndex = 27;
        this.labelWarning.Text = resources.GetString("labelWarning.Text");
        this.AcceptButton = this.okButton;
        this.AutoScaleDimensions = new SizeF(7f, 15f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.CancelButton = this.okButton;
        this.ClientSize = new Size(359, 331);
        this.Controls.Add(this.tableLayoutPanel);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "AboutQuickJumpForm";
        this.Padding = new Padding(10);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "About <Product>";
        this.FormClosed += new FormClosedEventHandler(this.AboutFormClosed);
        this.tableLayoutPanel.ResumeLayout(false);
        this.tableLayoutPanel.PerformLayout();
        ((ISupportInitialize) this.logoPictureBox).EndInit();
        this.panel2.ResumeLayout(false);
        this.panel2.PerformLayout();
        this.ResumeLayout(false);
    }
}

sealed partial class LicenseSettings
{
    /// <summary>
    /// Identity values passed straight to the ClientLicense constructor in CreateClientLicense.
    /// </summary>
    internal readonly string ProductCode;
    internal readonly string ProductVersion;
    internal readonly string ProductKey;
    internal readonly string LicenseFilePath;
    /// <summary>
    /// Copied as-is onto ClientLicense.DemoExpiration.
    /// </summary>
    internal readonly int DemoExpiration;
    /// <summary>
    /// Cast to int for ClientLicense.DefaultMatchAlgorithm.
    /// </summary>
    internal readonly LicenseSettings.MatchAlgorithm2 MatchAlgorithm;

    internal LicenseSettings(
      string productCode,
      string productVersion,
      string productKey,
      string licenseFilePath,
      int demoExpiration,
      LicenseSettings.MatchAlgorithm2 matchAlgorithm)
    {
        ProductCode = productCode;
        this.ProductVersion = productVersion;
        this.ProductKey = productKey;
        LicenseFilePath = licenseFilePath;
        DemoExpiration = demoExpiration;
        this.MatchAlgorithm = matchAlgorithm;
    }
}

#endregion

/// <summary>
/// Every public operation catches its own exceptions, logs them into _sb and returns a fallback
/// result, so callers have to read the diagnostics to learn why something failed.
/// </summary>
sealed class LicenseManager
{
    /// <summary>
    /// A raw install result that has no named enum member; Activate, OnDeferredInstallComplete and
    /// GetInstallErrorMessage each compare against it.
    /// </summary>
    private const int LicenseNotOverwrittenResult = 10000;

    /// <summary>
    /// Replaced by InitializeLicense on every TryVerify attempt, and null until the first attempt.
    /// </summary>
    private ClientLicense _license;
    private readonly LicenseContext _activationSettings;
    /// <summary>
    /// Never cleared automatically, so codes pile up across calls until ResetDiagnostics runs.
    /// </summary>
    private readonly StringBuilder _sb = new();

    internal LicenseManager(LicenseContext activationSettings)
    {
        _activationSettings = activationSettings;
    }

    internal void ResetDiagnostics()
    {
        _sb.Length = 0;
    }

    internal string GetDiagnostics()
    {
        return _sb.ToString();
    }

    /// <summary>
    /// A true result means one attempt finished without an exception, not that the product is
    /// licensed. Up to 5 attempts are made with a 300 ms pause after each failure, so a total
    /// failure costs about 1.5 s of sleeping.
    /// </summary>
    internal bool VerifyWithRetries()
    {
        for (int index = 0; index < 5; ++index)
        {
            if (this.TryVerify())
            {
                return true;
            }

            _sb.Append(" rtr ");
            Thread.Sleep(300);
        }

        return false;
    }

    /// <summary>
    /// Each attempt builds a new license, checks the stored code and verifies with verbose
    /// diagnostics. It then activates with the stored code or installs a demo if still unlicensed.
    /// It returns false only when an exception escapes.
    /// </summary>
    private bool TryVerify()
    {
        string installCode = null;
        try
        {
            InitializeLicense();
            // Integration-only mode counts as success without reading the store or verifying.
            if (_activationSettings.LicenseState == LicenseContext.LicenseState2.IntegrationOnly)
            {
                _sb.Append(" io ");
                return true;
            }

            string storedCode = _activationSettings.Store.InstallCode();
            if (string.IsNullOrEmpty(installCode))
            {
                installCode = storedCode;
            }

            if (!string.IsNullOrEmpty(installCode))
            {
                // When the stored code no longer verifies for this installation, CheckInstallCode
                // deletes the license file before VerifyLicense reads it.
                CheckInstallCode(installCode);
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Verbose level is needed to fill GetDiagnosticsText; the previous level is restored
            // afterwards, and on an exception the object is rebuilt on the next attempt anyway.
            SourceLevels previousLevel = _license.DiagnosticLevel;
            _license.DiagnosticLevel = SourceLevels.Verbose;
            ValidationStatus verificationResult = _license.VerifyLicense(true);
            stopwatch.Stop();
            _sb.Append(string.Format("sc: {0} vl {1} {2} l: {3} d: {4} ", Environment.Version.ToString(), (int) verificationResult, stopwatch.ElapsedMilliseconds, Convert.ToInt32(_license.Licensed), Convert.ToInt32(_license.DemoVersion)));
            // The detailed text is left out for a missing or unloaded license, where it adds
            // nothing to the numeric status already logged.
            if (verificationResult != ValidationStatus.vsNotInstalled && verificationResult != ValidationStatus.vsNotLoadedForVerification && !_license.GetDiagnosticsText().Contains("not loaded during VerifyLicense"))
            {
                _sb.Append(string.Format("sc: dt {0} ", _license.GetDiagnosticsText()));
            }

            _license.DiagnosticLevel = previousLevel;

            // A stored code that still verifies goes through a full Activate. Otherwise, in
            // auto-install demo mode, a first-time demo is installed, but only when no demo exists
            // and verification did not report a VM issue.
            if (!_license.Licensed && !string.IsNullOrEmpty(installCode) && VerifyInstallCode(installCode))
            {
                _sb.Append(" sdk ").Append(installCode).Append(' ');
                this.Activate(installCode);
            }
            else if (!_license.Licensed && _activationSettings.DemoMode == LicenseContext.DemoMode2.AutoInstall && !_license.DemoVersion && verificationResult != ValidationStatus.vsVMIssue)
            {
                InstallErrorResults installErrorResults = _license.InstallDemo(InstallationModes.imFirstTime);
                _sb.Append(string.Format("id {0} ", (int) installErrorResults));
                ValidationStatus validationStatus = _license.VerifyLicense(true);
                _sb.Append(string.Format("dvl {0} {1} ", (int) validationStatus, _license.InstallationSerial));
            }

            // True even when the license ends up unlicensed; the outcome is read later through
            // IsLicensed.
            return true;
        }
        catch (System.Exception ex)
        {
            LogException("sc: ge", ex);
            return false;
        }
    }

    /// <summary>
    /// False both for an unlicensed state and for any exception, including a call made before the
    /// license object exists.
    /// </summary>
    internal bool IsLicensed()
    {
        try {
            return _license.Licensed;
        } catch (System.Exception ex) {
            LogException("io: ge", ex);
        }

        return false;
    }

    /// <summary>
    /// The stored key and license file are cleared first, so a rejected key leaves the machine with
    /// no earlier license. The key is normalized and installed, the license is verified again, and
    /// the key is stored only when the license then reports Licensed.
    /// </summary>
    internal LicenseResult Activate(string ak)
    {
        bool flag = false;
        try {
            try {
                _activationSettings.Store.SaveInstallCode("");
                string licenseFilePath = _license.LicenseFilePath;
                DeleteFile(licenseFilePath);
            } catch (System.Exception) {
            }

            _sb.Append("sel: bi ");
            string str = AdaptLicenseKey(ak);
            if (str != ak) {
                ak = str;
            }

            InstallErrorResults installErrorResults = _license.InstallLicense(ak, InstallationModes.imFirstTime);
            _sb.Append(string.Format("sel: il {0} {1} ", (int) installErrorResults, _license.InstallationSerial));
            // An install result equal to this code leaves no license file behind before the
            // verification that follows.
            if ((int) installErrorResults == LicenseNotOverwrittenResult)
            {
                DeleteFile(_license.LicenseFilePath);
            }

            ValidationStatus validationStatus = _license.VerifyLicense(true);
            _sb.Append(string.Format("sel: vl {0} {1} ", (int) validationStatus, _license.InstallationSerial));
            // The markers 1, 2 and 3 record in the diagnostics how far this method got before any
            // exception.
            _sb.Append('1');
            flag = _license.Licensed;
            _sb.Append('2').Append(flag);
            if (flag)
            {
                _activationSettings.Store.SaveInstallCode(ak);
            }

            _sb.Append('3');
            // The message may be empty on success; it is built from the install result, not from
            // the later verification.
            return new LicenseResult(flag, GetInstallErrorMessage(installErrorResults, _license)); 
        } catch (System.Exception ex) {
            LogException("sel: ge", ex);
            return new LicenseResult(flag, "Unexpected error occurred while validating your license key. Please try again. If the issue persists, please contact support@vendor.example, include troubleshooting log with your message. We apologize for the inconvenience.");
        }
    }

    /// <summary>
    /// Returns one of three texts, or "" when an exception is caught, for example when the stored
    /// option has an unexpected type.
    /// </summary>
    internal string GetLicenseInfo()
    {
        try
        {
            if (IsLicensed())
            {
                // When set, the stored key and installation serial are left out of the text.
                if (_activationSettings.Store.HideLicenseKey())
                {
                    return
                      "This is a licensed version.\r\n" +
                      "\r\n" +
                      "License information is maintained by your system administrators.";
                }
                return string.Format(
                  "This is a licensed version.\r\nLicense Key:\r\n{0}\r\nInstallationCode:\r\n{1}",
                  _activationSettings.Store.InstallCodeActive(),
                  this._license.InstallationSerial);
            }
            return "Unlicensed version for evaluation use only.";
        }
        catch (System.Exception ex)
        {
            LogException("gi: ge", ex);
        }
        return "";
    }

    /// <summary>
    /// Normalizes the key the same way Activate does, so a key pasted with spaces or typographic
    /// dashes is judged the same as at activation.
    /// </summary>
    internal bool VerifyInstallCode(string sKeyXML)
    {
        try
        {
            string str = AdaptLicenseKey(sKeyXML);
            bool installationCode = _license.VerifyInstallationCode(str);
            _sb.Append("fm: ").Append(installationCode).Append(' ');
            return installationCode;
        }
        catch (System.Exception ex)
        {
            LogException("fm: ge", ex);
        }
        return false;
    }

    /// <summary>
    /// True only when the revocation plugin answers "Revoked" and the license file delete does not
    /// throw; an unlicensed state returns false without calling the plugin.
    /// </summary>
    internal bool CheckRevocation()
    {
        bool revoked = false;
        try {
            if (!_license.Licensed) {
                _sb.Append("NLKS ");
                return false;
            }

            // The plugin result is matched by its string form: null, "Revoked" and anything else
            // each take their own branch.
            object obj = _license.PluginCommand("Desaware.DLSRevocation.Revocation", (string) null, (System.Collections.IDictionary) null, false);
            if (obj == null) {
                _sb.Append("pc: n ");
            } else if (obj.ToString() == "Revoked") {
                try {
                    // Clearing the store and deleting the file are tried separately, so a failure
                    // in the first does not skip the second.
                    _activationSettings.Store.SaveInstallCode("");
                } catch (System.Exception ex) {
                    LogException("um: si", ex);
                }
                try {
                    File.Delete(this._license.LicenseFilePath);
                    revoked = true;
                } catch (System.Exception ex) {
                    LogException("um: df", ex);
                }
            } else {
                _sb.Append("rev: failed ");
            }

            // Runs after every plugin outcome so the license object reflects a deleted file.
            ValidationStatus validationStatus = this._license.VerifyLicense(true);
            _sb.Append(string.Format("um: vl {0} {1} ", (int) validationStatus, this._license.InstallationSerial));
        } catch (System.Exception ex) {
            this.LogException("um: ge", ex);
        }

        return revoked;
    }

    internal uint GetDemoDaysRemaining()
    {
        try {
            // Non-demo licenses report 0 whether licensed or not; for a demo the library's count
            // is passed through unchanged.
            int num = this._license.DemoVersion ? this._license.DemoDaysRemaining : 0;
            return (uint) num;
        } catch (System.Exception ex) {
            this.LogException("gedl: ge", ex);
        }

        return 0;
    }

    /// <summary>
    /// Builds the ClientLicense from the settings with one fixed activation server, no time server
    /// and a 10000 ServerTimeout.
    /// </summary>
    private static ClientLicense CreateClientLicense(
      LicenseSettings sParameters)
    {
        return new ClientLicense(sParameters.ProductCode, sParameters.ProductVersion, sParameters.ProductKey)
        {
            DefaultMatchAlgorithm = (int) sParameters.MatchAlgorithm,
            LicenseServers = new string[1] { "http://ls.vendor.example/LS/activator.asmx" },
            LicenseFilePath = sParameters.LicenseFilePath,
            DemoExpiration = sParameters.DemoExpiration,
            TimerServerSettings = TimeServerOptions.NoServer,
            ServerTimeout = 10000
        };
    }

    /// <summary>
    /// Handlers are attached to each new instance, so events from the current license reach this
    /// manager.
    /// </summary>
    private void InitializeLicense()
    {
        this._license = CreateClientLicense(this._activationSettings.Config);
        this._license.DeferredInstallComplete += new ClientLicense.DeferredInstallCompleteEventHandler(this.OnDeferredInstallComplete);
        this._license.KillRecentLicense += new ClientLicense.KillRecentLicenseEventHandler(this.OnKillRecentLicense);
    }

    /// <summary>
    /// When a deferred install ends in the multiple-override result or the not-overwritten code, it
    /// clears the stored key and license file and re-verifies. Errors are ignored because this runs
    /// inside a library event.
    /// </summary>
    private void OnDeferredInstallComplete(object sender, ClientLicenseEventArgs e)
    {
        if (e.InstallResults == InstallErrorResults.ierMultipleOverrideRequired || (int) e.InstallResults == LicenseNotOverwrittenResult)
        {
            try {
                this._activationSettings.Store.SaveInstallCode("");
                string licenseFilePath = this._license.LicenseFilePath;
                DeleteFile(licenseFilePath);
                this._license.VerifyLicense(false);
            } catch (System.Exception) {
            }
        }
    }

    private void OnKillRecentLicense(object sender, SaveLicenseEventArgs e) {
        if (e.DoNotOverwriteExistingLicense) {
            return;
        }
    }

    /// <summary>
    /// Deletes the license file when the code no longer verifies, so that an outdated license
    /// cannot pass the verification that follows.
    /// </summary>
    private void CheckInstallCode(string sInstallCode)
    {
        _sb.Append("cdkm ");
        if (!this.VerifyInstallCode(sInstallCode))
        {
            _sb.Append(" df ");
            DeleteFile(this._license.LicenseFilePath);
        }
    }

    /// <summary>
    /// File.Delete throws nothing for a missing file; other errors, such as a null path, are
    /// swallowed here.
    /// </summary>
    private static void DeleteFile(string sFile)
    {
        try
        {
            File.Delete(sFile);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Removes ordinary spaces and turns the hyphen, en dash, em dash and horizontal bar characters
    /// into '-', so "AB12 – CD34" becomes "AB12-CD34"; tabs and other whitespace stay.
    /// </summary>
    private string AdaptLicenseKey(string ak)
    {
        string adapted = ak
            .Replace(" ", "")
            .Replace('‐', '-')
            .Replace('–', '-')
            .Replace('—', '-')
            .Replace('―', '-');

        return adapted;
    }

    private static string GetInstallErrorMessage(InstallErrorResults result, ClientLicense license)
    {
        string messageTooManyActivations = 
            "This key has been used too many times and has been blocked. " +
            "If you are moving license from another computer, please uninstall it there (using Control Panel) then try again. " +
            "Please contact support@vendor.example to order additional licenses or if you require assistance.";

        string messageBlockedLicense =
            "Your license key is disabled. Please contact support@vendor.example if you believe this is an error.";

        string messageInvalidLicense =
            "This license key is invalid. Please copy and paste the key exactly as it appears in your license information email. " +
            "If that does not help, check that you have installed the version of the product you are licensed for.";

        // The table is checked before the license state, so a listed result gives its message even
        // when the license is valid; the override result maps to "" to show no error.
        var messages = new Dictionary<InstallErrorResults, string>()
        {
            [InstallErrorResults.ierOverride] = "",
            [InstallErrorResults.ierBlacklisted] = messageBlockedLicense,
            [InstallErrorResults.ierMultipleOverrideRequired] = messageTooManyActivations,
            [(InstallErrorResults) LicenseNotOverwrittenResult] = messageTooManyActivations,
            [InstallErrorResults.ierProductNotAvailableForDemoInstallation] = messageInvalidLicense,
        };

        if (messages.TryGetValue(result, out string v)) {
            return v;
        }

        // A result not in the table gives a generic message with the numeric code and the
        // library's description, but only when still unlicensed; otherwise it gives "".
        if (!license.Licensed) {
            return string.Format(
                CultureInfo.InvariantCulture, 
                "Unexpected error occurred trying to validate your license key. We apologize for the inconvenience. Please contact support@vendor.example. Error {0}. {1}",
                (int)result, 
                license.GetResultDescription(result));
        }

        return "";
    }

    /// <summary>
    /// Writes the full exception text, stack trace included, after the caller's short code.
    /// </summary>
    private void LogException(string err, System.Exception ex)
    {
        _sb.Append(string.Format(" lex {0} {1} ", err, ex.ToString()));
    }
}

sealed partial class LicenseContext
{
    /// <summary>
    /// Bundles the store, modes and settings that LicenseManager reads; all fields are fixed at
    /// construction.
    /// </summary>
    internal readonly ILicenseStore Store;

    internal readonly LicenseContext.LicenseState2 LicenseState;

    internal readonly LicenseContext.DemoMode2 DemoMode;

    internal readonly LicenseSettings Config;

    public LicenseContext(ILicenseStore store, LicenseContext.LicenseState2 licenseState, LicenseContext.DemoMode2 demoMode, LicenseSettings config)
    {
        Store = store;
        LicenseState = licenseState;
        DemoMode = demoMode;
        Config = config;
    }
}

/// <summary>
/// Carries the Licensed value read after verification together with a user message, which is empty
/// when nothing needs to be shown.
/// </summary>
sealed class LicenseResult
{
    internal readonly bool Licensed;

    internal readonly string Message;

    internal LicenseResult(bool licensed, string message)
    {
        Licensed = licensed;
        this.Message = message;
    }
}
