// Stand-in for Orchard Core's module helpers (OrchardCore.Modules): invoke every handler and log failures, and escape a URL's components.
using System.Text;
using Microsoft.Extensions.Logging;

namespace OrchardCore.Modules;

public static class InvokeExtensions
{
    /// <summary>Calls the dispatch on each item in turn; an exception is logged and the next item still runs.</summary>
    public static async Task InvokeAsync<TEvents, T1>(this IEnumerable<TEvents> events, Func<TEvents, T1, Task> dispatch, T1 arg1, ILogger logger)
    {
        foreach (var item in events)
        {
            try
            {
                await dispatch(item, arg1);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Type} failed while handling an event.", item?.GetType().Name);
            }
        }
    }
}

public static class StringExtensions
{
    private const string UriCharacters = "-._~:/?#[]@!$&'()*+,;=%";

    /// <summary>Escapes (or unescapes) the characters a URI cannot carry as they are.</summary>
    public static string ToUriComponents(this string url, UriFormat format)
    {
        if (format != UriFormat.UriEscaped)
        {
            return Uri.UnescapeDataString(url);
        }

        var builder = new StringBuilder(url.Length);
        foreach (var rune in url.EnumerateRunes())
        {
            if (rune.IsAscii && (char.IsAsciiLetterOrDigit((char)rune.Value) || UriCharacters.Contains((char)rune.Value)))
            {
                builder.Append((char)rune.Value);
            }
            else
            {
                builder.Append(Uri.EscapeDataString(rune.ToString()));
            }
        }

        return builder.ToString();
    }
}
