namespace RalleVik.Views;

using Avalonia.Controls;

/// <summary>
/// Одна вкладка кластера: внутренние вкладки «Настройки», «Узлы», «Маршруты» и «Просмотр трафика».
/// </summary>
public partial class ClusterView : UserControl
{
    /// <summary>
    /// Loads the markup, which subscribes OnInnerTabChanged to inner tab switches.
    /// </summary>
    public ClusterView()
        => InitializeComponent();
}
