/*
 * Binds the route editor view model and gives it the window's Close as Closing.
 */
using Avalonia.Controls;
using RalleVik.ViewModels;

namespace RalleVik.Views;

public partial class RouteEditorDialog : Window
{
    public RouteEditorDialog(RouteEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Closing = Close;
    }
}
