/*
 * Window whose layout comes entirely from its XAML markup, loaded by InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
