/*
 * Sorts Orchard Core content type definitions into menu, taxonomy, custom-settings and library
 * groups by checking the type name, its stereotype and its attached parts. Library content is
 * whatever none of the other three predicates claims. Type and part names are compared
 * case-sensitively, while stereotypes are compared ignoring case.
 */
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal static class ContentStudioContentTypeClassification
{
    public static bool IsLibraryContent(ContentTypeDefinition definition)
    {
        return !IsMenuContent(definition)
            && !IsTaxonomyContent(definition)
            && !IsCustomSettings(definition);
    }

    /// <summary>
    /// Matches only the two root type names, whereas IsMenuContent and IsTaxonomyContent also
    /// accept menu items and term-bearing types.
    /// </summary>
    public static bool IsStructureRoot(ContentTypeDefinition definition)
    {
        return string.Equals(definition.Name, "Menu", StringComparison.Ordinal)
            || string.Equals(definition.Name, "Taxonomy", StringComparison.Ordinal);
    }

    public static bool IsMenuContent(ContentTypeDefinition definition)
    {
        return string.Equals(definition.Name, "Menu", StringComparison.Ordinal)
            || string.Equals(definition.GetStereotype(), "MenuItem", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTaxonomyContent(ContentTypeDefinition definition)
    {
        return string.Equals(definition.Name, "Taxonomy", StringComparison.Ordinal)
            || HasTermPart(definition);
    }

    public static bool HasTermPart(ContentTypeDefinition definition)
    {
        return definition.Parts.Any(part =>
            string.Equals(part.PartDefinition.Name, "TermPart", StringComparison.Ordinal));
    }

    public static bool IsCustomSettings(ContentTypeDefinition definition)
    {
        return string.Equals(definition.GetStereotype(), "CustomSettings", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both conditions must hold, so a custom settings type without ContentStudioSettingsPart is
    /// not treated as studio settings.
    /// </summary>
    public static bool IsContentStudioSettings(ContentTypeDefinition definition)
    {
        return IsCustomSettings(definition)
            && definition.Parts.Any(part =>
                string.Equals(part.PartDefinition.Name, "ContentStudioSettingsPart", StringComparison.Ordinal));
    }
}
