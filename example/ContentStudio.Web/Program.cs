/*
 * Hosts Orchard Core CMS with OpenAPI, maps the AiProvider routes at a versioned path, then runs
 * the app.
 */
using AiProvider;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddOrchardCms();
builder.Services.AddOpenApi();

var app = builder.Build();
app.UseOrchardCore();
app.MapAiProviderStandIn("/ai-stand-in/v1");
app.MapOpenApi();
app.Run();

public partial class Program;
