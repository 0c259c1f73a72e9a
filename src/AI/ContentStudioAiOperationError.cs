/*
 * Describes one error tied to an operation by its index, with a kind, a path and a detail text.
 */
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

public sealed record ContentStudioAiOperationError(
    int Index,
    string Kind,
    string Path,
    string Detail);
