namespace ZenriTra.OrchardCore.ContentStudio.Core.Feedback;

/// <summary>Where Studio feedback goes. The last registered sink stores each submission.</summary>
public interface IContentStudioFeedbackSink
{
    /// <summary>Stores one submission.</summary>
    /// <exception cref="ContentStudioFeedbackUnavailableException">The submission could not be stored.</exception>
    Task<ContentStudioFeedbackReceipt> SubmitAsync(ContentStudioFeedbackSubmission submission, CancellationToken cancellationToken);
}
