/*
 * Turns the embedded news.md resource into NewsItem records. Load reads the resource text, and
 * Parse walks its lines as fenced header blocks, each followed by a body. Parse hands each header
 * set and trimmed body to ToItem, which returns null for any invalid entry, so Parse skips just
 * that entry.
 */
using System.Text.RegularExpressions;

namespace L2Launcher.Content;

/// <summary>
/// news.md: each entry holds its headers (slug, category, date, title) between
/// two literal "---" lines, followed by the markdown body, which runs up to the
/// next "---" line.
/// </summary>
public static partial class NewsFile
{
    private const string Separator = "---";

    private const int MaxSlugLength = 80;

    private const int MaxSummaryLength = 400;

    /// <summary>
    /// Category values are compared case-sensitively, unlike header keys, so "Fix" is rejected.
    /// </summary>
    private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "fix", "event", "server", "news" };

    /// <summary>
    /// Lower-case letters, digits and single interior hyphens. The repeated
    /// group is what keeps a leading, trailing or doubled hyphen out.
    /// </summary>
    private static readonly Regex Slug = new("^[a-z0-9]+(-[a-z0-9]+)*\\z");

    private static partial Regex SlugPattern();

    private static partial Regex SlugPattern() => Slug;

    public static IReadOnlyList<NewsItem> Load()
    {
        using var stream = typeof(NewsFile).Assembly.GetManifestResourceStream("news.md");
        if (stream is null)
            return Array.Empty<NewsItem>();
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static IReadOnlyList<NewsItem> Parse(string markdown)
    {
        var items = new List<NewsItem>();
        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
        var lines = markdown.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        int i = 0;
        while (i < lines.Length && lines[i].Trim() != Separator)
            i++;
        while (i < lines.Length)
        {
            i++; // the opening fence
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (i < lines.Length && lines[i].Trim() != Separator)
            {
                var line = lines[i];
                var colon = line.IndexOf(':', StringComparison.Ordinal);
                // A colon position above zero skips lines with no colon or an empty key, and a
                // repeated key keeps its last value.
                if (colon > 0)
                    headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                i++;
            }
            // An opening fence that has no closing fence drops that trailing entry.
            if (i >= lines.Length)
                break;
            i++; // the closing fence

            var bodyLines = new List<string>();
            // The body stops at the next fence, which the next loop pass treats as the following
            // entry's opening fence, so a "---" line inside a body splits the entry there.
            while (i < lines.Length && lines[i].Trim() != Separator)
            {
                bodyLines.Add(lines[i]);
                i++;
            }
            var item = ToItem(headers, string.Join('\n', bodyLines).Trim());
            if (item is not null)
                items.Add(item);
        }
        return items;
    }

    private static NewsItem? ToItem(Dictionary<string, string> headers, string summary)
    {
        // Slug length is checked before the regex, and a date without an offset is read as UTC.
        // The trimmed summary must be 1 to 400 characters long.
        if (!headers.TryGetValue("slug", out var slug) || slug.Length > MaxSlugLength || !SlugPattern().IsMatch(slug)
            || !headers.TryGetValue("category", out var category) || !Categories.Contains(category)
            || !headers.TryGetValue("date", out var dateText)
            || !DateTimeOffset.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var date)
            || !headers.TryGetValue("title", out var title) || title.Length == 0
            || summary.Length > MaxSummaryLength || summary.Length == 0)
            return null;
        return new NewsItem(slug, category, date, title, summary, "en");
    }
}
