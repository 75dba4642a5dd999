using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace RalleVik.Converters
{
    /// <summary>
    /// Переводит технический тип устройства «{os}/{arch}» (например windows/amd64)
    /// в понятное пользователю название («Windows x64»). Неизвестные значения выводит как есть.
    /// </summary>
    public class KindToRuConverter : IValueConverter
    {
        public object Convert(object? value, Type t, object? p, CultureInfo c)
        {
            var s = value as string;
            // Null, empty or whitespace-only input shows an empty string, not the raw value.
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Matching is exact and case-sensitive, so other spellings pass through unchanged.
            return s switch
            {
                "windows/amd64" => "Windows x64",
                "windows/arm64" => "Windows ARM64",
                "linux/amd64" => "Linux x64",
                "linux/arm64" => "Linux ARM64",
                "linux/armv7" => "Linux ARMv7",
                _ => s,
            };
        }

        /// <summary>
        /// Display-only: writing back leaves the source untouched instead of throwing.
        /// </summary>
        public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => BindingOperations.DoNothing;
    }
}
