/*
 * Pairs a proposal's expiry instant with a fixed 15-minute figure and notice; Create relies on the
 * caller to pass an expiry matching that figure.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal sealed record ContentStudioRemoteProposalLifetime(
DateTimeOffset ExpiresUtc,
int ExpiresInMinutes,
string Notice)
{
    public static ContentStudioRemoteProposalLifetime Create(DateTimeOffset expiresUtc) =>
        new(
            expiresUtc,
            15,
            "This proposal is stored only in this tenant's process memory. It expires 15 minutes after creation and is lost if the tenant application process restarts.");
}
