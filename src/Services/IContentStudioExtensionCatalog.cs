/*
 * Contract for a catalog of extension descriptors that carries a revision string and resolves a
 * field editor from a field type and editor name.
 */
using ZenriTra.OrchardCore.ContentStudio.Core.Extensions;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioExtensionCatalog
{
    IReadOnlyList<ContentStudioExtensionDescriptor> Extensions { get; }
    string Revision { get; }
    ResolvedContentStudioFieldEditor ResolveFieldEditor(string fieldType, string editor);
}
