namespace ZenriTra.OrchardCore.ContentStudio.Core.Models;

/// <summary>The remote-authoring API's options, bound from <c>ContentStudio:RemoteAuthoring</c>.</summary>
public class ContentStudioRemoteAuthoringOptions : ContentStudioAuthoringOptions
{
    /// <summary>Whether a remote proposal may be saved as an unpublished draft.</summary>
    public bool AllowSaveDraft { get; set; }
}
