using System.Windows.Forms;

namespace ZalvaNoDLSW
{
    interface ILicenseStore
    {
        string InstallCode();

        /// <summary>
        /// Gives empty when nothing is saved; the null store gives null.
        /// </summary>
        string InstallCodeActive();

        void SaveInstallCode(string installCode);

        // UIHideLK: the administrators keep the license key out of sight.
        bool HideLicenseKey();
    }

    class BaseForm : Form
    {
    }
}
