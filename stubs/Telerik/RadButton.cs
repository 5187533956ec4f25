// Stand-in for Telerik UI for WPF (not served): only the RadButton the API-key dialog uses.
namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Plain WPF button under Telerik's name.
    /// </summary>
    public class RadButton : System.Windows.Controls.Button
    {
    }
}
