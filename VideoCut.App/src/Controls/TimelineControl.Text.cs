using System.Globalization;
using Avalonia.Media;

namespace VideoCut.App.Controls;

public sealed partial class TimelineControl
{
    /// <summary>A run of timeline text (ruler labels, clip names, hints) in the UI font.</summary>
    private static FormattedText Text(string s, double size, IBrush brush, bool bold = false) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(UiFont.FontFamily, FontStyle.Normal, bold ? FontWeight.SemiBold : FontWeight.Normal), size, brush);
}
