/*
 * Maps a language preference to a selector index and back: "ja" is 1, "en" is 2 and anything else
 * is 0. Index 0 writes "auto", and unknown indices leave the source unchanged through DoNothing.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace HWEncVppPreview.App.Localization;

public sealed class LanguageIndexConverter : IValueConverter
{
    public static LanguageIndexConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string) switch
        {
            "ja" => 1,
            "en" => 2,
            _ => 0
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int index
            ? index switch
            {
                0 => "auto",
                1 => "ja",
                2 => "en",
                _ => BindingOperations.DoNothing
            }
            : BindingOperations.DoNothing;
}
