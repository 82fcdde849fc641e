using System.Windows.Forms;

namespace ZalvaNoDLSW
{
    interface ILicenseStore
    {
        string InstallCode();

        string InstallCodeActive();

        void SaveInstallCode(string installCode);

        // UIHideLK: the administrators keep the license key out of sight.
        bool __n5200627d195bcafd65c7e369();
    }

    class BaseForm : Form
    {
    }
}
