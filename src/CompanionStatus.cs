namespace Companions;

/// <summary>
/// The server's answer to a companion request. The server answers a check with Items or Empty,
/// which the invoker reads as HasItems or NoItems: each pair is one value.
/// </summary>
internal enum CompanionStatus
{
    Invalid,
    NotReady,
    Busy,
    SpawnLocal,
    Moved,
    Routed,
    Updated,
    Waiting,
    Ok,
    NotFound,
    HasItems,
    NoItems,
    Items = HasItems,
    Empty = NoItems,
    Failed,
}
