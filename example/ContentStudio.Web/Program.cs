using AiProvider;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddOrchardCms();

var app = builder.Build();
app.UseOrchardCore();
app.MapAiProviderStandIn("/ai-stand-in/v1");
app.Run();

public partial class Program;
