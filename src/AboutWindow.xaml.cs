/*
 * Declares a WPF window whose constructor only loads its XAML-defined layout.
 */
using System.Windows;

namespace I2CLogicAnalyzer;

public partial class AboutWindow : Window
{
    public AboutWindow()=>InitializeComponent();
}
