using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Core.Models;

/// <summary>Holds a taxonomy's Studio editor model (JSON with version and maxDepth).</summary>
public class ContentStudioTaxonomyPart : ContentPart
{
    public string? EditorModel { get; set; } = "{\n  \"version\": 1,\n  \"maxDepth\": 1\n}";
}
