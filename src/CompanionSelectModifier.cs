/*
 * Three modifier choices numbered by declaration order: Alt 0, Ctrl 1, Shift 2.
 */
namespace Companions;

internal enum CompanionSelectModifier
{
    Alt,
    Ctrl,
    Shift,
}
