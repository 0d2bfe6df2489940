/*
 * Immutable record holding a nickname, counts, rank, founding flag, nullable place and last-check
 * text, compared by value.
 */
namespace FoxTrotHelper;

internal sealed record MeInfo(string Nickname, int Finds, string Rank, bool Founding,
    int? Place, int Sent, int Waiting, string LastCheck);
