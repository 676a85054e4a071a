/*
 * Immutable record holding two outcome flags, a kind string and a message.
 */
namespace BillboardTV
{
    public sealed record TreasureActionResult(bool Accepted, bool Completed, string Kind, string Message);
}
