/*
 * Memory lifecycle states; default(MemoryState) is Draft, the zero-valued member.
 */
namespace Seed.Core;

public enum MemoryState
{
    Draft,
    Active,
    Archived,
    Rejected
}
