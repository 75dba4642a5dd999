/*
 * Binds the peer editor view model and gives it the window's Close as Closing.
 */
using Avalonia.Controls;
using RalleVik.ViewModels;

namespace RalleVik.Views;

public partial class PeerEditorDialog : Window
{
    public PeerEditorDialog(PeerEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Closing = Close;
    }
}
