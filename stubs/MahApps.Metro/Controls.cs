// Stand-in for MahApps.Metro (not served): the window and controls the add-in names, called members only.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class MetroProgressBar : ProgressBar
    {
    }

    public enum PackIconMaterialKind
    {
        None,
        ContentSave
    }

    public class PackIconMaterial : Control
    {
        public PackIconMaterialKind Kind { get; set; }
    }
}
