/*
 * Picks the startup window from the configured edition: a Calronor edition, in any letter case,
 * opens MainWindowCalronor.xaml, and other editions keep the default StartupUri.
 */
using System;

using EDIs.Bridge.Properties;
using EDIs.Bridge.Model;

namespace EDIs.Bridge
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : OBREREN.Toolkit.UI.WPF.Application.OBRERENApplication
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            // Upper-casing the setting matches "calronor" or "Calronor" as well.
            if (Settings.Default.Edition.ToUpper() == "CALRONOR")
            {
                this.StartupUri = new Uri("MainWindowCalronor.xaml", UriKind.Relative);
            }
        }
    }
}
