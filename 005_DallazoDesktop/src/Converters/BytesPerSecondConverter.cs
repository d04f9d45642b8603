using System.Globalization;
using Avalonia.Data.Converters;

namespace Dallazo.Desktop.Converters;

/// <summary>
/// A byte count as text in binary units ("1.5 MB"); a rate ("1.5 MB/s") unless the parameter is
/// "size".
/// </summary>
public sealed class BytesPerSecondConverter : IValueConverter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Other types, such as float, ulong or null, show as "0 B".
        var bytes = value switch
        {
            long l => l,
            int i => i,
            double d => d,
            _ => 0d
        };
        var suffix = parameter as string == "size" ? string.Empty : "/s";
        return Format(bytes) + suffix;
    }

    public static string Format(double bytes)
    {
        var unit = 0;
        var v = Math.Abs(bytes);
        // Scaling stops at TB, so larger values stay in TB. For example, 1536 gives "1.5 KB" and
        // 2^50 gives "1024.0 TB".
        while (v >= 1024 && unit < Units.Length - 1)
        {
            v /= 1024;
            unit++;
        }
        // Scaling works on the magnitude and the sign goes in front, so -2048 gives "-2.0 KB".
        // Plain bytes show no decimal.
        return (bytes < 0 ? "-" : string.Empty)
            + v.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
