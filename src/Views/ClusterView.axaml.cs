namespace RalleVik.Views;

using Avalonia.Controls;
using RalleVik.ViewModels;

/// <summary>
/// Одна вкладка кластера: внутренние вкладки «Настройки», «Узлы», «Маршруты» и «Просмотр трафика».
/// </summary>
public partial class ClusterView : UserControl
{
    /// <summary>
    /// Loads the markup, which subscribes OnInnerTabChanged to inner tab switches, then hands the
    /// code-built templates to the elements that use them.
    /// </summary>
    public ClusterView()
    {
        InitializeComponent();
        this.FindControl<TabControl>("InnerTabs")!.ItemsPanel = CreateHorizontalItemsPanel();

        var peers = this.FindControl<DataGrid>("PeersGrid")!;
        ((DataGridTemplateColumn)peers.Columns[0]).CellTemplate = CreateStatusCellTemplate();
        ((DataGridTemplateColumn)peers.Columns[^1]).CellTemplate = CreatePeerRowActionsTemplate();

        var routes = this.FindControl<DataGrid>("RoutesGrid")!;
        ((DataGridTemplateColumn)routes.Columns[^1]).CellTemplate = CreateRouteRowActionsTemplate();

        var reporters = this.FindControl<ItemsControl>("ReportersList")!;
        reporters.ItemsPanel = CreateWrapItemsPanel();
        reporters.ItemTemplate = CreatePeerCheckBoxTemplate();
    }

    /// <summary>
    /// Selection events of the grids and the combo box bubble up to the tab control, so only its
    /// own changes count. Opening the traffic tab loads the reporters.
    /// </summary>
    private void OnInnerTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, sender)) return;
        if (sender is TabControl { SelectedItem: TabItem { Name: "TrafficTab" } } && DataContext is ClusterViewModel vm)
            _ = vm.Capture.LoadReportersAsync();
    }

    /// <summary>
    /// The main window keeps one view for all clusters and only hands it another one, so no tab
    /// switch fires: with the traffic tab open, that cluster's reporters load here.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (this.FindControl<TabControl>("InnerTabs")!.SelectedItem is TabItem { Name: "TrafficTab" } && DataContext is ClusterViewModel vm)
            _ = vm.Capture.LoadReportersAsync();
    }
}
