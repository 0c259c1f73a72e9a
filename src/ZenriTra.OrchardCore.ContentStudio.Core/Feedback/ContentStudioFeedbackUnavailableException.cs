namespace ZenriTra.OrchardCore.ContentStudio.Core.Feedback;

/// <summary>Thrown by a sink that cannot store a submission right now.</summary>
public sealed class ContentStudioFeedbackUnavailableException(string message, Exception? innerException = null)
    : Exception(message, innerException);
