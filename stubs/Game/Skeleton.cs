// Stand-in for the game's own classes (global namespace, as the mod names them): plain objects
// with the members the mod calls. Behaviour lives in the files beside this one.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDestructible { void Damage(HitData hit); }

public partial class Door : MonoBehaviour { }
public partial class Bed : MonoBehaviour { }
public partial class Chair : MonoBehaviour { }
public partial class Ladder : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class Fermenter : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class Beehive : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class TombStone : MonoBehaviour { }
public partial class Fish : MonoBehaviour { }
public partial class FishingFloat : MonoBehaviour { }
public partial class Floating : MonoBehaviour { }
public partial class AutoJumpLedge : MonoBehaviour { }
/// <summary>
/// Trader and the other classes here not marked partial have empty bodies, so they do none of what
/// the game's classes of those names do.
/// </summary>
public class Trader : MonoBehaviour { }
public partial class Ragdoll : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }
public partial class PlayerController : MonoBehaviour { }
public partial class CharacterDrop : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Growup : MonoBehaviour { }
public class Sadle : MonoBehaviour { }
public partial class Plant : MonoBehaviour { }
public class Teleport : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public partial class Projectile : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public partial class VisEquipment : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class LevelEffects : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Smoke : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class Location : MonoBehaviour { }
