namespace ZenriTra.OrchardCore.ContentStudio.Core.Models;

/// <summary>The settings of ContentStudioPart on a type: its Studio editor model as JSON, e.g. <c>{"version":1,"collection":{"navigation":true}}</c>.</summary>
public class ContentStudioPartSettings
{
    public string? EditorModel { get; set; }
}
