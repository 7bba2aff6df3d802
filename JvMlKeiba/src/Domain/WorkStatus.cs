/*
 * Four work states; a default-initialized WorkStatus reads as Done, because Done is zero.
 */
namespace JvMlKeiba.Domain;

public enum WorkStatus
{
    Done,
    Missing,
    Stale,
    NotNeeded,
}
