/*
 * An extension point that fills a context menu action context with actions.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioContextMenuActionProvider
{
    Task PopulateAsync(ContentStudioContextMenuActionContext context);
}
