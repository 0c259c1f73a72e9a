/*
 * Small records for picker options, EditorJs content links and new taxonomy term requests. Options
 * default to enabled, level zero and leaf.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record PickerOption(string Id, string DisplayText, bool Disabled = false, int Level = 0, bool Leaf = true);

public sealed record EditorJsContentOption(string ContentItemId, string DisplayText, string Url);

public sealed record CreateTaxonomyTermRequest(string ContentType, string Part, string Field, string? DisplayText);
