using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal sealed record StoredProposal(
    string UserId,
    ContentStudioAiProposal Proposal,
    IReadOnlyList<ContentStudioAiOperation> Operations,
    bool IsNew,
    bool FromEditor,
    string DefinitionRevision)
{
    /// <summary>
    /// Admits one holder at a time. Copies made with "with" keep this same semaphore, so the copies
    /// share one gate.
    /// </summary>
    public SemaphoreSlim Gate { get; init; } = new(1, 1);
    public ContentStudioAiAcceptResponse? Accepted { get; set; }
    public string? AcceptedMode { get; set; }
    public JsonObject? OperationBaseContent { get; init; }
    public bool FromRemote { get; init; }
    // Mixed remote batches have several post-operation bases; every batch must
    // still match immediately before its own slice is reapplied.
    public IReadOnlyList<ContentStudioAiOperationBatch> PreviousBatches { get; init; } = [];
}

internal sealed record ContentStudioAiOperationBatch(
    JsonObject Content,
    IReadOnlyList<ContentStudioAiOperation> Operations);
