using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvira.Launcher.Controls;

/// <summary>
/// Which word is drawn on the single play button, word for word:
/// "ИГРАТЬ" / "СКАЧАТЬ" / "ОБНОВИТЬ" / "ЗАГРУЗКА" / "ЗАПУСК…" / "ЗАПУЩЕНО" / "ОБНОВЛЕНИЕ…".
///
/// Every one of them is pre-drawn as a PNG; a word without a picture converts to nothing.
/// </summary>
public sealed class PlayWordConverter : IValueConverter
{
    /// <summary>
    /// Keys must be upper case and untrimmed-free, since lookups trim and upper-case the input and
    /// compare ordinally.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new(StringComparer.Ordinal)
    {
        ["ИГРАТЬ"] = "play_word_play",
        ["СКАЧАТЬ"] = "play_word_download",
        ["ОБНОВИТЬ"] = "play_word_update",
        ["ЗАГРУЗКА"] = "play_word_loading",
        ["ЗАПУСК…"] = "play_word_starting",
        ["ЗАПУЩЕНО"] = "play_word_running",
        ["ОБНОВЛЕНИЕ…"] = "play_word_updating",
    };

    /// <summary>
    /// Cached by file name. Failed loads are not cached, so a missing picture is tried again on
    /// every conversion.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Loaded = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether a word has its picture.
    /// </summary>
    public static bool Drawn(string? caption)
        => caption is not null && Files.ContainsKey(caption.Trim().ToUpperInvariant());

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var word = (value as string)?.Trim().ToUpperInvariant();
        if (word is null || !Files.TryGetValue(word, out var file)) return null;
        if (Loaded.TryGetValue(file, out var cached)) return cached;

        try
        {
            var source = new BitmapImage();
            source.BeginInit();
            // siteoforigin resolves against the application's own folder, so the PNGs are loose
            // files, not embedded resources.
            source.UriSource = new Uri($"pack://siteoforigin:,,,/Assets/launcher-ui-v2/{file}.png");
            // OnLoad reads the whole file during EndInit so it is not held open, and Freeze lets
            // the cached image be shared.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.EndInit();
            source.Freeze();
            return Loaded[file] = source;
        }
        catch (Exception problem) when (problem is System.IO.IOException or NotSupportedException
            or System.UriFormatException)
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
