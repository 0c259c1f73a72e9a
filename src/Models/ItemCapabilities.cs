/*
 * Immutable record of twelve per-item capability booleans, serialized to JSON under fixed
 * camelCase names.
 */
using System.Text.Json.Serialization;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// The property: target places JsonPropertyName on the generated properties, so System.Text.Json
/// writes these exact names without any naming policy; renaming a parameter keeps the JSON name,
/// editing an attribute changes it.
/// </summary>
public sealed record ItemCapabilities(
    [property: JsonPropertyName("canView")] bool CanView,
    [property: JsonPropertyName("canPreview")] bool CanPreview,
    [property: JsonPropertyName("canEdit")] bool CanEdit,
    [property: JsonPropertyName("canPublish")] bool CanPublish,
    [property: JsonPropertyName("canUnpublish")] bool CanUnpublish,
    [property: JsonPropertyName("canDelete")] bool CanDelete,
    [property: JsonPropertyName("canClone")] bool CanClone,
    [property: JsonPropertyName("canDiscardDraft")] bool CanDiscardDraft,
    [property: JsonPropertyName("canViewHistory")] bool CanViewHistory,
    [property: JsonPropertyName("canRestoreVersion")] bool CanRestoreVersion,
    [property: JsonPropertyName("canManageSchedule")] bool CanManageSchedule,
    [property: JsonPropertyName("canSetHomepage")] bool CanSetHomepage
);
