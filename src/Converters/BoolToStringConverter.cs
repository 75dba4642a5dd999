/*
 * Turns a bool into one of two pipe-separated texts from the parameter, falling back to On and Off
 * when no string parameter is given.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace RalleVik.Converters
{
    public class BoolToStringConverter : IValueConverter
    {
        // param: "trueText|falseText" e.g. "Онлайн|Офлайн"
        public object Convert(object? value, Type t, object? param, CultureInfo c)
        {
            var parts = (param as string)?.Split('|') ?? new[] { "On", "Off" };
            // Null or non-bool values count as false and yield the second text.
            return value is bool b && b ? parts[0] : parts[1];
        }
        public object? ConvertBack(object? value, Type t, object? param, CultureInfo c) => throw new NotSupportedException();
    }
}
