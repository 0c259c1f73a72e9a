namespace ZenriTra.OrchardCore.ContentStudio.Core.Models;

/// <summary>The Studio assistant's options, bound from <c>ContentStudio:AI</c>.</summary>
public class ContentStudioAIOptions : ContentStudioAuthoringOptions
{
    /// <summary>Whether the assistant may publish a proposal it saved as a draft.</summary>
    public bool AllowPublish { get; set; }

    /// <summary>The chat turns one user may start per minute.</summary>
    public int MaxRequestsPerMinute { get; set; } = 20;

    /// <summary>The longest message a user may send.</summary>
    public int MaxPromptLength { get; set; } = 8_000;
}
