using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Core.Models;

/// <summary>Holds a menu's Studio editor model (JSON with version, maxDepth, allowedItemTypes, allowedContentTypes).</summary>
public class ContentStudioMenuPart : ContentPart
{
    public string? EditorModel { get; set; } = "{\n  \"version\": 1,\n  \"maxDepth\": 1\n}";
}
