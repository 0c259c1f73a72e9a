/*
 * Serves the Content Studio picker endpoints: option lists for content, user, Editor.js link,
 * localization-set and taxonomy fields, plus an endpoint that adds a term to a field's taxonomy.
 * Every endpoint first calls ResolveFieldAsync, which checks the content type, part, field and
 * expected field type for the current user; any failure becomes a problem result that is returned
 * at once. Options come either from a registered result provider or from a YesSql query over
 * ContentItemIndex. Content, Editor.js and localization results are then filtered item by item
 * through the ViewContent permission. Taxonomy options come from walking the taxonomy's nested
 * Terms JSON depth-first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OrchardCore.ContentFields.Settings;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Taxonomies;
using OrchardCore.Taxonomies.Models;
using Permissions = OrchardCore.Contents.CommonPermissions;
using TaxonomyPermissions = OrchardCore.Taxonomies.Permissions;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class ContentPickersController : ContentStudioApiControllerBase
{
    /// <summary>
    /// Cap on options for the content, user, localization and taxonomy lists; the Editor.js
    /// endpoint uses its own limit of 10.
    /// </summary>
    private const int MaxPickerResults = 50;
    /// <summary>
    /// JSON key that holds child terms, both under TaxonomyPart and inside each nested term object,
    /// so the tree walks below use it at every depth.
    /// </summary>
    private const string TaxonomyTermsPropertyName = "Terms";
    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentStudioFieldContextResolver _fieldContextResolver;
    private readonly IContentManager _contentManager;
    private readonly IAuthorizationService _authorizationService;
    private readonly ISession _session;
    /// <summary>
    /// Candidates are matched by Name against the field's editor name, with "Default" as the
    /// fallback.
    /// </summary>
    private readonly IEnumerable<IContentPickerResultProvider> _contentPickerResultProviders;
    private readonly IEnumerable<IUserPickerResultProvider> _userPickerResultProviders;
    private readonly LinkGenerator _linkGenerator;

    public ContentPickersController(
        IContentDefinitionManager contentDefinitionManager,
        IContentStudioFieldContextResolver fieldContextResolver,
        IContentManager contentManager,
        IAuthorizationService authorizationService,
        ISession session,
        IEnumerable<IContentPickerResultProvider> contentPickerResultProviders,
        IEnumerable<IUserPickerResultProvider> userPickerResultProviders,
        LinkGenerator linkGenerator)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _fieldContextResolver = fieldContextResolver;
        _contentManager = contentManager;
        _authorizationService = authorizationService;
        _session = session;
        _contentPickerResultProviders = contentPickerResultProviders;
        _userPickerResultProviders = userPickerResultProviders;
        _linkGenerator = linkGenerator;
    }

    [HttpGet("pickers/content")]
    public async Task<IActionResult> GetContentPickerOptions(
        [FromQuery] string contentType,
        [FromQuery] string part,
        [FromQuery] string field,
        [FromQuery(Name = "q")] string search = null,
        [FromQuery] string[] selected = null)
    {
        // Content type, part and field must resolve to a ContentPickerField the user may use;
        // otherwise the problem result is returned unchanged.
        var context = await ResolveFieldAsync(contentType, part, field, "ContentPickerField");
        if (context.Problem is not null)
        {
            return context.Problem;
        }

        var definition = context.Context.Field;
        var settings = definition.GetSettings<ContentPickerFieldSettings>();
        // Looks for a provider whose Name matches the field's editor case-insensitively, else one
        // named "Default". For example, an editor "Custom" with no provider of that name falls
        // back to "Default".
        var provider = _contentPickerResultProviders.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, definition.Editor(), StringComparison.OrdinalIgnoreCase))
            ?? _contentPickerResultProviders.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, "Default", StringComparison.OrdinalIgnoreCase));

        if (provider is null)
        {
            // With no usable provider the endpoint answers with an empty list rather than an
            // error.
            return Ok(Array.Empty<PickerOption>());
        }

        var contentTypes = settings.DisplayedContentTypes.AsEnumerable();
        // When any stereotypes are configured, they replace DisplayedContentTypes entirely: every
        // type definition whose stereotype matches case-insensitively is used instead.
        if (settings.DisplayedStereotypes.Length > 0)
        {
            var definitions = await _contentDefinitionManager.ListTypeDefinitionsAsync();
            contentTypes = definitions
                .Where(candidate => settings.DisplayedStereotypes.Contains(
                    candidate.GetStereotype(),
                    StringComparer.OrdinalIgnoreCase))
                .Select(candidate => candidate.Name);
        }

        // TrimSearch may yield null, which is sent to the provider as an empty query.
        search = ContentStudioControllerUtilities.TrimSearch(search);
        var pickerResults = await provider.Search(new ContentPickerSearchContext
        {
            Query = search ?? string.Empty,
            DisplayAllContentTypes = settings.DisplayAllContentTypes,
            ContentTypes = contentTypes,
            PartFieldDefinition = definition,
        });

        // Drops blank ids, keeps the first result per id ignoring case, and caps at 50 before
        // keying the dictionary. For example, results A, a, B become A and B.
        var results = pickerResults
            .Where(result => !string.IsNullOrWhiteSpace(result.ContentItemId))
            .GroupBy(result => result.ContentItemId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(MaxPickerResults)
            .ToDictionary(result => result.ContentItemId, StringComparer.OrdinalIgnoreCase);
        // Selected ids are appended so values already chosen on the field can still be shown when
        // the search does not return them; this list can therefore exceed 50 entries.
        var candidateIds = results.Keys.Concat(selected ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Only ids with no result, or whose result carries no loaded ContentItem, are fetched, in
        // one batched GetAsync call.
        var missingIds = candidateIds.Where(id => !results.TryGetValue(id, out var result) || result.ContentItem is null)
            .ToArray();
        // The content manager is skipped entirely when every candidate already has its item.
        var fetchedItems = missingIds.Length == 0
            ? new Dictionary<string, ContentItem>(StringComparer.OrdinalIgnoreCase)
            : (await _contentManager.GetAsync(missingIds)).ToDictionary(item => item.ContentItemId, StringComparer.OrdinalIgnoreCase);
        var options = new List<PickerOption>();

        foreach (var id in candidateIds)
        {
            var pickerResult = results.GetValueOrDefault(id);
            var item = pickerResult?.ContentItem ?? fetchedItems.GetValueOrDefault(id);
            // Ids whose item cannot be found or that the user may not view are dropped silently,
            // selected ids included.
            if (item is not null && await _authorizationService.AuthorizeAsync(User, Permissions.ViewContent, item))
            {
                // The display text prefers the provider's text, then the item's own, then the raw
                // id.
                options.Add(new PickerOption(id, pickerResult?.DisplayText ?? item.DisplayText ?? id));
            }
        }

        // Final order is alphabetical by display text in the current culture, ignoring the
        // provider's ranking.
        return Ok(options.OrderBy(option => option.DisplayText, StringComparer.CurrentCultureIgnoreCase));
    }

    [HttpGet("pickers/users")]
    public async Task<IActionResult> GetUserPickerOptions(
        [FromQuery] string contentType,
        [FromQuery] string part,
        [FromQuery] string field,
        [FromQuery(Name = "q")] string search = null)
    {
        var context = await ResolveFieldAsync(contentType, part, field, "UserPickerField");
        if (context.Problem is not null)
        {
            return context.Problem;
        }

        var definition = context.Context.Field;
        var settings = definition.GetSettings<UserPickerFieldSettings>();
        // Same provider selection as the content picker: editor name first, then "Default".
        var provider = _userPickerResultProviders.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, definition.Editor(), StringComparison.OrdinalIgnoreCase))
            ?? _userPickerResultProviders.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, "Default", StringComparison.OrdinalIgnoreCase));

        if (provider is null)
        {
            return Ok(Array.Empty<PickerOption>());
        }

        var results = await provider.Search(new UserPickerSearchContext
        {
            Query = ContentStudioControllerUtilities.TrimSearch(search) ?? string.Empty,
            DisplayAllUsers = settings.DisplayAllUsers,
            Roles = settings.DisplayedRoles,
            PartFieldDefinition = definition,
        });

        // The 50-item cap is taken in the provider's order before sorting by name. The third
        // argument is the inverse of IsEnabled, so disabled users are still listed but flagged.
        return Ok(results
            .Take(MaxPickerResults)
            .Select(result => new PickerOption(result.UserId, result.DisplayText, !result.IsEnabled))
            .OrderBy(option => option.DisplayText, StringComparer.CurrentCultureIgnoreCase));
    }

    [HttpGet("pickers/editorjs-content")]
    public async Task<IActionResult> GetEditorJsContentOptions(
        [FromQuery] string contentType,
        [FromQuery] string part,
        [FromQuery] string field,
        [FromQuery] string[] contentTypes,
        [FromQuery(Name = "q")] string search = null)
    {
        var context = await ResolveFieldAsync(contentType, part, field, "EditorJsField");
        if (context.Problem is not null)
        {
            return context.Problem;
        }

        // Settings are read as raw JSON under "EditorJsFieldSettings"; if they are missing, the
        // linkable types become empty and the endpoint returns nothing.
        var settings = context.Context.Field.Settings["EditorJsFieldSettings"] as JsonObject;
        // Keeps the non-blank strings from LinkableContentTypes, de-duplicated case-sensitively.
        var linkableTypes = settings?["LinkableContentTypes"] is JsonArray values
            ? values
                .Select(value => value?.GetValue<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .Distinct(StringComparer.Ordinal)
                .ToArray()
            : [];
        // Types requested by the caller can only narrow the configured set. For example,
        // configured [Article, Page] and requested [Page, Blog] leave [Page].
        if (contentTypes is { Length: > 0 })
        {
            linkableTypes = linkableTypes.Intersect(contentTypes, StringComparer.Ordinal).ToArray();
        }

        // Nothing is linkable, so no query is run.
        if (linkableTypes.Length == 0)
        {
            return Ok(Array.Empty<EditorJsContentOption>());
        }

        search = ContentStudioControllerUtilities.TrimSearch(search);
        // Only published items of the allowed types are candidates.
        var query = _session.Query<ContentItem, ContentItemIndex>().Where(index => index.Published && index.ContentType.IsIn(linkableTypes));
        if (search != null)
        {
            // The search term matches either the display text or the content type name.
            query = query.Where(index => index.DisplayText.Contains(search) || index.ContentType.Contains(search));
        }

        // Sorting and the limit of 10 are applied in the query, before authorization, so fewer
        // than 10 options may come back.
        var items = (await query.OrderBy(index => index.DisplayText).Take(10).ListAsync(_contentManager)).ToArray();
        var options = new List<EditorJsContentOption>();
        foreach (var item in items)
        {
            if (!await _authorizationService.AuthorizeAsync(User, Permissions.ViewContent, item))
            {
                continue;
            }
            // The URL is built from the item's display route values. It stays empty when there are
            // no route values or when no path can be generated from them.
            var metadata = await _contentManager.PopulateAspectAsync<ContentItemMetadata>(item);
            var url = metadata.DisplayRouteValues is not null
                ? _linkGenerator.GetPathByRouteValues(HttpContext, routeName: string.Empty, metadata.DisplayRouteValues) ?? string.Empty
                : string.Empty;
            options.Add(new EditorJsContentOption(item.ContentItemId, item.DisplayText, url));
        }

        return Ok(options);
    }

    [HttpGet("pickers/localizations")]
    public async Task<IActionResult> GetLocalizationPickerOptions(
        [FromQuery] string contentType,
        [FromQuery] string part,
        [FromQuery] string field,
        [FromQuery(Name = "q")] string search = null)
    {
        var context = await ResolveFieldAsync(
            contentType,
            part,
            field,
            "LocalizationSetContentPickerField");
        if (context.Problem is not null)
        {
            return context.Problem;
        }

        // Reads the typed settings; DisplayedContentTypes bounds the query below.
        var settings = context.Context.Field.GetSettings<LocalizationSetContentPickerFieldSettings>();
        // Latest versions are searched, so drafts take part as well as published items.
        var query = _session.Query<ContentItem, ContentItemIndex>().Where(index =>
            index.Latest && index.ContentType.IsIn(settings.DisplayedContentTypes));
        search = ContentStudioControllerUtilities.TrimSearch(search);
        if (search is not null)
        {
            query = query.Where(index => index.DisplayText.Contains(search) || index.ContentType.Contains(search));
        }

        // The cap applies to items before grouping and authorization, so the result can hold fewer
        // than 50 sets; the query sets no order.
        var items = await query.Take(MaxPickerResults).ListAsync(_contentManager);
        var options = new List<PickerOption>();
        var localizationSets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // The localization set id is read straight from the item's raw content JSON under
            // LocalizationPart.
            var localizationSet = ((JsonObject)item.Content)["LocalizationPart"]?["LocalizationSet"]?.GetValue<string>();
            // Yields one option per localization set; items without a set, or whose set is already
            // listed, are skipped.
            if (string.IsNullOrWhiteSpace(localizationSet) || localizationSets.Contains(localizationSet))
            {
                continue;
            }

            // The set is recorded only after the user passes the check, so a later viewable item
            // of the same set can still represent it.
            if (await _authorizationService.AuthorizeAsync(User, Permissions.ViewContent, item))
            {
                localizationSets.Add(localizationSet);
                // The option's id is the localization set id, not the content item id.
                options.Add(new PickerOption(localizationSet, item.DisplayText ?? localizationSet));
            }
        }

        return Ok(options.OrderBy(option => option.DisplayText, StringComparer.CurrentCultureIgnoreCase));
    }

    [HttpGet("pickers/taxonomy")]
    public async Task<IActionResult> GetTaxonomyPickerOptions(
        [FromQuery] string contentType,
        [FromQuery] string part,
        [FromQuery] string field,
        [FromQuery(Name = "q")] string search = null,
        [FromQuery] string[] selected = null)
    {
        var context = await ResolveFieldAsync(contentType, part, field, "TaxonomyField");
        if (context.Problem is not null)
        {
            return context.Problem;
        }

        // Raw JSON settings supply the taxonomy id and the LeavesOnly flag.
        var fieldSettings = context.Context.Field.Settings["TaxonomyFieldSettings"] as JsonObject;
        var taxonomyId = fieldSettings?["TaxonomyContentItemId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(taxonomyId))
        {
            return Ok(Array.Empty<PickerOption>());
        }

        // The latest version is read. A taxonomy that is missing or not viewable yields an empty
        // list rather than a 403.
        var taxonomy = await _contentManager.GetAsync(taxonomyId, VersionOptions.Latest);
        if (taxonomy is null || !await _authorizationService.AuthorizeAsync(User, Permissions.ViewContent, taxonomy))
        {
            return Ok(Array.Empty<PickerOption>());
        }

        // LeavesOnly defaults to false when the setting is absent.
        var leavesOnly = fieldSettings?["LeavesOnly"]?.GetValue<bool>() ?? false;
        // The top-level term array is read from TaxonomyPart in the raw content; null when absent,
        // which the walkers treat as no terms.
        var terms = ((JsonObject)taxonomy.Content)["TaxonomyPart"]?[TaxonomyTermsPropertyName] as JsonArray;
        var options = new List<PickerOption>();
        // Depth-first walk from level 0, applying the search, the leaves-only filter and the
        // 50-item cap.
        AddTaxonomyOptions(terms, options, 0, leavesOnly, ContentStudioControllerUtilities.TrimSearch(search), MaxPickerResults);
        // Selected ids missing from the walked list are appended after it. They are looked up
        // anywhere in the tree, ignoring the search, the leaves-only filter and the cap.
        foreach (var selectedId in selected?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase) ?? [])
        {
            if (!options.Any(option => string.Equals(option.Id, selectedId, StringComparison.OrdinalIgnoreCase)))
            {
                var option = FindTaxonomyOption(terms, selectedId, 0);
                if (option is not null)
                {
                    options.Add(option);
                }
            }
        }

        // No sort here: tree order is kept, so parents precede their children, followed by any
        // appended selections.
        return Ok(options);
    }

    [HttpPost("pickers/taxonomy/terms")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateTaxonomyTerm([FromBody] CreateTaxonomyTermRequest request)
    {
        // Resolves against the field named in the request body, which must be a TaxonomyField.
        var context = await ResolveFieldAsync(
            request.ContentType,
            request.Part,
            request.Field,
            "TaxonomyField");
        if (context.Problem is not null)
        {
            return context.Problem;
        }

        var fieldSettings = context.Context.Field.Settings["TaxonomyFieldSettings"] as JsonObject;
        var tagsEditorSettings = context.Context.Field.Settings["TaxonomyFieldTagsEditorSettings"] as JsonObject;
        // The tags editor's Open setting wins when present, otherwise the field's own, otherwise
        // closed. For example, tags editor false with field true means closed.
        var allowEditing = tagsEditorSettings?["Open"]?.GetValue<bool>() ?? fieldSettings?["Open"]?.GetValue<bool>() ?? false;
        if (!allowEditing)
        {
            return StudioProblem(409, "This taxonomy field is closed", "taxonomy_field_closed");
        }

        // Broad ManageTaxonomies check before the input is examined; CreateTaxonomyTermAsync
        // repeats it against the specific taxonomy item.
        if (!await _authorizationService.AuthorizeAsync(User, TaxonomyPermissions.ManageTaxonomies))
        {
            return Forbid();
        }

        // The name is trimmed first, so whitespace-only names are rejected and the length limit
        // applies to the trimmed text.
        var displayText = request.DisplayText?.Trim();
        if (string.IsNullOrWhiteSpace(displayText))
        {
            return StudioProblem(400, "A term name is required", "taxonomy_term_name_required");
        }

        if (displayText.Length > 200)
        {
            return StudioProblem(400, "The term name is too long", "taxonomy_term_name_too_long", "Use at most 200 characters.");
        }

        // The taxonomy id comes from the same field settings the picker uses.
        var taxonomyId = fieldSettings?["TaxonomyContentItemId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(taxonomyId))
        {
            return StudioProblem(409, "The taxonomy is not configured", "taxonomy_not_configured");
        }

        return await CreateTaxonomyTermAsync(taxonomyId, displayText);
    }

    private async Task<IActionResult> CreateTaxonomyTermAsync(string taxonomyId, string displayText)
    {
        // The Taxonomy type definition decides whether the draft-and-publish path or a direct save
        // is used.
        var contentTypeDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync("Taxonomy");
        var taxonomy = await _contentManager.GetAsync(taxonomyId, VersionOptions.Latest);
        // The item must exist and carry a TaxonomyPart.
        if (taxonomy is null || !taxonomy.TryGet<TaxonomyPart>(out var taxonomyPart))
        {
            return NotFound();
        }

        if (!await _authorizationService.AuthorizeAsync(User, TaxonomyPermissions.ManageTaxonomies, taxonomy))
        {
            return Forbid();
        }

        // A term already named the same, ignoring case, at any depth is returned instead of
        // creating a duplicate. For example, "news" returns an existing "News".
        var existingTerm = FindTaxonomyTerm(taxonomyPart.Terms, displayText);
        if (existingTerm is not null)
        {
            return Ok(new PickerOption(existingTerm.ContentItemId, existingTerm.DisplayText));
        }

        // For draftable taxonomies, the draft that will be edited is loaded and searched again for
        // a matching name.
        if (contentTypeDefinition?.IsDraftable() == true)
        {
            taxonomy = await _contentManager.GetAsync(taxonomyId, VersionOptions.DraftRequired);
            if (taxonomy is null || !taxonomy.TryGet<TaxonomyPart>(out taxonomyPart))
            {
                return NotFound();
            }

            var savedExistingTerm = FindTaxonomyTerm(taxonomyPart.Terms, displayText);
            if (savedExistingTerm is not null)
            {
                return Ok(new PickerOption(savedExistingTerm.ContentItemId, savedExistingTerm.DisplayText));
            }
        }

        // The new term uses the content type configured on the taxonomy.
        var term = await _contentManager.NewAsync(taxonomyPart.TermContentType);
        term.DisplayText = displayText;
        // Attaches TermPart and points it at the owning taxonomy before validation.
        term.Weld<TermPart>();
        term.Alter<TermPart>(part => part.TaxonomyContentItemId = taxonomyId);

        // Validation runs before anything is created. On failure the session is canceled so no
        // pending changes are committed.
        var validationResult = await _contentManager.ValidateAsync(term);
        if (!validationResult.Succeeded)
        {
            await _session.CancelAsync();
            return ValidationProblem(validationResult);
        }

        // The term is created as a draft; it becomes part of the taxonomy through the Terms list
        // below.
        await _contentManager.CreateAsync(term, VersionOptions.Draft);
        // New terms are always added at the top level of the tree.
        taxonomy.Alter<TaxonomyPart>(part => part.Terms.Add(term));
        if (contentTypeDefinition?.IsDraftable() == true)
        {
            // Publishing can be canceled by handlers; in that case the session is canceled and a
            // 409 is returned.
            var updated = await _contentManager.PublishAsync(taxonomy);
            if (!updated)
            {
                await _session.CancelAsync();
                return StudioProblem(409, "The taxonomy update was canceled", "taxonomy_publish_canceled");
            }
        }
        else
        {
            // Non-draftable taxonomies are saved directly through the session.
            await _session.SaveAsync(taxonomy);
        }

        return Ok(new PickerOption(term.ContentItemId, term.DisplayText));
    }

    /// <summary>
    /// Pre-order walk that appends matching terms with their depth as level, returning true once
    /// the limit is reached so every caller up the recursion stops. A term that fails the filters
    /// still has its children visited; with leavesOnly, a parent is skipped but its leaf children
    /// at level 1 are added.
    /// </summary>
    private static bool AddTaxonomyOptions(
        JsonArray terms,
        ICollection<PickerOption> options,
        int level,
        bool leavesOnly,
        string search,
        int limit)
    {
        // A null array or an already full list ends this branch, reporting whether the limit was
        // reached.
        if (terms is null || options.Count >= limit)
        {
            return options.Count >= limit;
        }

        foreach (var term in terms.OfType<JsonObject>())
        {
            var childTerms = term[TaxonomyTermsPropertyName] as JsonArray;
            // A term is a leaf when it has no Terms array or an empty one.
            var leaf = childTerms is null || childTerms.Count == 0;
            var id = term["ContentItemId"]?.GetValue<string>();
            var displayText = term["DisplayText"]?.GetValue<string>() ?? id;
            // The search matches display text only, in the current culture and ignoring case; the
            // display text falls back to the id.
            if (!string.IsNullOrWhiteSpace(id) && (!leavesOnly || leaf)
                && (search is null || displayText?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true))
            {
                options.Add(new PickerOption(id, displayText ?? id, false, level, leaf));
                if (options.Count >= limit)
                {
                    return true;
                }
            }

            // Children are visited after their parent, so a parent always precedes its descendants
            // in the list.
            if (AddTaxonomyOptions(childTerms, options, level + 1, leavesOnly, search, limit))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first search by id, ignoring case, computing level and leaf the same way as
    /// AddTaxonomyOptions; returns null when the id is absent.
    /// </summary>
    private static PickerOption FindTaxonomyOption(JsonArray terms, string id, int level)
    {
        if (terms is null)
        {
            return null;
        }

        foreach (var term in terms.OfType<JsonObject>())
        {
            var childTerms = term[TaxonomyTermsPropertyName] as JsonArray;
            if (string.Equals(term["ContentItemId"]?.GetValue<string>(), id, StringComparison.OrdinalIgnoreCase))
            {
                return new PickerOption(id, term["DisplayText"]?.GetValue<string>() ?? id, false, level, childTerms is null || childTerms.Count == 0);
            }

            var option = FindTaxonomyOption(childTerms, id, level + 1);
            if (option is not null)
            {
                return option;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search by display text, ignoring case, returning the first match in pre-order.
    /// Child terms are deserialized from the parent's raw Terms JSON on every call.
    /// </summary>
    private static ContentItem FindTaxonomyTerm(IEnumerable<ContentItem> terms, string displayText)
    {
        foreach (var term in terms)
        {
            if (string.Equals(term.DisplayText, displayText, StringComparison.OrdinalIgnoreCase))
            {
                return term;
            }

            var childTerms = ((JsonObject)term.Content)[TaxonomyTermsPropertyName] as JsonArray;
            var children = childTerms?
                .OfType<JsonObject>()
                .Select(node => JsonSerializer.Deserialize<ContentItem>(node, JOptions.Default))
                .Where(item => item is not null)
                .Cast<ContentItem>();
            if (children is not null)
            {
                var child = FindTaxonomyTerm(children, displayText);
                if (child is not null)
                {
                    return child;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Exactly one tuple element is non-null. A missing content type maps to 404, forbidden to
    /// Forbid, and any other failure to a 400 "content field not found".
    /// </summary>
    private async Task<(ContentStudioFieldContext Context, IActionResult Problem)> ResolveFieldAsync(
        string contentType,
        string partDefinitionName,
        string fieldName,
        string expectedFieldType)
    {
        var result = await _fieldContextResolver.ResolveAsync(
            User,
            contentType,
            partDefinitionName,
            fieldName,
            expectedFieldType);
        return result.Failure switch
        {
            ContentStudioFieldContextFailure.None => (result.Context, null),
            ContentStudioFieldContextFailure.ContentTypeNotFound => (null, StudioProblem(404, "Content type not found", "content_type_not_found")),
            ContentStudioFieldContextFailure.Forbidden => (null, Forbid()),
            _ => (null, StudioProblem(400, "Content field not found", "content_field_not_found")),
        };
    }
}
