/*
 * Replaces assistant replies that contain internal planning phrases with a fixed message, in
 * Hungarian or English, that says whether a proposal was prepared.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal static class ContentStudioAiResponsePolicy
{
    public static string UserFacingText(string response, string latestUserMessage, bool hasProposal)
    {
        var cannedInternalChoreography = new[]
        {
            "we need inspect", "we need to inspect", "must locate", "use tool commentary",
            "need author action", "search. hungarian", "tool choreography"
        };
        // If no marker appears anywhere in the reply, compared case-insensitively, the reply is
        // returned unchanged.
        if (!cannedInternalChoreography.Any(marker => response.Contains(marker, StringComparison.OrdinalIgnoreCase))
            && !response.Contains("use tool commentary", StringComparison.OrdinalIgnoreCase))
            return response;

        // The message counts as Hungarian if it has any accented letter from this set or contains
        // "vissza" or "mindkett". For example, "Írd át" qualifies by its "Í".
        var hungarian = latestUserMessage.Any("áéíóöőúüűÁÉÍÓÖŐÚÜŰ".Contains)
            || latestUserMessage.Contains("vissza", StringComparison.OrdinalIgnoreCase)
            || latestUserMessage.Contains("mindkett", StringComparison.OrdinalIgnoreCase);
        if (hungarian)
            return hasProposal
                ? "Elkészült a javaslat. Nézd át az előnézetben; még nem mentettem vagy publikáltam."
                : "Ezt most nem tudtam biztonságosan előkészíteni. A tartalom nem változott; kérlek, próbáld újra egy konkrét oldallal.";
        return hasProposal
            ? "The suggestion is ready in the preview. Nothing has been saved or published."
            : "I couldn't safely prepare that change. Your content has not changed; please try again with a specific page.";
    }
}
