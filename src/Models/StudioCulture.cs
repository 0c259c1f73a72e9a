/*
 * Returns the request's UI culture name, taken from the localization feature or else the current
 * UI culture, and falls back to "en" when the name is blank, as it is for the invariant culture.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public static class StudioCulture
{
    public static string ResolveUiCulture(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var culture = context.Features.Get<IRequestCultureFeature>()?.RequestCulture.UICulture
            ?? CultureInfo.CurrentUICulture;

        return !string.IsNullOrWhiteSpace(culture.Name)
            ? culture.Name
            : "en";
    }
}
