// Stand-in for CrestApps' template parser (CrestApps.Core.Templates.Parsing): splits optional "---" front matter of "key: value" lines from the template body.
namespace CrestApps.Core.Templates.Parsing;

public interface ITemplateParser
{
    TemplateParseResult Parse(string content);
}

public sealed record TemplateParseResult(string Body, IReadOnlyDictionary<string, string> Metadata);

internal sealed class FrontMatterTemplateParser : ITemplateParser
{
    public TemplateParseResult Parse(string content)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = content.ReplaceLineEndings("\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "---")
        {
            return new(content, metadata);
        }

        var end = Array.FindIndex(lines, 1, line => line.Trim() == "---");
        if (end < 0)
        {
            return new(content, metadata);
        }

        foreach (var line in lines[1..end])
        {
            var separator = line.IndexOf(':');
            if (separator > 0)
            {
                metadata[line[..separator].Trim()] = line[(separator + 1)..].Trim().Trim('"', '\'');
            }
        }

        return new(string.Join('\n', lines[(end + 1)..]).TrimStart('\n'), metadata);
    }
}
