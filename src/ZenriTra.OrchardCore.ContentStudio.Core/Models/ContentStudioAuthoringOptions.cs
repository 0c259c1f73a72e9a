namespace ZenriTra.OrchardCore.ContentStudio.Core.Models;

/// <summary>What an authoring client (the Studio assistant or a remote client) may prepare.</summary>
public class ContentStudioAuthoringOptions
{
    /// <summary>Whether the authoring surface is on.</summary>
    public bool Enabled { get; set; }

    /// <summary>Whether new root items may be proposed.</summary>
    public bool AllowCreate { get; set; } = true;

    /// <summary>Whether existing items may be changed.</summary>
    public bool AllowUpdate { get; set; } = true;

    /// <summary>Whether nested blocks may be removed.</summary>
    public bool AllowRemoveBlocks { get; set; }

    /// <summary>The root content types that may be authored; empty means every type.</summary>
    public string[] AllowedContentTypes { get; set; } = [];

    /// <summary>The most operations one proposal may hold (callers clamp it to 1..50).</summary>
    public int MaxOperations { get; set; } = 20;
}
