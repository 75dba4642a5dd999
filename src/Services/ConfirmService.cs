/*
 * Builds a small confirmation window in code, with a title, an optional detail line and two
 * buttons, and reports whether the accept button closed it. The answer lives in a local variable
 * that only the accept button's handler sets, just before it closes the window. When the desktop
 * lifetime has a main window, the dialog is shown modally over it. Otherwise it is shown as a free
 * window, and the method waits for its Closed event instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;

namespace RalleVik.Services;

/// <summary>Модальное окно «Да / Отмена» поверх главного окна.</summary>
public static class ConfirmService
{
    /// <summary>True only when the user presses «Да»; closing the window any other way is a no.</summary>
    public static async Task<bool> AskAsync(string title, string? detail)
    {
        var answer = false;
        var window = new Window
        {
            Title = "Подтверждение",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var yes = new Button { Content = "Да", Classes = { "accent" }, MinWidth = 80 };
        var no = new Button { Content = "Отмена", MinWidth = 80 };
        yes.Click += (_, _) => { answer = true; window.Close(); };
        no.Click += (_, _) => window.Close();

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        body.Children.Add(new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // A null, empty or whitespace detail adds no second text line.
        if (!string.IsNullOrWhiteSpace(detail))
            body.Children.Add(new TextBlock { Text = detail, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { yes, no },
        });
        window.Content = body;

        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is not null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            // With no owner, ShowDialog is not used, so a TaskCompletionSource completed from
            // Closed lets the method await the close in the same way.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return answer;
    }
}
