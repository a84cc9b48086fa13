using System;
using System.Windows.Forms;

namespace EvneRio
{
    /// <summary>
    /// Starts the Windows Forms client, FreeMainForm, with the default profile, as Program does
    /// for the WPF window.
    /// </summary>
    internal static class FreeFormsProgram
    {
        [STAThread]
        private static void Main()
        {
            VaProfileManager.UseProfile(VaProfile.CreateDefault());
            Application.Run(new FreeMainForm());
        }
    }
}
