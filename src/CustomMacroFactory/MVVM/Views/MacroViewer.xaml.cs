/*
 * WPF user control code-behind; construction just builds the visual tree declared in XAML.
 */
using System.Windows.Controls;

namespace CustomMacroFactory.MVVM.Views;

public partial class MacroViewer : UserControl
{
    public MacroViewer()
    {
        InitializeComponent();
    }
}
