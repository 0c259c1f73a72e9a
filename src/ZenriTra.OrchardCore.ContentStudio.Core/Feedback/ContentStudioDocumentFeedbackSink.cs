/*
 * Saves each feedback submission as a new document through the YesSql session, under a fresh
 * random reference, and returns that reference as the receipt. Any save failure except
 * cancellation surfaces as ContentStudioFeedbackUnavailableException.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Core.Feedback;

/// <summary>The default sink: stores each submission as a document in the tenant's YesSql store.</summary>
public sealed class ContentStudioDocumentFeedbackSink(YesSql.ISession session) : IContentStudioFeedbackSink
{
    /// <inheritdoc />
    public async Task<ContentStudioFeedbackReceipt> SubmitAsync(ContentStudioFeedbackSubmission submission, CancellationToken cancellationToken)
    {
        // The reference is a new GUID in "n" format: 32 hex digits with no hyphens.
        var document = new ContentStudioFeedbackDocument
        {
            Reference = Guid.NewGuid().ToString("n"),
            Submission = submission,
        };

        try
        {
            session.Save(document);
            await session.SaveChangesAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Wrapping gives callers one exception type for a failed save, while cancellation
            // passes through unchanged.
            throw new ContentStudioFeedbackUnavailableException("The feedback document could not be saved.", exception);
        }

        return new ContentStudioFeedbackReceipt(document.Reference);
    }
}

/// <summary>A stored feedback submission and its reference.</summary>
public sealed class ContentStudioFeedbackDocument
{
    public string Reference { get; init; } = string.Empty;
    public ContentStudioFeedbackSubmission Submission { get; init; } = new();
}
