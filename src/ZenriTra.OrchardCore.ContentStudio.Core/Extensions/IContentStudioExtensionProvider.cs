namespace ZenriTra.OrchardCore.ContentStudio.Core.Extensions;

/// <summary>Implemented by a module that adds a front-end extension (custom field editors) to Content Studio.</summary>
public interface IContentStudioExtensionProvider
{
    /// <summary>The extension this module adds.</summary>
    ContentStudioExtensionDescriptor Descriptor { get; }
}
