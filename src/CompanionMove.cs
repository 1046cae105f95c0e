namespace Companions;

/// <summary>How a companion is moved; the flags combine.</summary>
[System.Flags]
internal enum CompanionMove
{
    Follow = 1,
    Summon = 2,
    Effect = 4,
    DungeonWait = 8,
    KeepOnly = 16,
}
