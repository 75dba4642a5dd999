/*
 * Turns a bool into a solid brush by picking the first or second color of a pipe-separated
 * parameter. Built-in colors are used when no string parameter is given.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace RalleVik.Converters
{
    public class BoolToBrushConverter : IValueConverter
    {
        // param: "trueColor|falseColor" e.g. "#4CAF50|#F44336"
        public object Convert(object? value, Type t, object? param, CultureInfo c)
        {
            var parts = (param as string)?.Split('|') ?? new[] { "#4CAF50", "#F44336" };
            // Anything but true, including null or a non-bool value, selects the second color, and
            // an unparseable color string makes Color.Parse throw.
            var hex = value is bool b && b ? parts[0] : parts[1];
            return new SolidColorBrush(Color.Parse(hex));
        }
        public object? ConvertBack(object? value, Type t, object? param, CultureInfo c) => throw new NotSupportedException();
    }
}
