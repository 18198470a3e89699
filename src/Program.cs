/*
 * Entry point: sets WinForms rendering defaults and initialises the licence core. It then runs the
 * legal dialog when the first argument is "legal", and the activation dialog otherwise.
 */
using System;
using System.Windows.Forms;

namespace LanveVan
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            LicenseSecurityManager.Initialize();
            if (args.Length > 0 && args[0] == "legal")
            {
                Application.Run(new LegalPrivacyForm());
            }
            else
            {
                Application.Run(new ActivationUpgradeForm());
            }
        }
    }
}
