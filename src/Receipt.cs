/*
 * Immutable record holding an Id, a batch number and a long Saved value, compared by value.
 */
namespace FoxTrotHelper;

internal sealed record Receipt(string Id, int Batch, long Saved);
