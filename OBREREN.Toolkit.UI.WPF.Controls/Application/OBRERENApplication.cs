namespace OBREREN.Toolkit.UI.WPF.Application
{
    /// <summary>
    /// Base of the applications built on the OBREREN toolkit.
    /// </summary>
    public class OBRERENApplication : System.Windows.Application
    {
    }
}
