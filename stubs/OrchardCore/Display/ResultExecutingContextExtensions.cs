// Stand-in for Orchard Core's result filter helper (OrchardCore.Mvc, in Microsoft.AspNetCore.Mvc.Filters): tells whether the action returns a view or a page.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Microsoft.AspNetCore.Mvc.Filters;

public static class ResultExecutingContextExtensions
{
    public static bool IsViewOrPageResult(this ResultExecutingContext context)
        => context.Result is ViewResult or PageResult;
}
