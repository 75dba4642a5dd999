using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace RalleVik.Services;

/// <summary>CSV-текст и сохранение через системный диалог главного окна.</summary>
public static class CsvExport
{
    public static string Build(IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", header.Select(Field))).Append("\r\n");
        foreach (var row in rows)
            sb.Append(string.Join(",", row.Select(Field))).Append("\r\n");
        return sb.ToString();
    }

    // A field with a comma, quote or line break is quoted, and its quotes are doubled.
    private static string Field(string? value)
    {
        value ??= "";
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>Returns the saved path, or null when the user cancels the dialog.</summary>
    public static async Task<string?> SaveAsync(string suggestedName, string text)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
            ?? throw new InvalidOperationException("Нет главного окна для диалога сохранения.");
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить CSV",
            SuggestedFileName = suggestedName,
            DefaultExtension = "csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } },
        });
        if (file is null) return null;
        await using (var stream = await file.OpenWriteAsync())
        await using (var writer = new StreamWriter(stream, new UTF8Encoding(true)))
            await writer.WriteAsync(text);
        return file.TryGetLocalPath() ?? file.Name;
    }
}
