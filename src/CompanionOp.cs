/*
 * Five operation values, numbered 0 for Summon through 4 for DeathDrop by declaration order.
 */
namespace Companions;

internal enum CompanionOp
{
    Summon,
    Check,
    Unsummon,
    Keep,
    DeathDrop,
}
