/*
 * Counts the non-blank document numbers across segments, ignoring case, and reports those seen
 * more than once, highest count first and ties in case-insensitive key order.
 */
using PdfSift.Core.Models;

namespace PdfSift.Core.Analysis;

/// <summary>同一个单证号出现在不止一份（合并了两遍）。</summary>
public static class DuplicateFinder
{
    public static IReadOnlyDictionary<string, int> CountNumbers(IEnumerable<Segment> segments)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var seg in segments)
        {
            var n = seg.DocumentNumber;
            // Blank numbers are skipped, and keys ignore case, so ab12 and AB12 count together.
            if (string.IsNullOrWhiteSpace(n)) continue;
            counts[n] = counts.TryGetValue(n, out var c) ? c + 1 : 1;
        }
        return counts;
    }

    public static IReadOnlyList<KeyValuePair<string, int>> Find(IEnumerable<Segment> segments)
        => CountNumbers(segments)
           .Where(kv => kv.Value > 1)
           .OrderByDescending(kv => kv.Value)
           .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
           .ToList();
}
