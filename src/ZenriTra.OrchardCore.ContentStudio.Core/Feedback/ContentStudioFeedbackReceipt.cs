namespace ZenriTra.OrchardCore.ContentStudio.Core.Feedback;

/// <summary>What a sink answers for a stored submission.</summary>
/// <param name="Reference">The reference under which the submission was stored.</param>
public sealed record ContentStudioFeedbackReceipt(string Reference);
