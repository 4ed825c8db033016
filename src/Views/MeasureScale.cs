using Avalonia;

namespace PdfApp.Views;

/// <summary>
/// A scale: `PageValue` of `PageUnit` on the page mean `RealValue` of
/// `RealUnit` in the real world, so a measurement is taken on the page and
/// reported in the real world. Points are the page's unit, and every
/// conversion goes through them.
/// </summary>
public sealed record MeasureScale(double PageValue, string PageUnit, double RealValue, string RealUnit)
{
    public double Factor
    {
        get { return RealValue / (PageValue * PointsPer(PageUnit)); }
    }

    public string Ratio
    {
        get { return $"{Number(PageValue)} {PageUnit} = {Number(RealValue)} {RealUnit}"; }
    }

    public double Value(MeasureKind kind, IReadOnlyList<Point> points)
    {
        double value;
        if (kind == MeasureKind.Area)
        {
            double twice = 0;
            for (int i = 0; i < points.Count; i++)
            {
                Point a = points[i];
                Point b = points[(i + 1) % points.Count];
                twice += a.X * b.Y - b.X * a.Y;
            }

            value = Math.Abs(twice) / 2;
            return value * Factor * Factor;
        }

        value = 0;
        for (int i = 1; i < points.Count; i++)
        {
            value += ((Vector)(points[i] - points[i - 1])).Length;
        }

        return value * Factor;
    }

    public string Format(MeasureKind kind, IReadOnlyList<Point> points)
    {
        return Number(Value(kind, points)) + " " + RealUnit + (kind == MeasureKind.Area ? "²" : "");
    }

    public static double PointsPer(string unit)
    {
        foreach ((string symbol, double points) in Units)
        {
            if (symbol == unit)
            {
                return points;
            }
        }

        return 1;
    }

    public static string Number(double value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static readonly IReadOnlyList<(string Symbol, double Points)> Units =
    [
        ("mm", 72.0 / 25.4),
        ("cm", 72.0 / 2.54),
        ("m", 7200.0 / 2.54),
        ("km", 7200000.0 / 2.54),
        ("in", 72),
        ("ft", 864),
        ("yd", 2592),
        ("pt", 1),
    ];

    public static readonly MeasureScale Default = new(1, "cm", 1, "cm");
}
