/*
 * Gathers extension descriptors from the registered providers once, on first access. It keeps only
 * descriptors that pass validation and whose identifier is unused, and exposes them sorted by Id.
 * Providers that fail validation are logged and skipped, so one bad provider does not break the
 * catalog. Revision condenses the sorted contents into a short fingerprint, and ResolveFieldEditor
 * chooses a single editor from the validated set.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZenriTra.OrchardCore.ContentStudio.Core.Extensions;
using Microsoft.Extensions.Logging;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed partial class ContentStudioExtensionCatalog : IContentStudioExtensionCatalog
{
    private const int SupportedContractVersion = 1;
    private readonly ILogger _logger;
    private readonly Lazy<IReadOnlyList<ContentStudioExtensionDescriptor>> _extensions;

    public ContentStudioExtensionCatalog(
        IEnumerable<IContentStudioExtensionProvider> providers,
        ILogger<ContentStudioExtensionCatalog> logger)
    {
        _logger = logger;
        // ExecutionAndPublication makes Build run at most once, even under concurrent first
        // access, and providers are enumerated only then.
        _extensions = new Lazy<IReadOnlyList<ContentStudioExtensionDescriptor>>(() => Build(providers), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<ContentStudioExtensionDescriptor> Extensions => _extensions.Value;

    public string Revision
    {
        get
        {
            // Extensions are joined with '|', editors with ',' and value keys with '.', for
            // example "a:1.0:1:e:TextField:Wysiwyg:x-e:5:v". ModuleUrl and StyleUrls are not part
            // of this string, so changing only those leaves Revision unchanged.
            var description = string.Join('|', Extensions.Select(extension =>
                $"{extension.Id}:{extension.Version}:{extension.ContractVersion}:" +
                string.Join(',', extension.FieldEditors.Select(editor =>
                    $"{editor.Id}:{editor.FieldType}:{editor.Editor}:{editor.ElementName}:{editor.Priority}:" +
                    $"{string.Join('.', editor.ValueKeys)}"))));
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(description));
            // Keeps the first 16 lowercase hex characters, which is 64 bits of the SHA-256 hash.
            return Convert.ToHexStringLower(hash)[..16];
        }
    }

    /// <summary>
    /// Field types must match exactly, while a blank Editor acts as a wildcard and a named one
    /// matches ignoring case. Because false sorts first, explicit matches beat wildcards before
    /// Priority is considered, and Ids break ties. For example, with editor "Markdown", an entry
    /// with Editor "markdown" and priority 0 beats a wildcard with priority 100. The method returns
    /// null when nothing matches.
    /// </summary>
    public ResolvedContentStudioFieldEditor? ResolveFieldEditor(string fieldType, string editor)
    {
        return Extensions
            .SelectMany(extension => extension.FieldEditors.Select(fieldEditor => new { extension, fieldEditor }))
            .Where(candidate =>
                string.Equals(candidate.fieldEditor.FieldType, fieldType, StringComparison.Ordinal) &&
                (string.IsNullOrWhiteSpace(candidate.fieldEditor.Editor) ||
                    string.Equals(candidate.fieldEditor.Editor, editor, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(candidate => string.IsNullOrWhiteSpace(candidate.fieldEditor.Editor))
            .ThenByDescending(candidate => candidate.fieldEditor.Priority)
            .ThenBy(candidate => candidate.extension.Id, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.fieldEditor.Id, StringComparer.Ordinal)
            .Select(candidate => new ResolvedContentStudioFieldEditor(candidate.extension, candidate.fieldEditor))
            .FirstOrDefault();
    }

    private ContentStudioExtensionDescriptor[] Build(IEnumerable<IContentStudioExtensionProvider> providers)
    {
        var valid = new List<ContentStudioExtensionDescriptor>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);

        foreach (var provider in providers)
        {
            ContentStudioExtensionDescriptor descriptor;
            try
            {
                // The getter is read inside the try, so a throwing Descriptor is skipped just like
                // an invalid one.
                descriptor = provider.Descriptor;
                Validate(descriptor);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Ignoring an invalid Content Studio extension from {ProviderType}.", provider.GetType().FullName);
                continue;
            }

            // The duplicate check runs after validation, so the first valid provider in
            // enumeration order keeps the Id.
            if (!identifiers.Add(descriptor.Id))
            {
                _logger.LogWarning("Ignoring duplicate Content Studio extension identifier {ExtensionId}.", descriptor.Id);
                continue;
            }

            // A null StyleUrls becomes empty, and FieldEditors is copied into a new collection.
            valid.Add(descriptor with
            {
                StyleUrls = descriptor.StyleUrls ?? [],
                FieldEditors = [.. descriptor.FieldEditors]
            });
        }

        // Ordinal Id order makes Revision and resolution ties independent of registration order.
        return valid.OrderBy(extension => extension.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Throws on the first problem found. The contract version must equal SupportedContractVersion
    /// exactly.
    /// </summary>
    private static void Validate(ContentStudioExtensionDescriptor descriptor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.Version);
        if (descriptor.ContractVersion != SupportedContractVersion)
        {
            throw new InvalidOperationException(
                $"Extension '{descriptor.Id}' targets unsupported adapter contract " +
                $"version {descriptor.ContractVersion}.");
        }
        ValidateAssetUrl(descriptor.ModuleUrl, ".js", ".mjs");
        // StyleUrls may be null, but any URL it contains must still pass the checks.
        foreach (var styleUrl in (descriptor.StyleUrls ?? []))
        {
            ValidateAssetUrl(styleUrl, ".css");
        }
        if (descriptor.FieldEditors.Count == 0)
        {
            throw new InvalidOperationException($"Extension '{descriptor.Id}' does not declare any field editors.");
        }

        var editorIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var editor in descriptor.FieldEditors)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(editor.Id);
            ArgumentException.ThrowIfNullOrWhiteSpace(editor.FieldType);
            ArgumentException.ThrowIfNullOrWhiteSpace(editor.ElementName);
            if (!editorIds.Add(editor.Id))
            {
                throw new InvalidOperationException($"Extension '{descriptor.Id}' contains duplicate editor identifier '{editor.Id}'.");
            }
            if (!CustomElementNameExpression().IsMatch(editor.ElementName))
            {
                throw new InvalidOperationException($"'{editor.ElementName}' is not a valid lowercase custom element name.");
            }
            // Value keys must exist, must not be blank and must be unique; for example, ["a","a"]
            // gives a distinct count of 1 against 2 and throws.
            if (editor.ValueKeys.Count == 0 ||
                editor.ValueKeys.Any(string.IsNullOrWhiteSpace) ||
                editor.ValueKeys.Distinct(StringComparer.Ordinal).Count() != editor.ValueKeys.Count)
            {
                throw new InvalidOperationException($"Editor '{descriptor.Id}/{editor.Id}' must declare unique, non-empty value keys.");
            }
        }
    }

    /// <summary>
    /// Accepts only a single-slash root path with no backslash, '%', query, fragment or ".."
    /// segment, ending in an allowed extension regardless of case. For example, "/ext/app.MJS"
    /// passes, while "//cdn/app.js" and "/ext/../app.js" fail. Rejecting '%' also rules out
    /// percent-encoded forms of the other forbidden characters.
    /// </summary>
    private static void ValidateAssetUrl(string url, params string[] extensions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        if (!url.StartsWith('/') ||
            url.StartsWith("//", StringComparison.Ordinal) ||
            url.Contains('\\', StringComparison.Ordinal) ||
            url.Contains('%', StringComparison.Ordinal) ||
            url.Contains('?', StringComparison.Ordinal) ||
            url.Contains('#', StringComparison.Ordinal) ||
            url.Split('/').Contains("..", StringComparer.Ordinal) ||
            !extensions.Any(extension => url.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"Content Studio extension asset URL '{url}' must be a tenant-root-relative " +
                $"{string.Join(" or ", extensions)} path.");
        }
    }

    /// <summary>
    /// A name must start with a lowercase letter and contain at least one hyphen, with each hyphen
    /// followed by lowercase letters or digits. "my-editor" and "a-1" match, while "myeditor",
    /// "my--editor" and "My-editor" do not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]*(?:-[a-z0-9]+)+$", RegexOptions.CultureInvariant)]
    private static partial Regex CustomElementNameExpression();
}
