// Stand-in for Orchard Core's Liquid template manager (OrchardCore.Liquid): renders a Liquid template with Fluid.Core, with the site as `Site` and Orchard's `page_title` tag.
using System.Text.Encodings.Web;
using Fluid;
using Fluid.Ast;
using Microsoft.AspNetCore.Html;
using OrchardCore.DisplayManagement.Title;
using OrchardCore.Settings;

namespace OrchardCore.Liquid;

public interface ILiquidTemplateManager
{
    Task<IHtmlContent> RenderHtmlContentAsync(string template, TextEncoder encoder);
}

internal sealed class LiquidTemplateManager(ISiteService siteService, IPageTitleBuilder pageTitleBuilder) : ILiquidTemplateManager
{
    private static readonly FluidParser Parser = CreateParser();

    public async Task<IHtmlContent> RenderHtmlContentAsync(string template, TextEncoder encoder)
    {
        // This stub parses the template again on every call, where Orchard caches parsed
        // templates. It also lets the template read any public member, where Orchard exposes only
        // the members it registers.
        var parsed = Parser.Parse(template);
        var context = new TemplateContext(new TemplateOptions { MemberAccessStrategy = UnsafeMemberAccessStrategy.Instance });
        context.SetValue("Site", await siteService.GetSiteSettingsAsync());
        context.AmbientValues[nameof(IPageTitleBuilder)] = pageTitleBuilder;
        return new HtmlString(await parsed.RenderAsync(context, encoder));
    }

    // {% page_title value, position: "before", separator: " - " %} adds a title segment and writes the whole title.
    private static FluidParser CreateParser() => new PageTitleParser();

    private sealed class PageTitleParser : FluidParser
    {
        public PageTitleParser()
        {
            RegisterParserTag("page_title", ArgumentsList, async (arguments, writer, encoder, context) =>
            {
                var builder = (IPageTitleBuilder)context.AmbientValues[nameof(IPageTitleBuilder)];
                string? value = null;
                var position = "0";
                IHtmlContent? separator = null;
                foreach (var argument in arguments)
                {
                    var text = (await argument.Expression.EvaluateAsync(context)).ToStringValue();
                    switch (argument.Name)
                    {
                        case null or "":
                            value = text;
                            break;
                        case "position":
                            position = text;
                            break;
                        case "separator":
                            separator = new HtmlString(encoder.Encode(text));
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(value))
                {
                    builder.AddSegment(new HtmlString(encoder.Encode(value)), position);
                }

                builder.GenerateTitle(separator).WriteTo(writer, HtmlEncoder.Default);
                return Completion.Normal;
            });
        }
    }
}
