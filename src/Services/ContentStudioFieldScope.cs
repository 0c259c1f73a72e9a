/*
 * Separates content definition fields from custom settings definition fields.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public enum ContentStudioFieldScope
{
    ContentDefinition,
    CustomSettingsDefinition,
}
