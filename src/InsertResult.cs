/*
 * Immutable record reporting an insertion's outcome, compared by value across all five fields.
 */
namespace PrivateWritingAssistant
{
    internal sealed record InsertResult(bool Ok, int Start, int End, string Inserted, string TextAfter);
}
