/*
 * WPF user control code-behind whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CustomMacroFactory.MVVM.Views;

public partial class ImageColorPicker : UserControl
{
    public ImageColorPicker()
    {
        InitializeComponent();
    }
}
