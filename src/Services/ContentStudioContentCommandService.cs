/*
 * Runs create, update, publish, unpublish, discard-draft, clone, delete and version-restore
 * commands for content items. Each returns a ContentStudioContentCommandResult holding either the
 * resulting item or a failure kind with a title, code and detail. Every command except create and
 * clone goes through ExecuteItemMutationAsync, which holds a per-item distributed lock and flushes
 * the shared YesSql session only when the command ends in None or NoContent; inside it, each
 * command first loads the item through the version service using the caller's expected version
 * tag. Create and update merge the request JSON onto an item, then put back server-owned pieces
 * (container membership, menu editor model, taxonomy editor model) before running taxonomy,
 * mutation, menu and content-manager checks. Many failures that happen after the session has been
 * touched call CancelAsync so pending writes are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Text.Json.Settings;
using System.Threading.Tasks;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Contents;
using OrchardCore.Locking.Distributed;
using OrchardCore.Lists.Models;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// Keeps no per-request state of its own, but the injected ISession tracks pending changes, so each
/// CancelAsync or SaveChangesAsync here acts on everything pending in that session.
/// </summary>
internal sealed class ContentStudioContentCommandService : IContentStudioContentCommandService
{
    /// <summary>
    /// TryAcquireLockAsync waits up to this long for the per-item lock before the command reports
    /// content_busy.
    /// </summary>
    private static readonly TimeSpan ItemLockTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Lifetime handed to the distributed lock, which bounds how long a held item lock can block
    /// other callers if it is not released.
    /// </summary>
    private static readonly TimeSpan ItemLockExpiration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Arrays in the source JSON replace the target's arrays whole instead of being combined by
    /// index, so an entry dropped from the request is dropped from the item; request merges and
    /// MergeContentIntoItself both use this.
    /// </summary>
    private static readonly JsonMergeSettings UpdateJsonMergeSettings = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace
    };
    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentManager _contentManager;
    private readonly IContentStudioContentAuthorizationService _contentAuthorizationService;
    private readonly IContentStudioCollectionService _collectionService;
    private readonly IContentStudioAttachedMediaService _attachedMediaService;
    private readonly IContentStudioContentMutationService _contentMutationService;
    private readonly IContentStudioContentVersionService _contentVersionService;
    private readonly IContentStudioHomepageService _homepageService;
    private readonly IDistributedLock _distributedLock;
    private readonly ISession _session;
    /// <summary>
    /// Titles for Unprocessable results from the menu and taxonomy checks; the code and detail come
    /// from the matching validator.
    /// </summary>
    private const string MenuConstraintsTitle = "Menu constraints were not satisfied";
    private const string TaxonomyConstraintsTitle = "Category and tag constraints were not satisfied";

    public ContentStudioContentCommandService(
        IContentDefinitionManager contentDefinitionManager,
        IContentManager contentManager,
        IContentStudioContentAuthorizationService contentAuthorizationService,
        IContentStudioCollectionService collectionService,
        IContentStudioAttachedMediaService attachedMediaService,
        IContentStudioContentMutationService contentMutationService,
        IContentStudioContentVersionService contentVersionService,
        IContentStudioHomepageService homepageService,
        IDistributedLock distributedLock,
        ISession session)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _contentManager = contentManager;
        _contentAuthorizationService = contentAuthorizationService;
        _collectionService = collectionService;
        _attachedMediaService = attachedMediaService;
        _contentMutationService = contentMutationService;
        _contentVersionService = contentVersionService;
        _homepageService = homepageService;
        _distributedLock = distributedLock;
        _session = session;
    }

    /// <summary>
    /// Resolves the type and optional container, authorizes, reserves a caller-chosen id under a
    /// lock, builds the item from the request, then validates it and saves it as a draft. The
    /// checks that run before the session is touched return a result directly; from the taxonomy
    /// check onward, failures also cancel the session.
    /// </summary>
    public async Task<ContentStudioContentCommandResult> CreateAsync(ClaimsPrincipal user, ContentItem requested)
    {
        // A blank type skips the lookup and is rejected the same way as an unknown one.
        var definition = string.IsNullOrWhiteSpace(requested.ContentType)
            ? null : await _contentDefinitionManager.GetTypeDefinitionAsync(requested.ContentType);
        if (definition is null)
        {
            return InvalidRequest("Invalid content type", "invalid_content_type");
        }

        // The container id comes from the request's ContainedPart.ListContentItemId; it is only
        // resolved when present, and the resolve is done for this user.
        var requestedContainerId = GetRequestedContainerId(requested);
        var collection = requestedContainerId is null
            ? null : await _collectionService.ResolveAsync(user, requestedContainerId);
        // && binds tighter than ||. Example: a type that is not creatable but has a container id
        // whose collection resolves and allows it passes; the same type with no container id
        // fails. A creatable type with a container id that resolves to nothing also fails.
        if (!definition.IsCreatable() && collection is null ||
            requestedContainerId is not null && (collection is null || !collection.Allows(definition.Name)))
        {
            return InvalidRequest("Invalid content type or collection", "invalid_collection");
        }

        var contentItem = await _contentManager.NewAsync(requested.ContentType);
        // The untouched new item is kept so the code can later tell whether the request set
        // publish or archive schedule values.
        var initialContentItem = contentItem.Clone();
        // EditContent is checked against a fresh item of the requested type. Asking for the home
        // page also needs the homepage service's consent for that type definition.
        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, contentItem) ||
            RequestsHomepage(requested) && !await _homepageService.CanSetHomepageAsync(user, definition))
        {
            return Forbidden();
        }

        // Validate the caller-owned identity before mutating the shared session, so
        // early failures can still be rolled back safely.
        var requestedContentItemId = requested.ContentItemId?.Trim();
        // The key has the same prefix as ExecuteItemMutationAsync's lock, so a create with a
        // chosen id is serialized against other creates and mutations of that id. Unlike the
        // mutation path, this call is given no timeout here, and no lock is taken when the id is
        // left to the server.
        var contentItemIdLock = string.IsNullOrWhiteSpace(requestedContentItemId) ? null
            : await _distributedLock.AcquireLockAsync("CONTENT_STUDIO_CONTENT_ITEM_ID_" + requestedContentItemId);
        try
        {
            if (!string.IsNullOrWhiteSpace(requestedContentItemId))
            {
                // Checked inside the try so the finally still releases the lock on this early
                // return.
                if (!IsSafeContentItemId(requestedContentItemId))
                {
                    return InvalidRequest("Invalid content item identifier", "content_item_id_invalid");
                }

                // The existence check runs while the id lock is held, so two creates racing for
                // one id cannot both pass it before one of them is saved.
                if (await ContentItemIdExistsAsync(requestedContentItemId))
                {
                    return Conflict("Content item identifier is already in use", "content_item_id_conflict");
                }
            }

            // Both editor models are captured before the merge and written back afterwards, so
            // values sent in the request for them are discarded.
            var menuEditorModel = GetMenuEditorModel(contentItem, definition);
            var taxonomyEditorModel = ContentStudioTaxonomyConfiguration.GetEditorModel(contentItem, definition);
            // Request content is laid over the defaults produced by NewAsync, and request arrays
            // replace the default arrays.
            contentItem.Merge((JsonObject)requested.Content, UpdateJsonMergeSettings);
            // Membership is a storage-level relationship, not part of the
            // browser-editable ContentItem JSON graph.
            ((JsonObject)contentItem.Content).Remove("ContainedPart");
            // Membership is set only from the collection resolved and checked above, never from
            // the raw request JSON.
            if (collection is not null)
            {
                await _collectionService.AttachAsync(contentItem, collection);
            }

            RestoreMenuEditorModel(contentItem, menuEditorModel);
            ContentStudioTaxonomyConfiguration.RestoreEditorModel(contentItem, taxonomyEditorModel);
            ContentStudioContentItemPolicy.ApplyEditableDisplayText(contentItem, definition);
            // A caller-chosen id replaces the one NewAsync generated; a blank request id keeps the
            // generated one.
            contentItem.ContentItemId = string.IsNullOrWhiteSpace(requestedContentItemId)
                ? contentItem.ContentItemId
                : requestedContentItemId;
            // Setting ScheduledPublishUtc or ScheduledArchiveUtc to anything other than the new
            // item's defaults also needs PublishContent.
            if (HasPublicationScheduleChanged(initialContentItem, contentItem) &&
                !await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PublishContent, contentItem))
            {
                return Forbidden();
            }

            // Order matters: taxonomy, then mutation preparation, then menu, then content-manager
            // validation. The first failure cancels the session and becomes the result.
            var taxonomyFailure = ValidateTaxonomy(contentItem, definition);
            if (taxonomyFailure is not null)
            {
                await _session.CancelAsync();
                return taxonomyFailure;
            }

            // A null previous item tells the mutation service that this is a new item.
            var prepared = await _contentMutationService.PrepareAsync(contentItem, null, definition, user);
            if (!prepared.Succeeded)
            {
                await _session.CancelAsync();
                return FromMutation(prepared);
            }

            var menuFailure = await ValidateMenuAsync(contentItem, definition);
            if (menuFailure is not null)
            {
                await _session.CancelAsync();
                return menuFailure;
            }

            var validation = await _contentManager.ValidateAsync(contentItem);
            if (!validation.Succeeded)
            {
                await _session.CancelAsync();
                return Validation(validation);
            }

            // A false return from the content manager's CreateAsync is reported as a
            // create_canceled conflict.
            if (!await _contentManager.CreateAsync(contentItem, VersionOptions.Draft))
            {
                await _session.CancelAsync();
                return Conflict("Creating was canceled", "create_canceled");
            }

            // Media are finalized only after the item exists, with no previous item to compare
            // against.
            var attachedMedia = await _attachedMediaService.FinalizeAsync(contentItem, definition, null);
            if (!attachedMedia.Succeeded)
            {
                await _session.CancelAsync();
                return Unprocessable("Attached media validation failed", attachedMedia.Code, attachedMedia.Detail);
            }

            // The item's own content is merged back into it with the same array rule before the
            // draft save.
            MergeContentIntoItself(contentItem);
            await _contentManager.SaveDraftAsync(contentItem);
            // When a chosen id was locked, changes are flushed here, before the finally releases
            // the lock, so a later create with the same id finds this row in its existence check.
            if (contentItemIdLock is not null)
            {
                await _session.SaveChangesAsync();
            }

            // The trailing true flag is also set by CloneAsync, the other command that yields a
            // new item.
            return new ContentStudioContentCommandResult(contentItem, ContentStudioContentCommandFailure.None,
                null, null, null, null, null, true);
        }
        finally
        {
            // Runs on every exit, including the early returns and any exception, so the id lock is
            // never held past this call.
            if (contentItemIdLock is not null)
            {
                await contentItemIdLock.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Runs UpdateLockedAsync under the per-item lock; the session is saved only if it succeeds.
    /// </summary>
    public Task<ContentStudioContentCommandResult> UpdateAsync(ClaimsPrincipal user, string contentItemId,
        ContentItem requested, string? expectedVersionTag) =>
        ExecuteItemMutationAsync(contentItemId, () => UpdateLockedAsync(user, contentItemId, requested, expectedVersionTag));

    /// <summary>
    /// Returns null when every check passes; otherwise the first failure, after cancelling the
    /// session. Checks run in the order schedule permission, display text, taxonomy, mutation
    /// preparation, menu.
    /// </summary>
    private async Task<ContentStudioContentCommandResult?> PrepareUpdateAsync(ClaimsPrincipal user,
        ContentItem contentItem, ContentItem authoritativeContentItem, ContentTypeDefinition definition)
    {
        // Both the schedule comparison and the PublishContent check use the stored item as it was
        // before the request was merged.
        if (HasPublicationScheduleChanged(authoritativeContentItem, contentItem) &&
            !await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PublishContent,
                authoritativeContentItem))
        {
            await _session.CancelAsync();
            return Forbidden();
        }

        // Display text is applied before validation so the later checks and the save see the final
        // value.
        ContentStudioContentItemPolicy.ApplyEditableDisplayText(contentItem, definition);
        var taxonomyFailure = ValidateTaxonomy(contentItem, definition);
        if (taxonomyFailure is not null)
        {
            await _session.CancelAsync();
            return taxonomyFailure;
        }

        var prepared = await _contentMutationService.PrepareAsync(contentItem, authoritativeContentItem, definition, user);
        if (!prepared.Succeeded)
        {
            await _session.CancelAsync();
            return FromMutation(prepared);
        }

        var menuFailure = await ValidateMenuAsync(contentItem, definition);
        if (menuFailure is not null)
        {
            await _session.CancelAsync();
            return menuFailure;
        }

        return null;
    }

    private async Task<ContentStudioContentCommandResult> UpdateLockedAsync(ClaimsPrincipal user, string contentItemId,
        ContentItem requested, string? expectedVersionTag)
    {
        // Yields NotFound, VersionTagRequired or VersionConflict when the item is missing or the
        // tag does not match; those are returned unchanged.
        var mutationTarget = await _contentVersionService.GetForMutationAsync(contentItemId, expectedVersionTag);
        var versionFailure = FromVersion(mutationTarget);
        if (versionFailure is not null)
        {
            return versionFailure;
        }

        // The clone keeps the pre-edit state, because contentItem is merged in place below;
        // PrepareUpdateAsync and media finalization compare against it.
        var authoritativeContentItem = mutationTarget.ContentItem!.Clone();
        var contentItem = mutationTarget.ContentItem!;
        // Membership is captured from the stored item before the merge so the request cannot
        // change it.
        var containedPart = CaptureContainedPart(contentItem);
        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, contentItem))
        {
            return Forbidden();
        }

        // A published latest version is reloaded with DraftRequired so the edit is saved to a
        // draft, not to the published version.
        if (contentItem.Published)
        {
            contentItem = await _contentManager.GetAsync(contentItemId, VersionOptions.DraftRequired);
        }
        var definition = await _contentDefinitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        // A home-page request for a type with no definition is refused outright, since there is no
        // definition to ask the homepage service about.
        if (RequestsHomepage(requested) && (definition is null ||
            !await _homepageService.CanSetHomepageAsync(user, definition)))
        {
            await _session.CancelAsync();
            return Forbidden();
        }

        // With no definition, nothing is captured, so the restore calls below do nothing.
        var menuEditorModel = definition is null ? null : GetMenuEditorModel(contentItem, definition);
        var taxonomyEditorModel = definition is null
            ? null
            : ContentStudioTaxonomyConfiguration.GetEditorModel(contentItem, definition);
        contentItem.Merge((JsonObject)requested.Content, UpdateJsonMergeSettings);
        // PUT replaces editable content, but reorder/add/remove operations use
        // the collection endpoint instead of this storage control part.
        RestoreContainedPart(contentItem, containedPart);
        RestoreMenuEditorModel(contentItem, menuEditorModel);
        ContentStudioTaxonomyConfiguration.RestoreEditorModel(contentItem, taxonomyEditorModel);
        // The route id wins over any ContentItemId present in the request body.
        contentItem.ContentItemId = contentItemId;
        // An item whose type has no definition skips the preparation checks and media finalization
        // and only goes through content-manager validation.
        if (definition is not null)
        {
            var failure = await PrepareUpdateAsync(user, contentItem, authoritativeContentItem, definition);
            if (failure is not null)
            {
                return failure;
            }
        }

        // The content manager's UpdateAsync runs before ValidateAsync, so update handlers have
        // acted on the item before validation.
        await _contentManager.UpdateAsync(contentItem);
        var validation = await _contentManager.ValidateAsync(contentItem);
        if (!validation.Succeeded)
        {
            await _session.CancelAsync();
            return Validation(validation);
        }

        if (definition is not null)
        {
            var attachedMedia = await _attachedMediaService.FinalizeAsync(contentItem, definition,
                authoritativeContentItem);
            if (!attachedMedia.Succeeded)
            {
                await _session.CancelAsync();
                return Unprocessable("Attached media validation failed", attachedMedia.Code, attachedMedia.Detail);
            }

            MergeContentIntoItself(contentItem);
        }
        // Saves the draft whether or not the type has a definition; ExecuteItemMutationAsync then
        // flushes the session because the result is a success.
        await _contentManager.SaveDraftAsync(contentItem);

        return new ContentStudioContentCommandResult(contentItem);
    }

    /// <summary>
    /// Publishes the item's latest version under the per-item lock.
    /// </summary>
    public Task<ContentStudioContentCommandResult> PublishAsync(ClaimsPrincipal user, string contentItemId,
        string? expectedVersionTag) =>
        ExecuteItemMutationAsync(contentItemId, () => PublishLockedAsync(user, contentItemId, expectedVersionTag));

    /// <summary>
    /// Returns null when publishing may go ahead. Unlike the update checks it does not cancel the
    /// session; a failure is simply not saved, because ExecuteItemMutationAsync saves only on None
    /// or NoContent.
    /// </summary>
    private async Task<ContentStudioContentCommandResult?> ValidatePublishAsync(ClaimsPrincipal user,
        ContentItem contentItem, ContentTypeDefinition definition, bool setsHomepage)
    {
        if (setsHomepage && !await _homepageService.CanSetHomepageAsync(user, definition))
        {
            return Forbidden();
        }
        // Example: AutoroutePart with Path "about" and Disabled false passes; Disabled true, a
        // blank Path, or no AutoroutePart fails with homepage_route_unavailable.
        if (setsHomepage && !HasUsableHomepageRoute(contentItem))
        {
            return Unprocessable(
                "This content cannot become the home page",
                "homepage_route_unavailable",
                "Set a non-disabled URL path before publishing this content as the home page.");
        }

        var menuFailure = await ValidateMenuAsync(contentItem, definition);
        if (menuFailure is not null)
        {
            return menuFailure;
        }

        return ValidateTaxonomy(contentItem, definition);
    }

    private async Task<ContentStudioContentCommandResult> PublishLockedAsync(ClaimsPrincipal user,
        string contentItemId, string? expectedVersionTag)
    {
        var mutationTarget = await _contentVersionService.GetForMutationAsync(contentItemId, expectedVersionTag);
        var versionFailure = FromVersion(mutationTarget);
        if (versionFailure is not null)
        {
            return versionFailure;
        }

        var contentItem = mutationTarget.ContentItem!;
        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PublishContent, contentItem))
        {
            return Forbidden();
        }

        var definition = await _contentDefinitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        // The home-page request is read from the stored item itself, as saved by an earlier create
        // or update, not from a request body.
        var setsHomepage = RequestsHomepage(contentItem);
        if (definition is not null)
        {
            var failure = await ValidatePublishAsync(user, contentItem, definition, setsHomepage);
            if (failure is not null)
            {
                return failure;
            }
        }

        // The flag is cleared before publishing so the published version does not keep it; the
        // home page is switched only after the publish succeeds.
        if (setsHomepage)
        {
            ((JsonObject)contentItem.Content)["AutoroutePart"]!["SetHomepage"] = false;
        }

        if (!await _contentManager.PublishAsync(contentItem))
        {
            return Conflict("Publishing was canceled", "publish_canceled");
        }

        if (setsHomepage)
        {
            await _homepageService.SetHomepageAsync(contentItemId);
        }

        // IsHomepage is true only when this publish set the home page and null otherwise, never
        // false.
        return new ContentStudioContentCommandResult(contentItem, IsHomepage: setsHomepage ? true : null);
    }

    public Task<ContentStudioContentCommandResult> UnpublishAsync(ClaimsPrincipal user, string contentItemId,
        string? expectedVersionTag) =>
        ExecuteItemMutationAsync(contentItemId, () => UnpublishLockedAsync(user, contentItemId, expectedVersionTag));

    /// <summary>
    /// Unpublishing needs PublishContent. The result is the latest version afterwards, falling back
    /// to the loaded item when that lookup returns null.
    /// </summary>
    private async Task<ContentStudioContentCommandResult> UnpublishLockedAsync(ClaimsPrincipal user,
        string contentItemId, string? expectedVersionTag)
    {
        var mutationTarget = await _contentVersionService.GetForMutationAsync(contentItemId, expectedVersionTag);
        var versionFailure = FromVersion(mutationTarget);
        if (versionFailure is not null)
        {
            return versionFailure;
        }

        var contentItem = mutationTarget.ContentItem!;
        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PublishContent, contentItem))
        {
            return Forbidden();
        }

        if (!await _contentManager.UnpublishAsync(contentItem))
        {
            return Conflict("Unpublishing was canceled", "unpublish_canceled");
        }

        return new ContentStudioContentCommandResult(await _contentManager.GetAsync(contentItemId, VersionOptions.Latest) ?? contentItem);
    }

    public Task<ContentStudioContentCommandResult> DiscardDraftAsync(ClaimsPrincipal user, string contentItemId,
        string? expectedVersionTag) =>
        ExecuteItemMutationAsync(contentItemId, () => DiscardDraftLockedAsync(user, contentItemId, expectedVersionTag));

    /// <summary>
    /// Only an item whose loaded version is not published has a draft that can be discarded, and
    /// discarding needs DeleteContent.
    /// </summary>
    private async Task<ContentStudioContentCommandResult> DiscardDraftLockedAsync(ClaimsPrincipal user,
        string contentItemId, string? expectedVersionTag)
    {
        var mutationTarget = await _contentVersionService.GetForMutationAsync(contentItemId, expectedVersionTag);
        var versionFailure = FromVersion(mutationTarget);
        if (versionFailure is not null)
        {
            return versionFailure;
        }

        var contentItem = mutationTarget.ContentItem!;
        if (contentItem.Published)
        {
            return Conflict("No draft to discard", "draft_not_found");
        }

        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.DeleteContent, contentItem))
        {
            return Forbidden();
        }

        await _contentManager.DiscardDraftAsync(contentItem);
        // If the item had no published version, nothing remains after the discard and NoContent is
        // returned; ExecuteItemMutationAsync still saves it, because NoContent counts as success.
        var remainingContent = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        return remainingContent is null ? new ContentStudioContentCommandResult(null, ContentStudioContentCommandFailure.NoContent) : new ContentStudioContentCommandResult(remainingContent);
    }

    /// <summary>
    /// Takes no item lock and no version tag, and is not wrapped by ExecuteItemMutationAsync, so no
    /// SaveChangesAsync runs here; it copies the latest version and needs CloneContent.
    /// </summary>
    public async Task<ContentStudioContentCommandResult> CloneAsync(ClaimsPrincipal user, string contentItemId)
    {
        var contentItem = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (contentItem is null)
        {
            return NotFound();
        }

        return await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.CloneContent, contentItem)
            ? new ContentStudioContentCommandResult(await _contentManager.CloneAsync(contentItem),
                ContentStudioContentCommandFailure.None, null, null, null, null, null, true)
            : Forbidden();
    }

    public Task<ContentStudioContentCommandResult> DeleteAsync(ClaimsPrincipal user, string contentItemId,
        string? expectedVersionTag) =>
        ExecuteItemMutationAsync(contentItemId, () => DeleteLockedAsync(user, contentItemId, expectedVersionTag));

    /// <summary>
    /// Needs DeleteContent. A successful removal yields NoContent, which makes
    /// ExecuteItemMutationAsync save; a false return from the content manager becomes
    /// delete_canceled.
    /// </summary>
    private async Task<ContentStudioContentCommandResult> DeleteLockedAsync(ClaimsPrincipal user, string contentItemId,
        string? expectedVersionTag)
    {
        var mutationTarget = await _contentVersionService.GetForMutationAsync(contentItemId, expectedVersionTag);
        var versionFailure = FromVersion(mutationTarget);
        if (versionFailure is not null)
        {
            return versionFailure;
        }

        var contentItem = mutationTarget.ContentItem!;
        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.DeleteContent, contentItem))
        {
            return Forbidden();
        }

        return await _contentManager.RemoveAsync(contentItem) ? new ContentStudioContentCommandResult(null, ContentStudioContentCommandFailure.NoContent) : Conflict("Deleting was canceled", "delete_canceled");
    }

    public Task<ContentStudioContentCommandResult> RestoreAsync(ClaimsPrincipal user, string contentItemId,
        string contentItemVersionId, string? expectedVersionTag) =>
        ExecuteItemMutationAsync(contentItemId,
            () => RestoreLockedAsync(user, contentItemId, contentItemVersionId, expectedVersionTag));

    /// <summary>
    /// Turns an earlier version back into the current content. The version tag guards the current
    /// item, the type must be versionable, and EditContent is checked before the version is loaded.
    /// </summary>
    private async Task<ContentStudioContentCommandResult> RestoreLockedAsync(ClaimsPrincipal user,
        string contentItemId, string contentItemVersionId, string? expectedVersionTag)
    {
        var mutationTarget = await _contentVersionService.GetForMutationAsync(contentItemId, expectedVersionTag);
        var versionFailure = FromVersion(mutationTarget);
        if (versionFailure is not null)
        {
            return versionFailure;
        }

        var currentItem = mutationTarget.ContentItem!;
        var definition = await _contentDefinitionManager.GetTypeDefinitionAsync(currentItem.ContentType);
        // An unknown type counts as not versionable.
        if (definition?.IsVersionable() != true)
        {
            return Conflict("This content cannot be restored", "content_not_versionable",
                "The content type does not have versioning enabled.");
        }

        if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, currentItem))
        {
            return Forbidden();
        }

        var version = await _contentManager.GetVersionAsync(contentItemVersionId);
        // The ordinal id match means a version id from a different item is reported as NotFound
        // and never restored here.
        if (version is null || !string.Equals(version.ContentItemId, contentItemId, StringComparison.Ordinal))
        {
            return NotFound();
        }

        // Preparation and validation run only when the version's type is known; otherwise the
        // version goes straight to RestoreAsync.
        var versionDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync(version.ContentType);
        if (versionDefinition is not null)
        {
            if (!await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PublishContent, currentItem))
            {
                // Saving a historical draft should not silently stage that scheduling work.
                PreservePublicationSchedule(currentItem, version);
            }

            // The current item's menu and taxonomy editor models replace the historical ones, so
            // restoring content does not roll back those settings.
            RestoreMenuEditorModel(version, GetMenuEditorModel(currentItem, versionDefinition));
            ContentStudioTaxonomyConfiguration.RestoreEditorModel(version, ContentStudioTaxonomyConfiguration.GetEditorModel(currentItem, versionDefinition));
            var taxonomyFailure = ValidateTaxonomy(version, versionDefinition);
            if (taxonomyFailure is not null)
            {
                await _session.CancelAsync();
                return taxonomyFailure;
            }

            var prepared = await _contentMutationService.PrepareAsync(version, currentItem, versionDefinition, user);
            if (!prepared.Succeeded)
            {
                await _session.CancelAsync();
                return FromMutation(prepared);
            }

            var menuFailure = await ValidateMenuAsync(version, versionDefinition);
            if (menuFailure is not null)
            {
                await _session.CancelAsync();
                return menuFailure;
            }
        }

        // Restore validation failures are returned without an explicit cancel; the wrapper does
        // not save them.
        var validation = await _contentManager.RestoreAsync(version);
        return validation.Succeeded ? new ContentStudioContentCommandResult(version) : Validation(validation);
    }

    /// <summary>
    /// Serializes all mutations of one item across nodes and commits only successes. A lock that
    /// cannot be had within ItemLockTimeout becomes a content_busy conflict rather than a wait.
    /// </summary>
    private async Task<ContentStudioContentCommandResult> ExecuteItemMutationAsync(string contentItemId,
        Func<Task<ContentStudioContentCommandResult>> mutateAsync)
    {
        var (contentItemLock, acquired) = await _distributedLock.TryAcquireLockAsync(
            "CONTENT_STUDIO_CONTENT_ITEM_ID_" + contentItemId,
            ItemLockTimeout,
            ItemLockExpiration);
        if (!acquired)
        {
            return Conflict("This content item is busy", "content_busy",
                "Another change is in progress. Try again shortly.");
        }

        // The lock is released when this block ends, after the save, so the next holder reads the
        // committed state.
        await using (contentItemLock)
        {
            var result = await mutateAsync();
            // Every other failure kind, such as Forbidden, Conflict or Validation, returns without
            // flushing, leaving its pending changes unsaved.
            if (result.Failure is ContentStudioContentCommandFailure.None or ContentStudioContentCommandFailure.NoContent)
            {
                await _session.SaveChangesAsync();
            }

            return result;
        }
    }

    /// <summary>
    /// Null means the version check passed. A VersionConflict carries the stored item's current tag
    /// so the client can reload; an unrecognized failure value throws.
    /// </summary>
    private static ContentStudioContentCommandResult? FromVersion(ContentStudioMutationVersionResult result) => result.Failure switch
    {
        ContentStudioMutationVersionFailure.None => null,
        ContentStudioMutationVersionFailure.NotFound => NotFound(),
        ContentStudioMutationVersionFailure.VersionTagRequired => new ContentStudioContentCommandResult(
            null, ContentStudioContentCommandFailure.VersionTagRequired, "A version tag is required",
            "version_tag_required"),
        ContentStudioMutationVersionFailure.VersionConflict => new ContentStudioContentCommandResult(
            null, ContentStudioContentCommandFailure.VersionConflict,
            "This content item changed in another session", "version_conflict",
            CurrentVersionTag: result.CurrentVersionTag),
        _ => throw new InvalidOperationException("Unsupported mutation version result.")
    };

    /// <summary>
    /// Forbidden takes priority over validation errors, and validation errors over the generic
    /// contained_content_invalid result, whose code can be replaced by the result's own code.
    /// </summary>
    private static ContentStudioContentCommandResult FromMutation(ContentStudioContentMutationResult result) =>
        result.Forbidden ? Forbidden() :
        !result.Validation.Succeeded ? Validation(result.Validation!) :
        Unprocessable("Contained content is invalid", result.Code ?? "contained_content_invalid", result.Detail);

    /// <summary>
    /// Null when the taxonomy constraints hold; otherwise an Unprocessable with the validator's
    /// code and detail.
    /// </summary>
    private static ContentStudioContentCommandResult? ValidateTaxonomy(ContentItem contentItem,
        ContentTypeDefinition definition)
    {
        var result = ContentStudioTaxonomyConfiguration.Validate(contentItem, definition);
        return result.Succeeded ? null : Unprocessable(TaxonomyConstraintsTitle, result.Code, result.Detail);
    }

    /// <summary>
    /// Menu rules apply only to types that include a part definition named exactly
    /// ContentStudioMenuPart (ordinal match); other types always pass.
    /// </summary>
    private async Task<ContentStudioContentCommandResult?> ValidateMenuAsync(
        ContentItem contentItem,
        ContentTypeDefinition definition)
    {
        if (!definition.Parts.Any(part => string.Equals(
            part.PartDefinition.Name,
            "ContentStudioMenuPart",
            StringComparison.Ordinal)))
        {
            return null;
        }

        var result = await ContentStudioMenuConfiguration.ValidateAsync(
            contentItem,
            ContentStudioMenuConfiguration.Parse(contentItem),
            _contentManager);
        return result.Succeeded ? null : Unprocessable(MenuConstraintsTitle, result.Code, result.Detail);
    }

    /// <summary>
    /// Matches any index row with this id, whatever its version or state, so an id used by a draft,
    /// published or older version counts as taken.
    /// </summary>
    private async Task<bool> ContentItemIdExistsAsync(string contentItemId) => await _session
        .QueryIndex<ContentItemIndex>(index => index.ContentItemId == contentItemId)
        .FirstOrDefaultAsync() is not null;

    /// <summary>
    /// The value is turned into text and parsed with bool.TryParse, so a JSON true or the string
    /// "True" sets it, while "yes", 1 or a missing value do not.
    /// </summary>
    private static bool RequestsHomepage(ContentItem contentItem)
    {
        var value = ((JsonObject)contentItem.Content)["AutoroutePart"]?["SetHomepage"];
        return value is not null && bool.TryParse(value.ToString(), out var flag) && flag;
    }

    /// <summary>
    /// A missing or non-boolean Disabled value does not block; the route is usable only when it is
    /// not disabled and Path holds non-whitespace text.
    /// </summary>
    private static bool HasUsableHomepageRoute(ContentItem contentItem)
    {
        var autoroute = ((JsonObject)contentItem.Content)["AutoroutePart"];
        return !(autoroute?["Disabled"] is not null &&
            bool.TryParse(autoroute["Disabled"]!.ToString(), out var disabled) &&
            disabled) &&
            !string.IsNullOrWhiteSpace(autoroute?["Path"]?.ToString());
    }

    /// <summary>
    /// Up to 26 ASCII letters, digits, '-' or '_'. Example: "page_2024-a" passes; "a b", "a/b" or a
    /// 27-character id fail.
    /// </summary>
    private static bool IsSafeContentItemId(string contentItemId) =>
        contentItemId.Length <= 26 &&
        contentItemId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Only a JSON string is accepted, and it is trimmed. Example: " list1 " gives "list1"; a
    /// number, an empty or whitespace string, or a missing part gives null.
    /// </summary>
    private static string? GetRequestedContainerId(ContentItem contentItem) =>
        ((JsonObject)contentItem.Content)["ContainedPart"]?["ListContentItemId"] is JsonValue value &&
            value.TryGetValue<string>(out var containerId) && containerId?.Trim() is { Length: > 0 } trimmed
                ? trimmed : null;

    /// <summary>
    /// Null when the item has no ContainedPart, which RestoreContainedPart treats as meaning the
    /// item has no membership.
    /// </summary>
    private static (string ContainerId, string ContainerContentType, int Order)? CaptureContainedPart(ContentItem contentItem)
    {
        if (!contentItem.TryGet<ContainedPart>(out var part))
        {
            return null;
        }

        return (part.ListContentItemId, part.ListContentType, part.Order);
    }

    /// <summary>
    /// Whatever the request merged under ContainedPart is removed first, so after this call the
    /// part either equals the snapshot or is absent.
    /// </summary>
    private static void RestoreContainedPart(ContentItem contentItem,
        (string ContainerId, string ContainerContentType, int Order)? snapshot)
    {
        ((JsonObject)contentItem.Content).Remove(nameof(ContainedPart));
        if (snapshot is not { } value)
        {
            return;
        }

        contentItem.Alter<ContainedPart>(part =>
        {
            part.ListContentItemId = value.ContainerId;
            part.ListContentType = value.ContainerContentType;
            part.Order = value.Order;
        });
    }

    /// <summary>
    /// A value missing on both sides counts as unchanged. Example: stored ScheduledPublishUtc null
    /// and request null is unchanged; null versus a timestamp, or two different timestamps, is
    /// changed.
    /// </summary>
    private static bool HasPublicationScheduleChanged(ContentItem authoritative, ContentItem requested) =>
        !JsonNode.DeepEquals(GetPartValue(authoritative, "PublishLaterPart", "ScheduledPublishUtc"),
            GetPartValue(requested, "PublishLaterPart", "ScheduledPublishUtc")) ||
        !JsonNode.DeepEquals(GetPartValue(authoritative, "ArchiveLaterPart", "ScheduledArchiveUtc"),
            GetPartValue(requested, "ArchiveLaterPart", "ScheduledArchiveUtc"));

    private static JsonNode? GetPartValue(ContentItem contentItem, string part, string property) =>
        ((JsonObject)contentItem.Content)[part]?[property];

    /// <summary>
    /// Copies only the two schedule properties from source onto target, leaving the rest of
    /// target's parts as they are.
    /// </summary>
    private static void PreservePublicationSchedule(ContentItem source, ContentItem target)
    {
        PreservePartValue(source, target, "PublishLaterPart", "ScheduledPublishUtc");
        PreservePartValue(source, target, "ArchiveLaterPart", "ScheduledArchiveUtc");
    }

    /// <summary>
    /// If the source lacks the part, target is left as it is. If the source has the part but not
    /// the property, target's property is set to null. The value is deep-cloned because a JsonNode
    /// can have only one parent.
    /// </summary>
    private static void PreservePartValue(ContentItem source, ContentItem target, string partName, string propertyName)
    {
        if (((JsonObject)source.Content)[partName] is not JsonObject part)
        {
            return;
        }

        var content = ((JsonObject)target.Content);
        if (content[partName] is not JsonObject targetPart)
        {
            targetPart = [];
            content[partName] = targetPart;
        }

        targetPart[propertyName] = part[propertyName]?.DeepClone();
    }

    /// <summary>
    /// Null means the type has no menu part, which makes RestoreMenuEditorModel skip it. An item
    /// missing the part gets a default model with version 1 and maxDepth 1, so restore still writes
    /// a model.
    /// </summary>
    private static string? GetMenuEditorModel(ContentItem contentItem, ContentTypeDefinition definition)
    {
        if (!definition.Parts.Any(part => string.Equals(
            part.PartDefinition.Name,
            "ContentStudioMenuPart",
            StringComparison.Ordinal)))
        {
            return null;
        }

        return contentItem.TryGet<ContentStudioMenuPart>(out var menuPart)
            ? menuPart.EditorModel
            : "{\n  \"version\": 1,\n  \"maxDepth\": 1\n}";
    }

    private static void RestoreMenuEditorModel(ContentItem contentItem, string? editorModel)
    {
        if (editorModel is null)
        {
            return;
        }

        contentItem.Alter<ContentStudioMenuPart>(part => part.EditorModel = editorModel);
    }

    /// <summary>
    /// The source is a deep clone because a node already attached to the item cannot be merged into
    /// it directly.
    /// </summary>
    private static void MergeContentIntoItself(ContentItem contentItem) =>
        contentItem.Merge((JsonObject)((JsonObject)contentItem.Content).DeepClone(), UpdateJsonMergeSettings);

    /// <summary>
    /// Each failure helper returns a result with no item, so callers never get a partial item
    /// alongside a failure.
    /// </summary>
    private static ContentStudioContentCommandResult InvalidRequest(string title, string code) =>
        new(null, ContentStudioContentCommandFailure.InvalidRequest, title, code);

    private static ContentStudioContentCommandResult Forbidden() => new(null, ContentStudioContentCommandFailure.Forbidden);

    private static ContentStudioContentCommandResult NotFound() => new(null, ContentStudioContentCommandFailure.NotFound);

    private static ContentStudioContentCommandResult Conflict(string title, string code, string? detail = null) =>
        new(null, ContentStudioContentCommandFailure.Conflict, title, code, detail);

    private static ContentStudioContentCommandResult Unprocessable(string title, string code, string? detail = null) =>
        new(null, ContentStudioContentCommandFailure.UnprocessableEntity, title, code, detail);

    /// <summary>
    /// Carries the full content-manager validation result so callers can report each error.
    /// </summary>
    private static ContentStudioContentCommandResult Validation(ContentValidateResult validationResult) =>
        new(null, ContentStudioContentCommandFailure.Validation, Validation: validationResult);
}
