// Stand-in for Orchard Core's content handlers (OrchardCore.ContentManagement.Handlers): events the content manager raises around each operation.
using System.ComponentModel.DataAnnotations;

namespace OrchardCore.ContentManagement.Handlers;

/// <summary>Receives the content manager's events.</summary>
public interface IContentHandler
{
    /// <summary>
    /// Only these events exist here. Orchard Core's IContentHandler also raises activating,
    /// initializing, loading, versioning, draft-saving and cloning events, among others, so a
    /// handler written against this interface cannot react to those steps.
    /// </summary>
    Task CreatingAsync(CreateContentContext context);

    Task CreatedAsync(CreateContentContext context);

    Task UpdatingAsync(UpdateContentContext context);

    Task UpdatedAsync(UpdateContentContext context);

    Task ValidatingAsync(ValidateContentContext context);

    Task PublishingAsync(PublishContentContext context);

    Task PublishedAsync(PublishContentContext context);

    Task UnpublishingAsync(PublishContentContext context);

    Task UnpublishedAsync(PublishContentContext context);

    Task RemovingAsync(RemoveContentContext context);

    Task RemovedAsync(RemoveContentContext context);

    Task ImportingAsync(ImportContentContext context);

    Task ImportedAsync(ImportContentContext context);
}

/// <summary>A content handler that ignores every event it does not override.</summary>
public abstract class ContentHandlerBase : IContentHandler
{
    public virtual Task CreatingAsync(CreateContentContext context) => Task.CompletedTask;

    public virtual Task CreatedAsync(CreateContentContext context) => Task.CompletedTask;

    public virtual Task UpdatingAsync(UpdateContentContext context) => Task.CompletedTask;

    public virtual Task UpdatedAsync(UpdateContentContext context) => Task.CompletedTask;

    public virtual Task ValidatingAsync(ValidateContentContext context) => Task.CompletedTask;

    public virtual Task PublishingAsync(PublishContentContext context) => Task.CompletedTask;

    public virtual Task PublishedAsync(PublishContentContext context) => Task.CompletedTask;

    public virtual Task UnpublishingAsync(PublishContentContext context) => Task.CompletedTask;

    public virtual Task UnpublishedAsync(PublishContentContext context) => Task.CompletedTask;

    public virtual Task RemovingAsync(RemoveContentContext context) => Task.CompletedTask;

    public virtual Task RemovedAsync(RemoveContentContext context) => Task.CompletedTask;

    public virtual Task ImportingAsync(ImportContentContext context) => Task.CompletedTask;

    public virtual Task ImportedAsync(ImportContentContext context) => Task.CompletedTask;
}

/// <summary>Receives the content manager's events for one part of an item.</summary>
public interface IContentPartHandler
{
    Task UpdatedAsync(UpdateContentContext context, ContentPart part);

    Task ValidatingAsync(ValidateContentContext context, ContentPart part);
}

/// <summary>Finds the part handlers registered for a part name.</summary>
public interface IContentPartHandlerResolver
{
    IList<IContentPartHandler> GetHandlers(string partName);
}

/// <summary>A part handler for parts of type <typeparamref name="TPart"/>.</summary>
public abstract class ContentPartHandler<TPart> : IContentPartHandler where TPart : ContentPart
{
    Task IContentPartHandler.UpdatedAsync(UpdateContentContext context, ContentPart part) => UpdatedAsync(context, (TPart)part);

    Task IContentPartHandler.ValidatingAsync(ValidateContentContext context, ContentPart part) => ValidatingAsync(context, (TPart)part);

    public virtual Task UpdatedAsync(UpdateContentContext context, TPart part) => Task.CompletedTask;

    public virtual Task ValidatingAsync(ValidateContentContext context, TPart part) => Task.CompletedTask;
}

public abstract class ContentContextBase(ContentItem contentItem)
{
    public ContentItem ContentItem { get; } = contentItem;
}

public class CreateContentContext(ContentItem contentItem) : ContentContextBase(contentItem)
{
    public bool Cancel { get; set; }
}

public class UpdateContentContext(ContentItem contentItem) : ContentContextBase(contentItem)
{
}

public class ValidateContentContext(ContentItem contentItem) : ContentContextBase(contentItem)
{
    public ContentValidateResult ContentValidateResult { get; } = new();

    public void Fail(ValidationResult error) => ContentValidateResult.Fail(error);
}

public class PublishContentContext(ContentItem contentItem) : ContentContextBase(contentItem)
{
    public bool Cancel { get; set; }
}

public class RemoveContentContext(ContentItem contentItem) : ContentContextBase(contentItem)
{
    public bool Cancel { get; set; }
}

public class ImportContentContext(ContentItem contentItem) : ContentContextBase(contentItem)
{
}

/// <summary>The outcome of validating a content item.</summary>
public class ContentValidateResult
{
    private readonly List<ValidationResult> _errors = [];

    public bool Succeeded => _errors.Count == 0;

    public IEnumerable<ValidationResult> Errors => _errors;

    public void Fail(ValidationResult error) => _errors.Add(error);
}
