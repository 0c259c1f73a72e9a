/*
 * Supplies one prompt template by reading a Markdown file embedded in this assembly, parsing it
 * into body and metadata, and returning it under a fixed id. The resource is reread and reparsed
 * on every call.
 */
using CrestApps.Core.Templates.Models;
using CrestApps.Core.Templates.Parsing;
using CrestApps.Core.Templates.Providers;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

internal sealed class ContentStudioAiTemplateProvider(ITemplateParser parser) : ITemplateProvider
{
    internal const string TemplateId = "content-studio-authoring";
    private const string PromptFile = "Templates>Prompts>content-studio-authoring.md";

    public async Task<IReadOnlyList<Template>> GetTemplatesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var assembly = typeof(ContentStudioAiTemplateProvider).Assembly;
        // Manifest resource names carry the assembly name as a prefix, so the lookup is that name,
        // a dot, and PromptFile exactly as written. If no resource matches, the method throws
        // rather than returning an empty list.
        var resource = assembly.GetName().Name + "." + PromptFile;
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("The embedded Content Studio AI prompt '" + resource + "' is missing.");
        using var reader = new StreamReader(stream);
        var parsed = parser.Parse(await reader.ReadToEndAsync(cancellationToken));
        return [new Template
        {
            Id = TemplateId,
            Content = parsed.Body,
            Metadata = parsed.Metadata,
            Source = "ContentStudio",
        }];
    }
}
