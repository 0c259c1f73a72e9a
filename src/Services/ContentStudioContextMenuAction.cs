/*
 * One context-menu entry, held as four strings that default to empty rather than null.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed class ContentStudioContextMenuAction
{
    public string Name { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Position { get; init; } = string.Empty;
}
