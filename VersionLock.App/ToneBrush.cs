/*
 * Turns a Tone into the app's matching brush for bindings and code.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VersionLock.App;

public sealed class ToneBrush : IValueConverter
{
    /// <summary>
    /// Any other value, null included, falls back to the Muted resource, and Info maps to Accent;
    /// FindResource throws if the current application lacks the key.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Application.Current.FindResource(value switch
        {
            Tone.Ok => "Ok",
            Tone.Info => "Accent",
            Tone.Warn => "Warn",
            _ => "Muted",
        });

    /// <summary>
    /// Only one-way bindings can use this converter.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
