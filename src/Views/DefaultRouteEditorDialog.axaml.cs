/*
 * Binds the view model and hands it the window's Close as its Closing action.
 */
using Avalonia.Controls;
using RalleVik.ViewModels;

namespace RalleVik.Views;

public partial class DefaultRouteEditorDialog : Window
{
    public DefaultRouteEditorDialog(DefaultRouteEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Closing = Close;
    }
}
