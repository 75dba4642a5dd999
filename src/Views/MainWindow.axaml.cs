/*
 * The main window only loads its XAML; App sets its view model.
 */
using Avalonia.Controls;

namespace RalleVik.Views;

public partial class MainWindow : Window
{
    public MainWindow()
        => InitializeComponent();
}
