// Stand-in for Orchard Core's position comparer (OrchardCore.DisplayManagement): orders dotted positions such as "before", "1", "5.2", "after".
using System.Globalization;

namespace OrchardCore.DisplayManagement;

public sealed class FlatPositionComparer : IComparer<string>
{
    public static readonly FlatPositionComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        var left = (x ?? string.Empty).Split('.');
        var right = (y ?? string.Empty).Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var result = Key(left[i]).CompareTo(Key(right[i]));
            if (result != 0)
            {
                return result;
            }
        }

        return left.Length.CompareTo(right.Length);
    }

    // "before" sorts first, then numbers, then other words, then "after"; an empty segment counts as 0.
    private static (int Rank, double Number, string Text) Key(string segment)
    {
        segment = segment.Trim();
        if (string.Equals(segment, "before", StringComparison.OrdinalIgnoreCase))
        {
            return (0, 0, string.Empty);
        }

        if (string.Equals(segment, "after", StringComparison.OrdinalIgnoreCase))
        {
            return (3, 0, string.Empty);
        }

        if (segment.Length == 0)
        {
            return (1, 0, string.Empty);
        }

        return double.TryParse(segment, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? (1, number, string.Empty)
            : (2, 0, segment.ToUpperInvariant());
    }
}
