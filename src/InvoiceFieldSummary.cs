/*
 * Describes one field by id, label, type, flags and optional reference type.
 */
namespace Elnonex.Netsuitepackage;

public sealed record InvoiceFieldSummary(
    string FieldId,
    string Label,
    string Type,
    bool Required,
    bool Nullable,
    bool ReadOnly,
    bool CustomField,
    string? ReferenceType);
