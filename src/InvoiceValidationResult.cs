/*
 * Holds validation warnings; HasWarnings is true once the list is non-empty.
 */
namespace Elnonex.Netsuitepackage;

public sealed record InvoiceValidationResult(IReadOnlyList<string> Warnings)
{
    public bool HasWarnings => Warnings.Count > 0;
}
