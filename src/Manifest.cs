using OrchardCore.Modules.Manifest;

[assembly: Module(
    Id = "ZenriTra.OrchardCore.ContentStudio",
    Name = "Content Studio",
    Description = "A single-page content editor with its HTTP API, assistant and remote authoring.")]

[assembly: Feature(
    Id = "ZenriTra.OrchardCore.ContentStudio",
    Name = "Content Studio",
    Description = "The Content Studio editor at /content-studio and its API under api/content-studio/v1.")]

[assembly: Feature(
    Id = "ZenriTra.OrchardCore.ContentStudio.RemoteManagement",
    Name = "Content Studio Remote Authoring",
    Description = "Remote authoring API under api/content-studio/authoring: proposals, previews and draft saves.",
    Dependencies = new[] { "ZenriTra.OrchardCore.ContentStudio" })]
