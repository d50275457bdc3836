/*
 * Records one batch item's outcome; it succeeded when Error is null.
 */
using System.Text.Json.Nodes;

namespace Elnonex.Netsuitepackage;

public sealed record InvoiceBatchResult(
    int Index,
    JsonNode? Response,
    Exception? Error)
{
    public bool Succeeded => Error is null;
}
