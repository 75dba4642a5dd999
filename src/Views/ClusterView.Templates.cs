/*
 * Builds in code the converters, item panels and cell templates that a ClusterView uses. These are
 * a status cell that binds IsOnline through converters looked up as resources, per-row edit and
 * remove buttons for the Peers and Routes lists, and peer checkboxes. The row buttons resolve
 * their commands on the enclosing ClusterView's DataContext and pass the row item as the command
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using RalleVik.Converters;

namespace RalleVik.Views
{
    public partial class ClusterView : UserControl
    {
        private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

        private static object CreateBoolToBrushConverter() => new BoolToBrushConverter();

        private static object CreateBoolToStringConverter() => new BoolToStringConverter();

        private static object CreateKindToRuConverter() => new KindToRuConverter();

        /// <summary>
        /// Each instantiation of this items panel template yields a new horizontal StackPanel with
        /// a fixed opaque background.
        /// </summary>
        private static ITemplate<Panel?> CreateHorizontalItemsPanel() =>
            new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = new ImmutableSolidColorBrush(0xFF14181F),
            });

        /// <summary>
        /// This is an instance method because FindResource searches from this control. Both
        /// converters are resolved each time a cell is built, and a missing key leaves that binding
        /// with a null converter.
        /// </summary>
        private IDataTemplate CreateStatusCellTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var dot = new Ellipse { Width = 8, Height = 8 };
                // The dot fill and the label both follow the row's IsOnline, and a true value
                // picks the first part of each converter parameter.
                dot.Bind(Shape.FillProperty, new Binding("IsOnline")
                {
                    Converter = (IValueConverter?)this.FindResource("BoolToBrushConverter"),
                    ConverterParameter = "#4CAF50|#9E9E9E",
                });

                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("IsOnline")
                {
                    Converter = (IValueConverter?)this.FindResource("BoolToStringConverter"),
                    ConverterParameter = "Онлайн|Офлайн",
                });
                text.FontSize = 12;

                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 4,
                    Margin = new Thickness(4, 0, 4, 0),
                    Children = { dot, text },
                };
            });

        private static IDataTemplate CreatePeerRowActionsTemplate() =>
            CreateRowActionsTemplate("Peers", "Редактировать узел (токен не меняется)", "Удалить узел");

        private static IDataTemplate CreateRouteRowActionsTemplate() =>
            CreateRowActionsTemplate("Routes", "Редактировать маршрут", "Удалить маршрут");

        /// <summary>
        /// A row's DataContext is its item, so commands are reached through the enclosing
        /// ClusterView and its DataContext (a binding built in code has no name scope for Root).
        /// listPath selects Peers or Routes.
        /// </summary>
        private static IDataTemplate CreateRowActionsTemplate(string listPath, string editTip, string removeTip) =>
            new FuncDataTemplate<object>((_, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    CreateIconButton("✏", editTip, $"DataContext.{listPath}.EditRowCommand"),
                    CreateIconButton("🗑", removeTip, $"DataContext.{listPath}.RemoveRowCommand"),
                },
            });

        /// <summary>
        /// Builds a button in the icon class whose command is read from commandPath, relative to
        /// the nearest ClusterView ancestor rather than the row item.
        /// </summary>
        private static Button CreateIconButton(string icon, string tip, string commandPath)
        {
            var button = new Button { Content = icon };
            button.Classes.Add("icon");
            ToolTip.SetTip(button, tip);
            // With FindAncestor, a path such as DataContext.Routes.RemoveRowCommand only resolves
            // once the button sits inside a ClusterView.
            button.Bind(Button.CommandProperty, new Binding(commandPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ClusterView) },
            });
            // An empty binding passes the row's own DataContext, the item, as the command
            // parameter, so one command serves every row.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// Lays items out horizontally and moves them onto a new line when the width runs out.
        /// </summary>
        private static ITemplate<Panel?> CreateWrapItemsPanel() =>
            new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

        private static IDataTemplate CreatePeerCheckBoxTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var box = new CheckBox();
                box.Bind(ContentControl.ContentProperty, new Binding("PeerId"));
                // TwoWay, so toggling the box writes IsSelected back to the item instead of only
                // reading it.
                box.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
                box.Margin = new Thickness(6, 2, 6, 2);
                return box;
            });
    }
}
