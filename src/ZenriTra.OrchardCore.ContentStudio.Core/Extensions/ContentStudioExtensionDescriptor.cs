namespace ZenriTra.OrchardCore.ContentStudio.Core.Extensions;

/// <summary>A Content Studio front-end extension: its ES module, optional stylesheets and the field editors it registers.</summary>
/// <param name="Id">The unique extension id.</param>
/// <param name="Version">The extension's version.</param>
/// <param name="ContractVersion">The adapter contract version the extension targets.</param>
/// <param name="ModuleUrl">The tenant-root-relative URL of the extension's .js or .mjs module.</param>
public sealed record ContentStudioExtensionDescriptor(string Id, string Version, int ContractVersion, string ModuleUrl)
{
    /// <summary>Tenant-root-relative .css URLs to load with the module.</summary>
    public IReadOnlyList<string>? StyleUrls { get; init; }

    /// <summary>The field editors the module registers.</summary>
    public IReadOnlyList<ContentStudioFieldEditorDescriptor> FieldEditors { get; init; } = [];
}
