using OrchardCore.Security.Permissions;

namespace ZenriTra.OrchardCore.ContentStudio.Core.Permissions;

/// <summary>The permissions Content Studio checks.</summary>
public static class ContentStudioPermissions
{
    /// <summary>Manage the Studio assistant's settings; implies using it.</summary>
    public static readonly Permission ManageContentStudioAI = new("ManageContentStudioAI", "Manage the Content Studio assistant");

    /// <summary>Open Content Studio.</summary>
    public static readonly Permission UseContentStudio = new("UseContentStudio", "Use Content Studio");

    /// <summary>Chat with the Studio assistant.</summary>
    public static readonly Permission UseContentStudioAI = new("UseContentStudioAI", "Use the Content Studio assistant", [ManageContentStudioAI]);

    /// <summary>Use the remote-authoring API and review its proposals.</summary>
    public static readonly Permission UseContentStudioRemoteAuthoring = new("UseContentStudioRemoteAuthoring", "Use Content Studio remote authoring");
}
