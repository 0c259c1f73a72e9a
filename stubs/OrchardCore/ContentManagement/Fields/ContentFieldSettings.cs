// Stand-in for Orchard Core's content field settings and picker result providers (OrchardCore.ContentFields): field settings read from definitions, and the "Default" content and user pickers.
using Microsoft.Extensions.Configuration;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Records;
using YesSql;
using YesSql.Services;

namespace OrchardCore.ContentFields.Settings;

public class ContentPickerFieldSettings
{
    public bool DisplayAllContentTypes { get; set; }

    public string[] DisplayedContentTypes { get; set; } = [];

    public string[] DisplayedStereotypes { get; set; } = [];
}

public class UserPickerFieldSettings
{
    public bool DisplayAllUsers { get; set; }

    public string[] DisplayedRoles { get; set; } = [];
}

public class LocalizationSetContentPickerFieldSettings
{
    public string[] DisplayedContentTypes { get; set; } = [];
}

public class HtmlFieldSettings
{
    public bool SanitizeHtml { get; set; } = true;
}

/// <summary>Finds content items for a content picker field.</summary>
public interface IContentPickerResultProvider
{
    string Name { get; }

    Task<IEnumerable<ContentPickerResult>> Search(ContentPickerSearchContext searchContext);
}

public class ContentPickerSearchContext
{
    public string Query { get; set; } = string.Empty;

    public bool DisplayAllContentTypes { get; set; }

    public IEnumerable<string> ContentTypes { get; set; } = [];

    public ContentPartFieldDefinition PartFieldDefinition { get; set; } = null!;
}

public class ContentPickerResult
{
    public string ContentItemId { get; set; } = null!;

    public string DisplayText { get; set; } = null!;

    public ContentItem? ContentItem { get; set; }
}

/// <summary>Searches the latest content items of the field's types whose display text contains the query.</summary>
internal sealed class DefaultContentPickerResultProvider(YesSql.ISession session) : IContentPickerResultProvider
{
    public string Name => "Default";

    public async Task<IEnumerable<ContentPickerResult>> Search(ContentPickerSearchContext searchContext)
    {
        var contentTypes = searchContext.ContentTypes.ToArray();
        var query = session.Query<ContentItem, ContentItemIndex>()
            .Where(index => index.Latest && (searchContext.DisplayAllContentTypes || index.ContentType.IsIn(contentTypes)));
        if (!string.IsNullOrEmpty(searchContext.Query))
        {
            query = query.Where(index => index.DisplayText.Contains(searchContext.Query, StringComparison.OrdinalIgnoreCase));
        }

        var items = await query.OrderBy(index => index.DisplayText).Take(50).ListAsync();
        return items.Select(item => new ContentPickerResult
        {
            ContentItemId = item.ContentItemId,
            DisplayText = item.DisplayText,
            ContentItem = item,
        }).ToArray();
    }
}

/// <summary>Finds users for a user picker field.</summary>
public interface IUserPickerResultProvider
{
    string Name { get; }

    Task<IEnumerable<UserPickerResult>> Search(UserPickerSearchContext searchContext);
}

public class UserPickerSearchContext
{
    public string Query { get; set; } = string.Empty;

    public bool DisplayAllUsers { get; set; }

    public IEnumerable<string> Roles { get; set; } = [];

    public ContentPartFieldDefinition PartFieldDefinition { get; set; } = null!;
}

public class UserPickerResult
{
    public string UserId { get; set; } = null!;

    public string DisplayText { get; set; } = null!;

    public bool IsEnabled { get; set; }
}

/// <summary>Searches the users configured under <c>OrchardCore:Users</c> by user name, limited to the field's roles.</summary>
internal sealed class DefaultUserPickerResultProvider(IConfiguration configuration) : IUserPickerResultProvider
{
    public string Name => "Default";

    public Task<IEnumerable<UserPickerResult>> Search(UserPickerSearchContext searchContext)
    {
        var roles = searchContext.Roles.ToArray();
        // Users come from the OrchardCore:Users configuration section, each with UserName, an
        // optional UserId that falls back to UserName, Roles and IsEnabled. Orchard Core's default
        // provider instead queries the stored users through YesSql and returns at most 50 of them.
        // Here every matching entry is returned.
        var results = configuration.GetSection("OrchardCore:Users").GetChildren()
            .Select(user => (
                UserName: user["UserName"] ?? string.Empty,
                UserId: user["UserId"] ?? user["UserName"] ?? string.Empty,
                Roles: user.GetSection("Roles").GetChildren().Select(role => role.Value ?? string.Empty).ToArray(),
                IsEnabled: !string.Equals(user["IsEnabled"], "false", StringComparison.OrdinalIgnoreCase)))
            .Where(user => user.UserName.Contains(searchContext.Query, StringComparison.OrdinalIgnoreCase))
            .Where(user => searchContext.DisplayAllUsers || user.Roles.Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
            .OrderBy(user => user.UserName, StringComparer.OrdinalIgnoreCase)
            .Select(user => new UserPickerResult { UserId = user.UserId, DisplayText = user.UserName, IsEnabled = user.IsEnabled })
            .ToArray();
        return Task.FromResult<IEnumerable<UserPickerResult>>(results);
    }
}
