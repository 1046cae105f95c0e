/*
 * Runs a companion's cooking job as a per-frame state machine while its action mode is the cook
 * mode. Update sends each frame to the handler for the current phase. In Idle, every few seconds
 * it rescans nearby chests, crafting stations, cooking stations, fermenters and beehives, and
 * PickTask chooses one job by a fixed priority. Begin stores that job as a Task, whose fetch list
 * names what must be pulled from chests before walking to the target. Finish or Abort always
 * returns to Idle. A ledger kept on the companion's ZDO counts what the cook produced, so storing
 * and IsWorkFood handle only those items, and a static claim set stops cooks from picking a
 * fermenter another cook holds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    public class CookController : MonoBehaviour
    {
        /// <summary>
        /// Idle means scanning for work; every other value selects the handler Update runs each
        /// frame until Finish or Abort resets to Idle.
        /// </summary>
        internal enum CookPhase { Idle, Fetching, MovingToStation, Crafting, Cooking, Fermenting, CollectingDrops, Storing, TakingPile }

        private enum TaskKind { None, Craft, Grill, Rescue, Fill, Tap, Store, Hive, Stoke, Pile }

        /// <summary>
        /// One unit of work. Only the fields that suit Kind are set: Craft uses Recipe and Station,
        /// Grill and Rescue use Cooker, Fill and Tap use Fermenter, Hive uses Hive, Stoke uses Fire
        /// or Cooker, and Pile uses Pile.
        /// </summary>
        private class Task
        {
            public TaskKind Kind;
            public Recipe Recipe;
            public CraftingStation Station;
            public CookingStation Cooker;
            public Fermenter Fermenter;
            public Beehive Hive;
            public Fireplace Fire;
            public Piece Pile;
            public string Item;
            /// <summary>
            /// For Craft, the number of crafts left, decremented per craft; for Grill, items to
            /// place; for Stoke, fuel units planned.
            /// </summary>
            public int Count;
            /// <summary>
            /// The product counted against its target: the final food a crafted prefab leads to,
            /// the mead base itself, or the cooked result of a grill conversion.
            /// </summary>
            public string Final;
            /// <summary>
            /// Pairs of item prefab and the total amount wanted in the bag, not an amount to move;
            /// UpdateFetching works through them in order using _fetchIndex.
            /// </summary>
            public readonly List<KeyValuePair<string, int>> Fetch = new List<KeyValuePair<string, int>>();

            /// <summary>
            /// Builds the text used in log lines; Name and Loc turn null or empty names into "?" so
            /// a half-filled task still prints.
            /// </summary>
            public string Describe()
            {
                switch (Kind)
                {
                    case TaskKind.Craft:
                        return "make " + Count + "x " + Name(Recipe?.m_item?.gameObject.name) + " at the " + Loc(Station?.m_name);
                    case TaskKind.Grill:
                        return "cook " + Count + "x " + Name(Item) + " on the " + Loc(Cooker?.m_name);
                    case TaskKind.Rescue:
                        return "take finished food off the " + Loc(Cooker?.m_name);
                    case TaskKind.Fill:
                        return "fill a fermenter with " + Name(Item);
                    case TaskKind.Tap:
                        return "tap a fermenter";
                    case TaskKind.Store:
                        return "put away " + Name(Item);
                    case TaskKind.Hive:
                        return "collect honey from a beehive";
                    case TaskKind.Stoke:
                        // A stoke task targets either a fireplace or a fuel-burning cooking
                        // station, so the name falls back to the cooker when Fire is null.
                        return "add " + Count + "x " + Name(Item) + " to the " + Loc(Fire != null ? Fire.m_name : Cooker?.m_name);
                    case TaskKind.Pile:
                        return "take down a pile for " + Name(Item);
                    default:
                        return "nothing";
                }
            }
        }

        private CompanionAI _ai;
        private Humanoid _humanoid;
        private Character _character;
        private CompanionSetup _setup;
        private ZNetView _nview;
        private ZSyncAnimation _zanim;
        private CompanionTalk _talk;

        private CookPhase _phase = CookPhase.Idle;
        private Task _task;
        /// <summary>
        /// Idle countdown to the next scan: ScanInterval normally, 10 s after finding nothing, 1 s
        /// after Finish, 5 s after Abort, 0.5 s after a pile job.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Shared per-phase timer: it counts up in Crafting, Fermenting and CollectingDrops and
        /// counts down in Cooking and while a chest opens; Enter resets it to zero.
        /// </summary>
        private float _timer;
        /// <summary>
        /// Set by Enter; UpdateCooking stops waiting on a grill 240 s after this.
        /// </summary>
        private float _phaseStart;
        /// <summary>
        /// Next time a "waiting" message may be logged while cooking, so the log repeats at most
        /// every 20 s.
        /// </summary>
        private float _nextWatchLog;
        private int _fetchIndex;
        private Container _chest;
        /// <summary>
        /// True from a successful RENVOLOR_Chests.Open until CloseChest, which only clears the
        /// chest's in-use flag when this is set.
        /// </summary>
        private bool _chestOpen;
        /// <summary>
        /// Position of the last station, cooker, fermenter or hive reached; StoreChest measures
        /// chest distance from here, so output is stored near the kitchen rather than near the
        /// companion.
        /// </summary>
        private Vector3 _cookArea;
        private bool _hasCookArea;
        /// <summary>
        /// Makes the "Nothing to cook" log and RestoreFollow happen once per stretch of idleness
        /// instead of on every scan.
        /// </summary>
        private bool _allDoneNotified;
        /// <summary>
        /// Time at which Scan next empties _unreachable, so skipped chests are retried every 60 s.
        /// </summary>
        private float _unreachableClearAt;
        private readonly List<Container> _chests = new List<Container>();
        private readonly List<CraftingStation> _stations = new List<CraftingStation>();
        private readonly List<CookingStation> _cookers = new List<CookingStation>();
        private readonly List<Fermenter> _fermenters = new List<Fermenter>();
        private readonly List<Beehive> _hives = new List<Beehive>();
        private readonly List<Piece> _pieces = new List<Piece>();
        /// <summary>
        /// Instance ids of chests that could not be reached or gave nothing; Count, ChestWith and
        /// StoreChest ignore them.
        /// </summary>
        private readonly HashSet<int> _unreachable = new HashSet<int>();
        /// <summary>
        /// Station instance id mapped to the time before which Usable(Component) rejects it; set
        /// for 60 s when a crafting station turns out not to be ready on arrival.
        /// </summary>
        private readonly Dictionary<int, float> _stationProblemUntil = new Dictionary<int, float>();
        /// <summary>
        /// Keys of the form "Kind:Item" mapped to the time until which that job is skipped; Abort
        /// adds 60 s entries.
        /// </summary>
        private readonly Dictionary<string, float> _skipUntil = new Dictionary<string, float>();
        /// <summary>
        /// Prefab name mapped to how many of that item the cook produced and still counts as its
        /// own; saved to the ZDO after each change.
        /// </summary>
        private readonly Dictionary<string, int> _ledger = new Dictionary<string, int>();
        /// <summary>
        /// Last reason logged for each mead base, so BrewWhy logs only when the reason changes.
        /// </summary>
        private readonly Dictionary<string, string> _brewWhy = new Dictionary<string, string>();
        private bool _ledgerLoaded;
        /// <summary>
        /// Identifies which target the cached approach spot belongs to ("p" or "c" plus instance
        /// id); clearing it forces a new spot on the next approach.
        /// </summary>
        private string _approachKey;
        private Vector3 _approachSpot;
        private bool _hasApproach;
        private float _stuckTimer;
        /// <summary>
        /// Instance id of the fermenter this cook has claimed, or 0 for none.
        /// </summary>
        private int _claimedId;
        /// <summary>
        /// Static, so it is shared by every CookController; PickTask and FillTask skip fermenters
        /// listed here.
        /// </summary>
        private static readonly HashSet<int> s_claimed = new HashSet<int>();
        /// <summary>
        /// Shared result buffer for OverlapSphereNonAlloc; each query sees at most 48 colliders.
        /// </summary>
        private static readonly Collider[] s_drops = new Collider[48];
        /// <summary>
        /// The "item" layer mask, looked up on first use; -1 means not yet looked up.
        /// </summary>
        private static int s_itemMask = -1;
        /// <summary>
        /// Honey prefab name while honey is being collected; PickUpDrops accepts it besides made
        /// food, mead and Coal, and it is null otherwise.
        /// </summary>
        private string _hiveDrop;
        private ItemDrop _honeyTarget;
        private float _honeyTargetSince;
        /// <summary>
        /// Honey count in the bag at the last check; the increase since then is what gets credited
        /// to the ledger.
        /// </summary>
        private int _honeyHave;
        /// <summary>
        /// Drop instance ids the honey pickup ignores: drops already lying near the hive before
        /// extraction, plus drops given up on.
        /// </summary>
        private readonly HashSet<int> _honeySkip = new HashSet<int>();
        private const float ScanInterval = 4f;
        /// <summary>
        /// Used as the reach distance for chests, as the search radius for fireplaces around
        /// stations, and as the seconds the first craft takes.
        /// </summary>
        private const float UseReach = 2.5f;
        /// <summary>
        /// Label of the leg whose stuck time is being measured; a new label restarts the count.
        /// </summary>
        private string _stuckLeg;
        private RENVOLOR_PileTaker _pileTaker;
        /// <summary>
        /// Pile instance id mapped to the time before which RENVOLOR_PileTaker.Find should pass
        /// over it; set 600 s ahead after a failed pile job.
        /// </summary>
        private readonly Dictionary<int, float> _pileSkip = new Dictionary<int, float>();

        /// <summary>
        /// ZDO key under which the ledger is saved as a string.
        /// </summary>
        private static readonly int LedgerHash = "HC_CookLedger".GetStableHashCode();
        /// <summary>
        /// Private field read by reflection; StationReady only tests for fire when the field was
        /// found.
        /// </summary>
        private static readonly FieldInfo s_haveFire = AccessTools.Field(typeof(CraftingStation), "m_haveFire");
        private static readonly System.Reflection.MethodInfo s_isFireLit = HarmonyLib.AccessTools.Method(typeof(CookingStation), "IsFireLit");

        internal CookPhase Phase { get { return _phase; } }
        public bool IsActive { get { return _phase != CookPhase.Idle; } }

        /// <summary>
        /// Each setting falls back to a built-in default when its config entry is not bound.
        /// </summary>
        private static float Range { get { return ModConfig.CookRange != null ? ModConfig.CookRange.Value : 25f; } }
        /// <summary>
        /// How many of each raw ingredient are held back; Usable subtracts it for every item that
        /// CookCatalog does not mark as made.
        /// </summary>
        private static int Reserve { get { return ModConfig.CookIngredientReserve != null ? ModConfig.CookIngredientReserve.Value : 20; } }
        private static int FoodTarget { get { return ModConfig.CookFoodTarget != null ? ModConfig.CookFoodTarget.Value : 20; } }
        private static int BaseTarget { get { return ModConfig.CookMeadBaseTarget != null ? ModConfig.CookMeadBaseTarget.Value : 10; } }
        private static int Batch { get { return ModConfig.CookBatchSize != null ? ModConfig.CookBatchSize.Value : 5; } }
        private static int MeadTarget { get { return ModConfig.CookMeadTarget != null ? ModConfig.CookMeadTarget.Value : 20; } }

        /// <summary>
        /// Drops any running job at once when the companion's action mode changes, releasing its
        /// claim and chest.
        /// </summary>
        public void NotifyActionModeChanged()
        {
            if (_phase != CookPhase.Idle) Abort("mode changed");
        }

        /// <summary>
        /// Reads the action mode from the companion's ZDO; only the value 17 counts as cook mode,
        /// and a missing view or ZDO counts as not.
        /// </summary>
        internal bool IsCookMode()
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(CompanionSetup.ActionModeHash, 0) == 17;
        }

        /// <summary>
        /// Caches the sibling components; any of them may be missing, so later code guards most
        /// uses with null checks or ?.
        /// </summary>
        private void Awake()
        {
            _ai = GetComponent<CompanionAI>();
            _humanoid = GetComponent<Humanoid>();
            _character = GetComponent<Character>();
            _setup = GetComponent<CompanionSetup>();
            _nview = GetComponent<ZNetView>();
            _zanim = GetComponent<ZSyncAnimation>();
            _talk = GetComponent<CompanionTalk>();
        }

        /// <summary>
        /// Releases the fermenter claim held in the static set and the chest's in-use flag, so
        /// other cooks are not blocked by a destroyed companion.
        /// </summary>
        private void OnDestroy()
        {
            Unclaim();
            CloseChest();
        }

        /// <summary>
        /// Only the owning client of a living companion runs the job. Rest, looting and pending
        /// orders pause it and keep the current phase, while combat or an open companion panel or
        /// radial menu aborts the job.
        /// </summary>
        private void Update()
        {
            if (CompanionRest.RENVOLOR_ShouldPauseWork(this)) return;
            if (_nview == null || _nview.GetZDO() == null || !_nview.IsOwner() || _character == null || _character.GetHealth() <= 0f) return;
            if (RENVOLOR_Loot.Active(this)) return;
            if (RENVOLOR_JobRules.OrderPending(this)) return;
            // The ledger is read once, on the first frame that passes the checks above.
            if (!_ledgerLoaded) LoadLedger();

            if ((_ai != null && _ai.IsInCombat) || CompanionInteractPanel.IsOpenFor(_setup) || CompanionRadialMenu.IsOpenFor(_setup))
            {
                if (_phase != CookPhase.Idle) Abort("interrupted");
                return;
            }

            if (!IsCookMode())
            {
                if (_phase != CookPhase.Idle) Abort("mode changed");
                return;
            }

            float dt = Time.deltaTime;
            // Any exception from a phase handler is logged and ends in Abort, so the next scan
            // starts over instead of failing again every frame.
            try
            {
                switch (_phase)
                {
                    case CookPhase.Idle: UpdateIdle(dt); break;
                    case CookPhase.Fetching: UpdateFetching(dt); break;
                    case CookPhase.MovingToStation: UpdateMovingToStation(dt); break;
                    case CookPhase.Crafting: UpdateCrafting(dt); break;
                    case CookPhase.Cooking: UpdateCooking(dt); break;
                    case CookPhase.Fermenting: UpdateFermenting(dt); break;
                    case CookPhase.CollectingDrops: UpdateCollecting(dt); break;
                    case CookPhase.Storing: UpdateStoring(dt); break;
                    case CookPhase.TakingPile: UpdateTakingPile(); break;
                }
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[Cook] " + e.Message + " - starting over");
                Abort("error");
            }
        }

        /// <summary>
        /// Runs the scan and task choice only when _scanTimer runs out, which keeps physics queries
        /// and chest counts off most frames.
        /// </summary>
        private void UpdateIdle(float dt)
        {
            _scanTimer -= dt;
            if (_scanTimer > 0f) return;
            _scanTimer = ScanInterval;

            CookCatalog.Ensure();
            Scan();
            Task task = PickTask();
            if (task == null)
            {
                if (!_allDoneNotified)
                {
                    _allDoneNotified = true;
                    Log("Nothing to cook right now");
                    // With no work, the companion is handed back to its owner to follow, once per
                    // idle stretch.
                    RestoreFollow();
                }
                _scanTimer = 10f;
                return;
            }
            _allDoneNotified = false;
            Begin(task);
        }

        /// <summary>
        /// Returns the first job found in priority order: clearing finished food off cookers,
        /// tapping ready fermenters, honey needed for mead or from a full hive, refuelling, storing
        /// once 10 or more ledger items are carried, filling a fermenter or crafting a focus mead
        /// base, cooking food, other mead bases, storing anything left, then hives at least half
        /// full.
        /// </summary>
        private Task PickTask()
        {
            foreach (CookingStation cooker in _cookers)
            {
                // Rescue triggers when any cooker slot holds an item with status 1 or 2, the same
                // states UpdateCooking removes with RPC_RemoveDoneItem.
                if (CountSlots(cooker, 1) + CountSlots(cooker, 2) > 0 && Usable(cooker))
                    return new Task { Kind = TaskKind.Rescue, Cooker = cooker };
            }
            foreach (Fermenter f in _fermenters)
            {
                // State 2 is a fermenter past its fermentation time; fermenters claimed by any
                // cook are passed over.
                if (!s_claimed.Contains(f.GetInstanceID()) && FermenterState(f) == 2 && Usable(f))
                    return new Task { Kind = TaskKind.Tap, Fermenter = f };
            }
            Task hive = HiveTask(false);
            if (hive != null) return hive;

            Task stoke = StokeTask();
            if (stoke != null) return stoke;

            // LedgerCarried also trims ledger entries down to what is still in the bag.
            int carried = LedgerCarried();
            if (carried >= 10)
            {
                Task store = StoreTask();
                if (store != null) return store;
            }

            bool brew = ModConfig.CookMakeMead == null || ModConfig.CookMakeMead.Value;
            // Filling an empty fermenter with a base already on hand comes before crafting new
            // focus bases.
            Task fill = brew ? FillTask() ?? BrewTask(true) : null;
            if (fill != null) return fill;

            Task food = FoodTask();
            if (food != null) return food;

            Task brewIdle = brew ? BrewTask(false) : null;
            if (brewIdle != null) return brewIdle;

            return (carried > 0 ? StoreTask() : null) ?? HiveTask(true);
        }

        /// <summary>
        /// Reads the honey level from the hive's ZDO; 0 when there is no view or ZDO.
        /// </summary>
        private static int HoneyIn(Beehive hive)
        {
            return hive.GetComponent<ZNetView>()?.GetZDO()?.GetInt(ZDOVars.s_level, 0) ?? 0;
        }

        /// <summary>
        /// With idle false, a hive is taken only when it is full, or when some focus mead recipe
        /// needs more honey than Usable reports. With idle true, any hive at least half full
        /// qualifies. Example: m_maxHoney 4 means stored 2 passes the idle test (2*2 is not below
        /// 4) and stored 1 fails. Of the hives that qualify, the nearest is chosen.
        /// </summary>
        private Task HiveTask(bool idle)
        {
            bool want = false;
            if (!idle && (ModConfig.CookMakeMead == null || ModConfig.CookMakeMead.Value))
            {
                foreach (string mead in CookCatalog.Focus())
                {
                    Recipe recipe = CookCatalog.RecipeFor(mead);
                    if (recipe == null) continue;
                    foreach (Piece.Requirement req in recipe.m_resources)
                        if (req?.m_resItem != null && req.m_resItem.gameObject.name == "Honey" && Usable("Honey") < req.GetAmount(1)) want = true;
                }
            }
            Beehive best = null;
            float bestDist = float.MaxValue;
            foreach (Beehive h in _hives)
            {
                if (h == null || !Usable(h) || Skipped(TaskKind.Hive, h.GetInstanceID().ToString())) continue;
                int stored = HoneyIn(h);
                if (stored <= 0) continue;
                if (!idle && !want && stored < h.m_maxHoney) continue;
                if (idle && stored * 2 < h.m_maxHoney) continue;
                float d = Vector3.Distance(transform.position, h.transform.position);
                if (d < bestDist) { best = h; bestDist = d; }
            }
            // Item holds the hive's instance id, so Abort's skip entry and Skipped refer to this
            // one hive.
            return best != null ? new Task { Kind = TaskKind.Hive, Hive = best, Item = best.GetInstanceID().ToString() } : null;
        }

        /// <summary>
        /// True while a skip entry for "Kind:Item" set by Abort has not yet expired.
        /// </summary>
        private bool Skipped(TaskKind kind, string item)
        {
            float stop;
            return _skipUntil.TryGetValue(kind + ":" + item, out stop) && Time.time < stop;
        }

        /// <summary>
        /// Chooses the job whose final food has the highest CookCatalog value: first crafting
        /// recipes whose result leads to an allowed food below target, then grill conversions on
        /// cookers with a free slot and heat. The comparison is strict, so on equal value the
        /// earlier candidate stays.
        /// </summary>
        private Task FoodTask()
        {
            Task best = null;
            float bestValue = 0f;

            foreach (Recipe recipe in CookCatalog.Recipes)
            {
                string prefab = recipe.m_item.gameObject.name;
                string final = CookCatalog.FinalFood(prefab);
                if (final == null || CookCatalog.IsMeadBase(prefab) || !CookCatalog.Allowed(final)) continue;
                if (!Known(recipe)) continue;
                if (Skipped(TaskKind.Craft, prefab)) continue;
                float value = CookCatalog.Value(final);
                if (value <= bestValue) continue;

                // Intermediate products still waiting to be cooked count toward the final food.
                // Example: target 20, 12 cooked and 5 prepared gives have 17, leaving room for 3.
                int have = Count(final) + (final != prefab ? Count(prefab) : 0);
                int target = CookCatalog.Target(final, FoodTarget);
                if (have >= target) continue;

                // When the crafted item still needs cooking, the recipe is only worth making if
                // some cooker in range converts it (a free slot is not required).
                if (final == prefab || FindCooker(prefab, false) != null)
                {
                    CraftingStation station = FindStation(recipe);
                    if (station == null) continue;
                    if (!IngredientsOk(recipe)) continue;
                    best = CraftTask(recipe, station, final, target - have);
                    bestValue = value;
                }
            }

            foreach (CookingStation cooker in _cookers)
            {
                if (!Usable(cooker)) continue;
                if (CountSlots(cooker, -1) == 0 || !HasHeat(cooker, true)) continue;
                foreach (CookingStation.ItemConversion conv in cooker.m_conversion)
                {
                    if (conv.m_from == null || conv.m_to == null) continue;
                    string from = conv.m_from.gameObject.name;
                    string to = conv.m_to.gameObject.name;
                    if (!CookCatalog.Allowed(to) || Skipped(TaskKind.Grill, from)) continue;
                    // The 0.5 bonus makes cooking an already prepared input win over a raw input
                    // of the same value.
                    float value = CookCatalog.Value(to) + (CookCatalog.IsMade(from) ? 0.5f : 0f);
                    if (value <= bestValue) continue;
                    int need = CookCatalog.Target(to, FoodTarget) - Count(to);
                    int slots = CountSlots(cooker, -1);
                    // Example: 2 free slots, Batch 5, need 10 and Usable 30 gives count 2. Usable
                    // is after the reserve, so 22 raw items with reserve 20 allow only 2.
                    int count = Mathf.Min(Mathf.Min(slots, Batch), Mathf.Min(need, Usable(from)));
                    if (count <= 0) continue;
                    Task t = new Task { Kind = TaskKind.Grill, Cooker = cooker, Item = from, Final = to, Count = count };
                    AddFetch(t, from, count);
                    if (cooker.m_useFuel && cooker.m_fuelItem != null)
                    {
                        // Fuel to bring tops the cooker up to FuelTarget. Example: maxFuel 10 at
                        // level 0.5 gives target 5, and 2.7 fuel stored floors to 2, so 3 are
                        // fetched if chests or bag hold them.
                        int fuelNeed = Mathf.Max(0, FuelTarget(cooker.m_maxFuel) - Mathf.FloorToInt(Fuel(cooker)));
                        int fuelHave = Count(cooker.m_fuelItem.gameObject.name);
                        if (fuelNeed > 0 && fuelHave > 0) AddFetch(t, cooker.m_fuelItem.gameObject.name, Mathf.Min(fuelNeed, fuelHave));
                    }
                    best = t;
                    bestValue = value;
                }
            }
            return best;
        }

        /// <summary>
        /// Logs why a mead base is or isn't being brewed, only for bases in the focus list and only
        /// when the reason differs from the last one logged.
        /// </summary>
        private void BrewWhy(string mead, string why)
        {
            if (!CookCatalog.Focus().Contains(mead)) return;
            string last;
            if (_brewWhy.TryGetValue(mead, out last) && last == why) return;
            _brewWhy[mead] = why;
            Log("Mead base " + Name(mead) + ": " + why);
        }

        /// <summary>
        /// With focus true, walks the focus list; with focus false, walks the other mead bases.
        /// Returns a craft job for the first base that has a known recipe, is below BaseTarget,
        /// whose finished mead is below MeadTarget, and has a ready station and ingredients.
        /// </summary>
        private Task BrewTask(bool focus)
        {
            List<string> focusSet = CookCatalog.Focus();
            foreach (string mead in focus ? focusSet : CookCatalog.MeadBases)
            {
                if (!focus && focusSet.Contains(mead)) continue;
                Recipe recipe = CookCatalog.RecipeFor(mead);
                if (recipe == null) { BrewWhy(mead, "no recipe for it"); continue; }
                if (!Known(recipe)) { BrewWhy(mead, "you don't know the recipe yet"); continue; }
                if (Skipped(TaskKind.Craft, mead)) continue;
                string final = CookCatalog.MeadOf(mead);
                int have = Count(mead);
                if (have >= BaseTarget) { BrewWhy(mead, "enough (" + have + " of " + BaseTarget + " bases)"); continue; }
                int mc = final != null ? Count(final) : 0;
                if (final != null && mc >= MeadTarget) { BrewWhy(mead, "enough " + Name(final) + " (" + mc + " of " + MeadTarget + ")"); continue; }

                CraftingStation station = FindStation(recipe);
                if (station == null) { BrewWhy(mead, "no usable " + Loc(recipe.m_craftingStation?.m_name) + " in range (needs the right level, a fire and a roof)"); continue; }
                string lack = ShortIngredient(recipe);
                if (lack != null) { BrewWhy(mead, lack); continue; }
                BrewWhy(mead, "brewing");
                // Room is the number of bases still wanted; CraftTask turns it into a craft count.
                return CraftTask(recipe, station, mead, BaseTarget - have);
            }
            return null;
        }

        /// <summary>
        /// Returns a message for the first requirement that Usable cannot cover, or null when all
        /// are covered; for raw items the message also says how many are held back.
        /// </summary>
        private string ShortIngredient(Recipe recipe)
        {
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null || req.GetAmount(1) <= 0) continue;
                string ing = req.m_resItem.gameObject.name;
                if (Usable(ing) >= req.GetAmount(1)) continue;
                return CookCatalog.IsMade(ing)
                    ? "needs " + req.GetAmount(1) + " " + Name(ing) + ", only " + Count(ing) + " in reach"
                    : "needs " + req.GetAmount(1) + " " + Name(ing) + ", " + Count(ing) + " in reach and " + Reserve + " are kept back";
            }
            return null;
        }

        /// <summary>
        /// Tries focus bases first, then the rest, and returns a job for the first base that is on
        /// hand, whose mead is below MeadTarget, and for which an unclaimed, empty, usable
        /// fermenter accepts it. Only one base is fetched per fill.
        /// </summary>
        private Task FillTask()
        {
            List<string> order = new List<string>(CookCatalog.Focus());
            foreach (string b in CookCatalog.MeadBases) if (!order.Contains(b)) order.Add(b);
            foreach (string mead in order)
            {
                string final = CookCatalog.MeadOf(mead);
                if (final == null || Count(final) >= MeadTarget || Count(mead) <= 0) continue;
                if (Skipped(TaskKind.Fill, mead)) continue;
                foreach (Fermenter f in _fermenters)
                {
                    if (s_claimed.Contains(f.GetInstanceID())) continue;
                    if (FermenterState(f) != 0 || !Usable(f) || !Accepts(f, mead)) continue;
                    Task t = new Task { Kind = TaskKind.Fill, Fermenter = f, Item = mead };
                    AddFetch(t, mead, 1);
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the wanted output into a number of crafts: ceil(room / amount), capped by Batch
        /// and by how many sets of each ingredient Usable covers, but never below 1. Example: room
        /// 7 and amount 3 give 3; an ingredient with Usable 4 needing 2 per craft lowers it to 2.
        /// UpdateCrafting checks the bag before each craft.
        /// </summary>
        private Task CraftTask(Recipe recipe, CraftingStation station, string final, int room)
        {
            int amount = Mathf.Max(1, recipe.m_amount);
            int count = Mathf.Min(Batch, Mathf.Max(1, (room + amount - 1) / amount));
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null || req.GetAmount(1) <= 0) continue;
                count = Mathf.Min(count, Usable(req.m_resItem.gameObject.name) / Mathf.Max(1, req.GetAmount(1)));
            }
            count = Mathf.Max(1, count);

            Task t = new Task { Kind = TaskKind.Craft, Recipe = recipe, Station = station, Item = recipe.m_item.gameObject.name, Final = final, Count = count };
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem != null && req.GetAmount(1) > 0)
                    AddFetch(t, req.m_resItem.gameObject.name, req.GetAmount(1) * count);
            }
            return t;
        }

        /// <summary>
        /// Adds an entry only when the bag holds less than the amount, so a job whose items are all
        /// carried goes straight to the station.
        /// </summary>
        private void AddFetch(Task task, string item, int amount)
        {
            int have = RENVOLOR_Items.CountItemInInventory(Bag, item);
            if (amount > have) task.Fetch.Add(new KeyValuePair<string, int>(item, amount));
        }

        /// <summary>
        /// Returns a job for the first ledger item that is carried and has a chest to go to; the
        /// order follows the dictionary's enumeration.
        /// </summary>
        private Task StoreTask()
        {
            Inventory inv = Bag;
            if (inv == null) return null;
            foreach (KeyValuePair<string, int> kv in _ledger)
            {
                if (kv.Value <= 0) continue;
                if (RENVOLOR_Items.CountItemInInventory(inv, kv.Key) <= 0) continue;
                if (StoreChest(kv.Key) == null) continue;
                return new Task { Kind = TaskKind.Store, Item = kv.Key };
            }
            return null;
        }

        /// <summary>
        /// Resets per-task state, stops following, claims the task's fermenter, and picks the first
        /// phase: TakingPile for piles, Storing with its chest chosen now, Fetching when something
        /// must come from chests, otherwise MovingToStation.
        /// </summary>
        private void Begin(Task task)
        {
            _task = task;
            _fetchIndex = 0;
            _chest = null;
            _approachKey = null;
            if (_ai != null) _ai.SetFollowTarget(null);
            if (task.Fermenter != null) Claim(task.Fermenter);
            Log("Going to " + task.Describe());
            Say(task.Kind);

            if (task.Kind == TaskKind.Pile)
            {
                _pileTaker = new RENVOLOR_PileTaker(task.Pile, "Cook");
                Enter(CookPhase.TakingPile);
                return;
            }

            if (task.Kind == TaskKind.Store)
            {
                _chest = StoreChest(task.Item);
                Enter(CookPhase.Storing);
            }
            else if (task.Fetch.Count > 0)
            {
                Enter(CookPhase.Fetching);
            }
            else
            {
                Enter(CookPhase.MovingToStation);
            }
        }

        /// <summary>
        /// Every phase change clears the timer, the cached approach spot and the stuck timer, so
        /// one phase's leftovers never shorten another's waits.
        /// </summary>
        private void Enter(CookPhase phase)
        {
            _phase = phase;
            _phaseStart = Time.time;
            _timer = 0f;
            _approachKey = null;
            ResetStuck();
        }

        /// <summary>
        /// Skips fetch entries the bag already satisfies. For the current one it picks the nearest
        /// reachable chest holding the item, walks there, opens it, and moves items one at a time
        /// up to the shortfall. The next frame then checks the bag again and moves on or picks
        /// another chest.
        /// </summary>
        private void UpdateFetching(float dt)
        {
            Inventory inv = Bag;
            if (inv == null) { Abort("no inventory"); return; }

            while (_fetchIndex < _task.Fetch.Count && RENVOLOR_Items.CountItemInInventory(inv, _task.Fetch[_fetchIndex].Key) >= _task.Fetch[_fetchIndex].Value)
            {
                _fetchIndex++;
                _chest = null;
            }
            if (_fetchIndex >= _task.Fetch.Count)
            {
                CloseChest();
                Enter(CookPhase.MovingToStation);
                return;
            }

            string item = _task.Fetch[_fetchIndex].Key;
            // Example: entry wants 10 and the bag has 4, so up to 6 are moved.
            int need = _task.Fetch[_fetchIndex].Value - RENVOLOR_Items.CountItemInInventory(inv, item);
            if (_chest == null)
            {
                _chest = ChestWith(item);
                if (_chest == null) { Abort("no chest in reach has " + Name(item)); return; }
            }
            // Both calls return false while walking or waiting for the chest to open, so this
            // method runs again next frame from the same point.
            if (!AtChest(_chest, dt, "chest with " + Name(item))) return;
            if (!OpenChest(_chest, dt)) return;

            Inventory from = _chest.GetInventory();
            int moved = 0;
            for (; moved < need; moved++)
            {
                ItemDrop.ItemData src = RENVOLOR_Items.FindItemByPrefab(from, item);
                if (src == null || !RENVOLOR_Items.TransferOne(from, inv, src)) break;
            }
            Log("Took " + moved + "x " + Name(item));
            CloseChest();
            // A chest that gave nothing is marked unreachable, so the next frame chooses a
            // different chest or aborts.
            if (moved == 0) _unreachable.Add(_chest.GetInstanceID());
            _chest = null;
            _approachKey = null;
        }

        /// <summary>
        /// Walks to the interaction point of the task's target. On arrival it records the cook area
        /// and starts the action that suits the task kind.
        /// </summary>
        private void UpdateMovingToStation(float dt)
        {
            Component target = TaskTarget();
            if (target == null) { Abort("station gone"); return; }
            Vector3 point = TaskPoint();
            if (!AtPoint(target, point, dt, Loc(TaskName()))) return;

            _ai?.StopMoving();
            _ai?.LookAtPoint(target.transform.position);
            _cookArea = target.transform.position;
            _hasCookArea = true;

            switch (_task.Kind)
            {
                case TaskKind.Craft:
                {
                    string why;
                    // Readiness is checked again on arrival because roof or fire may have changed
                    // since FindStation; a failure blocks the station for 60 s, and Abort also
                    // skips the task item for 60 s.
                    if (!StationReady(_task.Station, out why))
                    {
                        _stationProblemUntil[_task.Station.GetInstanceID()] = Time.time + 60f;
                        Abort("the " + Loc(_task.Station.m_name) + " " + why);
                        return;
                    }
                    _task.Station.PokeInUse();
                    _zanim?.SetTrigger("interact");
                    _task.Station.m_craftItemEffects?.Create(_task.Station.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                    Enter(CookPhase.Crafting);
                    break;
                }
                // Grill places its items and then waits in Cooking; Rescue only waits there to
                // take off finished food.
                case TaskKind.Grill:
                    AddToCooker();
                    Enter(CookPhase.Cooking);
                    break;
                case TaskKind.Rescue:
                    Enter(CookPhase.Cooking);
                    break;
                case TaskKind.Stoke:
                    Stoke();
                    Finish();
                    break;
                case TaskKind.Fill:
                case TaskKind.Tap:
                    _zanim?.SetTrigger("interact");
                    Enter(CookPhase.Fermenting);
                    break;
                case TaskKind.Hive:
                    _zanim?.SetTrigger("interact");
                    // The stored level is read before extraction for the log, and the bag's honey
                    // count is taken as the baseline for crediting honey picked up later.
                    int stored = HoneyIn(_task.Hive);
                    _honeyHave = CountIn(Bag, _task.Hive.m_honeyItem != null ? _task.Hive.m_honeyItem.gameObject.name : "Honey");
                    _honeySkip.Clear();
                    _honeyTarget = null;
                    if (stored > 0)
                    {
                        // Drops already near the spawn point are marked to be ignored, so only
                        // honey from this extraction is chased.
                        _honeySkip.UnionWith(RENVOLOR_Chests.DropsNear(_task.Hive.m_spawnPoint != null ? _task.Hive.m_spawnPoint.position : _task.Hive.transform.position, 4f));
                        _task.Hive.GetComponent<ZNetView>()?.InvokeRPC("RPC_Extract");
                        Log("Collected " + stored + "x " + Name("Honey") + " from the beehive");
                    }
                    Enter(CookPhase.CollectingDrops);
                    break;
                default:
                    Finish();
                    break;
            }
        }

        /// <summary>
        /// The first craft waits until the timer reaches UseReach seconds. Each craft checks that
        /// the bag holds one full set of ingredients, consumes it, and adds the product or drops it
        /// at the companion's feet when the bag is full. The product is credited to the ledger
        /// either way. Later crafts start the timer at 0.5, so they take 2 s each.
        /// </summary>
        private void UpdateCrafting(float dt)
        {
            CraftingStation station = _task.Station;
            if (station == null) { Abort("station gone"); return; }
            _ai?.StopMoving();
            _ai?.LookAtPoint(station.transform.position);
            station.PokeInUse();
            _timer += dt;
            if (_timer < UseReach) return;

            Inventory inv = Bag;
            Recipe recipe = _task.Recipe;
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req?.m_resItem != null && RENVOLOR_Items.CountItemInInventory(inv, req.m_resItem.gameObject.name) < req.GetAmount(1))
                {
                    Abort("missing " + Name(req.m_resItem.gameObject.name));
                    return;
                }

            foreach (Piece.Requirement req in recipe.m_resources)
                if (req?.m_resItem != null)
                    for (int i = 0; i < req.GetAmount(1); i++)
                        RENVOLOR_Items.ConsumeOneFromInventory(inv, req.m_resItem.gameObject.name);

            string prefab = recipe.m_item.gameObject.name;
            int amount = Mathf.Max(1, recipe.m_amount);
            if (inv.AddItem(prefab, amount, 1, 0, 0L, "", false, false) == null)
            {
                GameObject dropPrefab = ObjectDB.instance?.GetItemPrefab(prefab);
                if (dropPrefab != null)
                {
                    ItemDrop drop = UnityEngine.Object.Instantiate(dropPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
                    if (drop != null) drop.m_itemData.m_stack = amount;
                }
                Log("Bag full - dropped " + Name(prefab));
            }

            AddLedger(prefab, amount);
            station.m_craftItemDoneEffects?.Create(station.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            Log("Made " + amount + "x " + Name(prefab) + " at the " + Loc(station.m_name));

            _task.Count--;
            // Keeps crafting in the same phase while crafts remain and the bag still holds a full
            // set.
            if (_task.Count > 0 && CanCraftAgain(recipe))
            {
                _timer = 0.5f;
                _zanim?.SetTrigger("interact");
                station.m_craftItemEffects?.Create(station.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                return;
            }
            // After making a mead base, goes straight to filling a fermenter if FillTask would
            // pick that same base.
            if (CookCatalog.IsMeadBase(prefab))
            {
                Task next = FillTask();
                if (next != null && next.Item == prefab) { Begin(next); return; }
            }
            Finish();
        }

        /// <summary>
        /// True when the bag holds one full set of the recipe's ingredients.
        /// </summary>
        private bool CanCraftAgain(Recipe recipe)
        {
            Inventory inv = Bag;
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req?.m_resItem != null && RENVOLOR_Items.CountItemInInventory(inv, req.m_resItem.gameObject.name) < req.GetAmount(1)) return false;
            return true;
        }

        /// <summary>
        /// First tops up a fuel-burning cooker to FuelTarget from the bag, then places up to Count
        /// items, no more than the free slots, with one RPC per item. It stops early when the bag
        /// runs out.
        /// </summary>
        private void AddToCooker()
        {
            CookingStation cooker = _task.Cooker;
            Inventory inv = Bag;
            ZNetView nview = cooker.GetComponent<ZNetView>();
            if (inv == null || nview == null || !nview.IsValid()) return;

            if (cooker.m_useFuel && cooker.m_fuelItem != null)
            {
                string fuel = cooker.m_fuelItem.gameObject.name;
                int added = 0;
                while (Fuel(cooker) + added < FuelTarget(cooker.m_maxFuel) && RENVOLOR_Items.ConsumeOneFromInventory(inv, fuel))
                {
                    nview.InvokeRPC("RPC_AddFuel");
                    added++;
                }
                if (added > 0) Log("Added " + added + "x " + Name(fuel) + " to the " + Loc(cooker.m_name));
            }
            int n = 0;
            int slots = CountSlots(cooker, -1);
            while (n < _task.Count && n < slots && RENVOLOR_Items.ConsumeOneFromInventory(inv, _task.Item))
            {
                nview.InvokeRPC("RPC_AddItem", _task.Item, false);
                n++;
            }
            _zanim?.SetTrigger("interact");
            Log("Put " + n + "x " + Name(_task.Item) + " on the " + Loc(cooker.m_name));
        }

        /// <summary>
        /// Every 0.5 s, picks up cooked food near the spawn point into the ledger and removes one
        /// finished item, waiting 0.8 s after each removal. On a grill job it keeps waiting while
        /// its own raw items are still cooking, up to 240 s from entering the phase.
        /// </summary>
        private void UpdateCooking(float dt)
        {
            CookingStation cooker = _task.Cooker;
            if (cooker == null) { Abort("cooking station gone"); return; }
            ZNetView nview = cooker.GetComponent<ZNetView>();
            _ai?.StopMoving();
            _ai?.LookAtPoint(cooker.transform.position);

            _timer -= dt;
            if (_timer > 0f) return;
            _timer = 0.5f;

            PickUpDrops(DropPoint(cooker), 4f, true);

            if (CountSlots(cooker, 1) + CountSlots(cooker, 2) > 0)
            {
                nview?.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
                _zanim?.SetTrigger("interact");
                _timer = 0.8f;
                return;
            }
            // CountCooking counts slots holding the raw item with status 0.
            if (_task.Kind == TaskKind.Grill && CountCooking(cooker, _task.Item) > 0 && Time.time - _phaseStart < 240f)
            {
                if (Time.time >= _nextWatchLog) { _nextWatchLog = Time.time + 20f; Log("Waiting for the " + Loc(cooker.m_name) + " (" + CountCooking(cooker, _task.Item) + " cooking)"); }
                return;
            }
            PickUpDrops(DropPoint(cooker), 4f, true);
            Finish();
        }

        /// <summary>
        /// After 0.6 s: a fill adds one base only if the fermenter is still empty and the bag still
        /// has it, then finishes. A tap taps only a ready fermenter, then always goes on to collect
        /// the output.
        /// </summary>
        private void UpdateFermenting(float dt)
        {
            Fermenter f = _task.Fermenter;
            if (f == null) { Abort("fermenter gone"); return; }
            _ai?.StopMoving();
            _ai?.LookAtPoint(f.transform.position);
            _timer += dt;
            if (_timer < 0.6f) return;

            ZNetView nview = f.GetComponent<ZNetView>();
            if (_task.Kind == TaskKind.Fill)
            {
                if (FermenterState(f) == 0 && RENVOLOR_Items.ConsumeOneFromInventory(Bag, _task.Item))
                {
                    // Fermenters take the item as a stable hash, while cooking stations take the
                    // prefab name as a string.
                    nview?.InvokeRPC("RPC_AddItem", _task.Item.GetStableHashCode(), false);
                    // The base is now inside the fermenter, so it is taken off the ledger.
                    TakeFromLedger(_task.Item, 1);
                    Log("Put " + Name(_task.Item) + " in the fermenter");
                }
                Finish();
                return;
            }
            if (FermenterState(f) == 2)
            {
                nview?.InvokeRPC("RPC_Tap");
                Log("Tapped the fermenter");
            }
            Enter(CookPhase.CollectingDrops);
        }

        /// <summary>
        /// Waits 2 s for output to appear. Hive jobs hand over to UpdateHoneyPickup; others pick up
        /// matching drops within 4 m of the fermenter's output point, or of the companion, and
        /// finish.
        /// </summary>
        private void UpdateCollecting(float dt)
        {
            _timer += dt;
            if (_timer < 2f) return;
            Fermenter f = _task.Fermenter;
            Vector3 center = f != null && f.m_outputPoint != null ? f.m_outputPoint.position : transform.position;

            if (_task.Hive != null) { UpdateHoneyPickup(dt); return; }
            _hiveDrop = null;
            PickUpDrops(center, 4f, true);
            Finish();
        }

        /// <summary>
        /// Each frame picks up drops within 1.8 m of the companion and credits any rise in the
        /// bag's honey count to the ledger. It walks to the nearest honey within 10 m of the spawn
        /// point, gives up on a drop after 10 s or when the mover gives up, and ends once no honey
        /// is left or 30 s have passed since entering CollectingDrops.
        /// </summary>
        private void UpdateHoneyPickup(float dt)
        {
            Beehive hive = _task.Hive;
            Vector3 center = hive.m_spawnPoint != null ? hive.m_spawnPoint.position : hive.transform.position;
            _hiveDrop = hive.m_honeyItem != null ? hive.m_honeyItem.gameObject.name : "Honey";
            // Ledger crediting is off here because honey is credited from the bag count just
            // below; other made items picked up here are not added to the ledger.
            PickUpDrops(transform.position + Vector3.up * 0.5f, 1.8f, false);

            int honeyNow = CountIn(Bag, _hiveDrop);
            if (honeyNow > _honeyHave) { AddLedger(_hiveDrop, honeyNow - _honeyHave); Log("Picked up " + (honeyNow - _honeyHave) + "x " + Name(_hiveDrop)); }
            _honeyHave = honeyNow;

            if (_timer > 30f)
            {
                Log("Leaving the rest of the honey - took too long to get to it");
                EndHoney();
                return;
            }

            if (_honeyTarget != null)
            {
                ZNetView zn = _honeyTarget.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid())
                {
                    _honeyTarget = null;
                }
                else if (Time.time - _honeyTargetSince > 10f || (_ai != null && RENVOLOR_Mover.GaveUp(_ai)))
                {
                    Log("Can't get to the honey at " + _honeyTarget.transform.position.ToString("F1") + " - leaving it");
                    _honeySkip.Add(_honeyTarget.GetInstanceID());
                    _honeyTarget = null;
                    if (_ai != null) RENVOLOR_Mover.Release(_ai);
                }
            }
            if (_honeyTarget == null)
            {
                _honeyTarget = NearestHoney(center, 10f);
                _honeyTargetSince = Time.time;
                if (_honeyTarget == null) { EndHoney(); return; }
            }
            RENVOLOR_Nav.Move(_ai, dt, _honeyTarget.transform.position, 0.6f, false, "Cook");
        }

        /// <summary>
        /// Sums stack sizes of bag items whose drop prefab has the given name; 0 for a null
        /// inventory or name.
        /// </summary>
        private static int CountIn(Inventory inv, string prefab)
        {
            int n = 0;
            if (inv != null && prefab != null)
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    if (item?.m_dropPrefab != null && item.m_dropPrefab.name == prefab) n += item.m_stack;
            return n;
        }

        /// <summary>
        /// True when the item is something the cook produced and the bag holds no more of it than
        /// the ledger credits. Example: ledger 5 and bag 5 gives true; bag 7 gives false because
        /// other copies are mixed in.
        /// </summary>
        internal bool IsWorkFood(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name;
            if (prefab == null) return false;
            if (!_ledgerLoaded) LoadLedger();
            int mine = LedgerOf(prefab);
            return mine > 0 && CountIn(Bag, prefab) <= mine;
        }

        /// <summary>
        /// Clears the honey state and stops the companion before finishing, so no pickup target
        /// carries into the next job.
        /// </summary>
        private void EndHoney()
        {
            _hiveDrop = null;
            _honeyTarget = null;
            _honeySkip.Clear();
            _ai?.StopMoving();
            Finish();
        }

        /// <summary>
        /// Returns the closest valid drop of the hive's honey prefab that is not skipped and fits
        /// in the bag, or null.
        /// </summary>
        private ItemDrop NearestHoney(Vector3 center, float radius)
        {
            if (s_itemMask < 0) s_itemMask = LayerMask.GetMask("item");
            int n = Physics.OverlapSphereNonAlloc(center, radius, s_drops, s_itemMask);
            Inventory inv = Bag;
            ItemDrop best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                ItemDrop drop = s_drops[i]?.GetComponentInParent<ItemDrop>();
                ZNetView nv = drop?.GetComponent<ZNetView>();
                if (drop == null || drop.m_itemData == null || nv == null || !nv.IsValid()) continue;
                if (_honeySkip.Contains(drop.GetInstanceID())) continue;
                string prefab = drop.m_itemData.m_dropPrefab?.name ?? Utils.GetPrefabName(drop.gameObject);
                if (prefab != _hiveDrop) continue;
                if (inv == null || !inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;
                float d = Vector3.Distance(transform.position, drop.transform.position);
                if (d < bestDist) { bestDist = d; best = drop; }
            }
            return best;
        }

        /// <summary>
        /// Moves the task item, plus every ledger item the chest already holds, into the chest.
        /// Each item is capped at its ledger count so non-ledger copies stay in the bag, and the
        /// ledger drops by what moved.
        /// </summary>
        private void UpdateStoring(float dt)
        {
            Inventory inv = Bag;
            if (_chest == null || inv == null) { Finish(); return; }
            if (!AtChest(_chest, dt, "chest to store " + Name(_task.Item))) return;
            if (!OpenChest(_chest, dt)) return;
            Inventory to = _chest.GetInventory();

            int moved = 0;
            List<string> items = new List<string> { _task.Item };
            foreach (string k in _ledger.Keys) if (!items.Contains(k) && (HasItem(to, k) || k == _task.Item)) items.Add(k);
            foreach (string k in items)
            {
                int can = Mathf.Min(LedgerOf(k), RENVOLOR_Items.CountItemInInventory(inv, k));
                int n = 0;
                for (; n < can; n++)
                {
                    ItemDrop.ItemData src = RENVOLOR_Items.FindItemByPrefab(inv, k);
                    if (src == null || !to.CanAddItem(src, 1) || !RENVOLOR_Items.TransferOne(inv, to, src)) break;
                }
                if (n > 0) { TakeFromLedger(k, n); moved += n; Log("Put away " + n + "x " + Name(k)); }
            }
            CloseChest();
            // A chest that accepted nothing is marked unreachable so StoreChest picks another
            // chest next time.
            if (moved == 0) _unreachable.Add(_chest.GetInstanceID());
            _chest = null;
            Finish();
        }

        // ---------- helpers ----------

        private Component TaskTarget()
        {
            // Store and Pile have no station target; UpdateMovingToStation aborts when this
            // returns null.
            switch (_task.Kind)
            {
                case TaskKind.Craft:
                    return _task.Station;
                case TaskKind.Grill:
                case TaskKind.Rescue:
                    return _task.Cooker;
                case TaskKind.Fill:
                case TaskKind.Tap:
                    return _task.Fermenter;
                case TaskKind.Hive:
                    return _task.Hive;
                case TaskKind.Stoke:
                    return _task.Fire != null ? (Component)_task.Fire : _task.Cooker;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Any target that is not a crafting station, cooking station, beehive or fireplace is
        /// named as a fermenter.
        /// </summary>
        private string TaskName()
        {
            Component c = TaskTarget();
            CraftingStation cs = c as CraftingStation;
            if (cs != null) return cs.m_name;
            CookingStation cc = c as CookingStation;
            if (cc != null) return cc.m_name;
            Beehive bh = c as Beehive;
            if (bh != null) return bh.m_name;
            Fireplace fp = c as Fireplace;
            if (fp != null) return fp.m_name;
            return "$piece_fermenter";
        }

        /// <summary>
        /// Aims at the food switch of a cooker, the fuel switch of a stoked cooker, or a
        /// fermenter's output point when they exist, otherwise at the target's own position.
        /// </summary>
        private Vector3 TaskPoint()
        {
            if (_task.Cooker != null && (_task.Kind == TaskKind.Grill || _task.Kind == TaskKind.Rescue))
                return _task.Cooker.m_addFoodSwitch != null ? _task.Cooker.m_addFoodSwitch.transform.position : _task.Cooker.transform.position;
            if (_task.Kind == TaskKind.Stoke && _task.Cooker != null && _task.Cooker.m_addFuelSwitch != null)
                return _task.Cooker.m_addFuelSwitch.transform.position;
            if (_task.Fermenter != null && (_task.Kind == TaskKind.Fill || _task.Kind == TaskKind.Tap))
                return _task.Fermenter.m_outputPoint != null ? _task.Fermenter.m_outputPoint.position : _task.Fermenter.transform.position;
            return TaskTarget().transform.position;
        }

        /// <summary>
        /// Computes an approach spot once per target. Arrival is when the reach distance to the
        /// point is under 2, or when the companion stands on the approach spot. Otherwise it keeps
        /// moving, running when far, and counts stuck time.
        /// </summary>
        private bool AtPoint(Component target, Vector3 point, float dt, string what)
        {
            string key = "p" + target.GetInstanceID();
            if (_approachKey != key)
            {
                _approachKey = key;
                _hasApproach = RENVOLOR_Chests.PickApproachPoint(transform.position, point, target, out _approachSpot);
            }
            float dist = RENVOLOR_Nav.ReachDist(transform.position, point);
            if (dist < 2f) return true;
            if (_hasApproach && OnSpot(dist)) return true;
            Vector3 goal = _hasApproach ? _approachSpot : point;
            RENVOLOR_Nav.Move(_ai, dt, goal, _hasApproach ? 0.5f : 2f, FarEnough(dist), "Cook");
            CheckStuck(dt, dist, what);
            return false;
        }

        /// <summary>
        /// Like AtPoint, but aborts at once, with the chest marked unreachable, when neither an
        /// approach spot nor direct reach exists; arrival distance is UseReach and the companion
        /// stops on arrival.
        /// </summary>
        private bool AtChest(Container chest, float dt, string what)
        {
            string key = "c" + chest.GetInstanceID();
            if (_approachKey != key)
            {
                _approachKey = key;
                _hasApproach = RENVOLOR_Chests.PickApproach(transform.position, chest, out _approachSpot);
                if (!_hasApproach && !RENVOLOR_Chests.CanReach(transform.position, chest))
                {
                    _unreachable.Add(chest.GetInstanceID());
                    Log("Skipping chest at " + chest.transform.position.ToString("F1") + " - can't get within reach of it");
                    Abort("chest out of reach");
                    return false;
                }
            }
            float dist = RENVOLOR_Nav.ReachDist(transform.position, chest.transform.position);
            if (dist < UseReach) { _ai?.StopMoving(); return true; }
            if (_hasApproach && OnSpot(dist)) { _ai?.StopMoving(); return true; }
            Vector3 point = _hasApproach ? _approachSpot : chest.transform.position;
            RENVOLOR_Nav.Move(_ai, dt, point, _hasApproach ? 0.5f : UseReach, FarEnough(dist), "Cook");
            CheckStuck(dt, dist, what);
            return false;
        }

        /// <summary>
        /// On the spot means reach distance within 4, horizontal offset within 0.7 and height
        /// difference within 1.5 of the approach spot.
        /// </summary>
        private bool OnSpot(float dist)
        {
            Vector3 p = transform.position;
            Vector2 flat = new Vector2(p.x - _approachSpot.x, p.z - _approachSpot.z);
            return dist <= 4f && flat.magnitude <= 0.7f && Mathf.Abs(p.y - _approachSpot.y) <= 1.5f;
        }

        /// <summary>
        /// Running is used beyond WorkRunDistance (default 25); a value of 0 or less turns running
        /// off.
        /// </summary>
        private static bool FarEnough(float dist)
        {
            float run = ModConfig.WorkRunDistance != null ? ModConfig.WorkRunDistance.Value : 25f;
            return run > 0f && dist > run;
        }

        private void ResetStuck() { _stuckTimer = 0f; }

        /// <summary>
        /// Aborts the job if the mover gives up or 120 s pass on the same leg.
        /// </summary>
        private void CheckStuck(float dt, float dist, string what)
        {
            if (what != _stuckLeg) { _stuckLeg = what; _stuckTimer = 0f; }
            _stuckTimer += dt;
            if ((_ai != null && RENVOLOR_Mover.GaveUp(_ai)) || _stuckTimer > 120f)
                Abort("couldn't get to the " + what);
        }

        /// <summary>
        /// The first call opens the chest, plays the interact animation and starts a 0.8 s wait,
        /// returning false. Later calls count the wait down and return true once it ends. Failing
        /// to open the chest aborts.
        /// </summary>
        private bool OpenChest(Container chest, float dt)
        {
            if (!_chestOpen && !RENVOLOR_Chests.Open(chest)) { Abort("someone has the chest open"); return false; }
            if (!_chestOpen)
            {
                _chestOpen = true;
                _zanim?.SetTrigger("interact");
                _ai?.LookAtPoint(chest.transform.position);
                _timer = 0.8f;
                return false;
            }
            _timer -= dt;
            return _timer <= 0f;
        }

        private void CloseChest()
        {
            if (_chestOpen && _chest != null) _chest.SetInUse(false);
            _chestOpen = false;
        }

        /// <summary>
        /// Collects usable chests holding the item, sorts them by distance, and returns the first
        /// one that is reachable; the ones that are not are marked unreachable and logged.
        /// </summary>
        private Container ChestWith(string item)
        {
            List<Container> ranked = new List<Container>();
            foreach (Container c in _chests)
            {
                if (c == null || c.IsInUse() || _unreachable.Contains(c.GetInstanceID())) continue;
                Inventory inv = c.GetInventory();
                if (HasItem(inv, item)) ranked.Add(c);
            }
            Vector3 origin = transform.position;
            ranked.Sort((a, b) => Vector3.Distance(origin, a.transform.position).CompareTo(Vector3.Distance(origin, b.transform.position)));
            foreach (Container c in ranked)
            {
                if (RENVOLOR_Chests.CanReach(origin, c)) return c;
                _unreachable.Add(c.GetInstanceID());
                Log("Skipping chest at " + c.transform.position.ToString("F1") + " - can't get within reach of it");
            }
            return null;
        }

        /// <summary>
        /// Prefers, by distance from the cook area, a chest already holding the item, then one
        /// holding made food, then one with an empty slot; each must accept at least one of the
        /// item. With CookStoreWithCookedFood off, only the empty-slot rule applies.
        /// </summary>
        private Container StoreChest(string item)
        {
            ItemDrop.ItemData sample = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData;
            if (sample == null) return null;
            bool keepFood = ModConfig.CookStoreWithCookedFood != null ? ModConfig.CookStoreWithCookedFood.Value : true;

            Vector3 origin = _hasCookArea ? _cookArea : transform.position;
            Container sameItem = null, cooked = null, empty = null;
            float dSame = float.MaxValue, dCooked = float.MaxValue, dEmpty = float.MaxValue;
            foreach (Container c in _chests)
            {
                if (c == null || c.IsInUse() || _unreachable.Contains(c.GetInstanceID())) continue;
                Inventory inv = c.GetInventory();
                if (inv == null || !inv.CanAddItem(sample, 1)) continue;
                float d = Vector3.Distance(origin, c.transform.position);
                if (keepFood && HasItem(inv, item) && d < dSame) { sameItem = c; dSame = d; }
                else if (keepFood && HasCookedFood(inv) && d < dCooked) { cooked = c; dCooked = d; }
                else if (inv.GetEmptySlots() > 0 && d < dEmpty) { empty = c; dEmpty = d; }
            }
            return sameItem ?? cooked ?? empty;
        }

        private static bool HasItem(Inventory inv, string item)
        {
            return inv != null && RENVOLOR_Items.CountItemInInventory(inv, item) > 0;
        }

        /// <summary>
        /// True when any stack in the inventory is an item CookCatalog marks as made.
        /// </summary>
        private static bool HasCookedFood(Inventory inv)
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string prefab = item?.m_dropPrefab?.name;
                if (prefab != null && CookCatalog.IsMade(prefab)) return true;
            }
            return false;
        }

        private Inventory Bag { get { return _humanoid != null ? _humanoid.GetInventory() : null; } }

        /// <summary>
        /// Counts the item in the bag plus every scanned chest not marked unreachable.
        /// </summary>
        private int Count(string item)
        {
            int total = RENVOLOR_Items.CountItemInInventory(Bag, item);
            foreach (Container c in _chests)
                if (c != null && !_unreachable.Contains(c.GetInstanceID()))
                    total += RENVOLOR_Items.CountItemInInventory(c.GetInventory(), item);
            return total;
        }

        /// <summary>
        /// Raw items lose the reserve and the result can go negative. Example: 25 in reach with
        /// reserve 20 gives 5, and 15 gives -5.
        /// </summary>
        private int Usable(string item)
        {
            int n = Count(item);
            return CookCatalog.IsMade(item) ? n : n - Reserve;
        }

        private bool IngredientsOk(Recipe recipe)
        {
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null || req.GetAmount(1) <= 0) continue;
                if (Usable(req.m_resItem.gameObject.name) < req.GetAmount(1)) return false;
            }
            return true;
        }

        /// <summary>
        /// With no local player every recipe counts as known; otherwise the local player's
        /// known-recipe check decides.
        /// </summary>
        private static bool Known(Recipe recipe)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return true;
            string name = recipe.m_item?.m_itemData?.m_shared?.m_name;
            return name != null && p.IsRecipeKnown(name);
        }

        // ---------- scanning ----------

        private void Scan()
        {
            // Emptying the unreachable set every 60 s lets chests skipped earlier be tried again.
            if (Time.time >= _unreachableClearAt) { _unreachable.Clear(); _unreachableClearAt = Time.time + 60f; }

            _chests.Clear();
            _stations.Clear();
            _cookers.Clear();
            _fermenters.Clear();
            _hives.Clear();
            _pieces.Clear();

            Vector3 me = transform.position;
            // Home chests come first, then containers on pieces in range that pass
            // RENVOLOR_Chests.Usable, excluding any container on the companion's own object.
            RENVOLOR_Chests.AddHomeChests(_chests, _setup);

            Piece.GetAllPiecesInRadius(me, Range, _pieces);
            foreach (Piece piece in _pieces)
            {
                if (piece == null) continue;

                Container chest = piece.GetComponentInChildren<Container>();
                if (chest != null && chest.gameObject != gameObject && !_chests.Contains(chest) && RENVOLOR_Chests.Usable(chest, this)) _chests.Add(chest);

                // The container check comes before this test, so chests on disabled appliances are
                // still used.
                if (!ApplianceOn(piece)) continue;
                CookingStation cooker = piece.GetComponent<CookingStation>();
                // Cookers and fermenters without a ZDO are left out because their state is read
                // from it.
                if (cooker != null && cooker.GetComponent<ZNetView>()?.GetZDO() != null) _cookers.Add(cooker);
                Fermenter fermenter = piece.GetComponent<Fermenter>();
                if (fermenter != null && fermenter.GetComponent<ZNetView>()?.GetZDO() != null) _fermenters.Add(fermenter);
                CraftingStation station = piece.GetComponent<CraftingStation>();
                if (station != null && CookCatalog.IsCookingStation(station.m_name)) _stations.Add(station);
            }

            // Hives are searched around the home position, with the home range, while the
            // companion is near home; otherwise around the companion with Range.
            Vector3 haunt = me;
            float hauntRange = Range;
            if (_setup != null && _setup.HasHomePosition() && RENVOLOR_ToolKeeper.NearHome(_setup))
            {
                haunt = _setup.GetHomePosition();
                hauntRange = RENVOLOR_ToolKeeper.HomeRange();
            }
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(haunt, hauntRange, _pieces);
            foreach (Piece piece in _pieces)
            {
                Beehive b = piece != null ? piece.GetComponent<Beehive>() : null;
                if (b != null && b.GetComponent<ZNetView>()?.GetZDO() != null && ApplianceOn(piece)) _hives.Add(b);
            }
        }

        /// <summary>
        /// Pieces that are not appliances always pass. Appliances are matched to their config
        /// toggle by prefab name, and the order matters: "meadcauldron" or "ketill" is tested
        /// before "cauldron", and "cookingstation_iron" before "cookingstation". Crafting stations
        /// that are not cooking stations always pass, and a missing config entry counts as on.
        /// </summary>
        private static bool ApplianceOn(Piece piece)
        {
            if (piece.GetComponent<CookingStation>() == null && piece.GetComponent<Fermenter>() == null
                && piece.GetComponent<Beehive>() == null && piece.GetComponent<CraftingStation>() == null) return true;

            string prefab = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
            ConfigEntry<bool> flag;
            if (prefab.Contains("meadcauldron") || prefab.Contains("ketill")) flag = ModConfig.CookMeadKetill;
            else if (prefab.Contains("cauldron")) flag = ModConfig.CookCauldron;
            else if (prefab.Contains("preptable")) flag = ModConfig.CookPrepTable;
            else if (prefab.Contains("cookingstation_iron")) flag = ModConfig.CookIronCookingStation;
            else if (prefab.Contains("cookingstation")) flag = ModConfig.CookCookingStation;
            else if (prefab.Contains("oven")) flag = ModConfig.CookOven;
            else if (piece.GetComponent<Fermenter>() != null) flag = ModConfig.CookFermenter;
            else if (piece.GetComponent<Beehive>() != null) flag = ModConfig.CookBeehives;
            else if (piece.GetComponent<CraftingStation>() != null && piece.GetComponent<CookingStation>() == null && !CookCatalog.IsCookingStation(piece.GetComponent<CraftingStation>().m_name)) return true;
            else flag = ModConfig.CookOtherStations;

            return flag == null || flag.Value;
        }

        /// <summary>
        /// Rejects blacklisted positions, fermenters and hives inside a ward the companion has no
        /// access to, and stations still in their problem cooldown.
        /// </summary>
        private bool Usable(Component c)
        {
            if (c == null || (_ai != null && _ai.IsPositionBlacklisted(c.transform.position))) return false;
            if (c.GetComponent<Fermenter>() != null || c.GetComponent<Beehive>() != null)
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;
            float until;
            return !_stationProblemUntil.TryGetValue(c.GetInstanceID(), out until) || Time.time >= until;
        }

        /// <summary>
        /// Returns the nearest station with the recipe's station name, a high enough level, usable
        /// and ready, or null.
        /// </summary>
        private CraftingStation FindStation(Recipe recipe)
        {
            CraftingStation best = null;
            float bestDist = float.MaxValue;
            foreach (CraftingStation s in _stations)
            {
                if (s == null || recipe.m_craftingStation == null) continue;
                if (s.m_name != recipe.m_craftingStation.m_name) continue;
                if (s.GetLevel(true) < recipe.GetRequiredStationLevel(1)) continue;
                if (!Usable(s)) continue;
                string why;
                if (!StationReady(s, out why)) continue;
                float d = Vector3.Distance(transform.position, s.transform.position);
                if (d < bestDist) { best = s; bestDist = d; }
            }
            return best;
        }

        /// <summary>
        /// Requires, where the station needs a roof, that the cover check reports exposed and a
        /// cover of at least 0.7; where it needs fire, that the reflected fire flag is set. The
        /// reason is written to why.
        /// </summary>
        private static bool StationReady(CraftingStation station, out string why)
        {
            why = "";
            if (station.m_craftRequireRoof && station.m_roofCheckPoint != null)
            {
                float cover;
                bool exposed;
                Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out cover, out exposed, 0.5f);
                if (!exposed || cover < 0.7f) { why = "needs a roof"; return false; }
            }
            if (station.m_craftRequireFire && s_haveFire != null && !(bool)s_haveFire.GetValue(station))
            {
                why = "needs a fire";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first usable cooker with a conversion from the given item; needFree also
        /// requires an empty slot.
        /// </summary>
        private CookingStation FindCooker(string from, bool needFree)
        {
            foreach (CookingStation c in _cookers)
            {
                if (c == null || !Usable(c) || (needFree && CountSlots(c, -1) == 0)) continue;
                foreach (CookingStation.ItemConversion conv in c.m_conversion)
                    if (conv.m_from != null && conv.m_from.gameObject.name == from) return c;
            }
            return null;
        }

        /// <summary>
        /// A lit fire counts as heat. A fuel cooker needs at least 1 fuel, or, when allowed, its
        /// fuel item somewhere in reach. A cooker that needs neither always has heat.
        /// </summary>
        private bool HasHeat(CookingStation cooker, bool orFuelInReach)
        {
            if (cooker.m_requireFire && s_isFireLit != null && (bool)s_isFireLit.Invoke(cooker, null)) return true;
            if (cooker.m_useFuel) return Fuel(cooker) >= 1f || (orFuelInReach && cooker.m_fuelItem != null && Count(cooker.m_fuelItem.gameObject.name) > 0);
            return !cooker.m_requireFire;
        }

        private static float Fuel(CookingStation cooker)
        {
            return cooker.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;
        }

        /// <summary>
        /// A negative status counts empty slots; any other value counts occupied slots with that
        /// status, read from "slot" and "slotstatus" keys in the ZDO.
        /// </summary>
        private static int CountSlots(CookingStation cooker, int status)
        {
            ZDO zdo = cooker.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || cooker.m_slots == null) return 0;
            int n = 0;
            for (int i = 0; i < cooker.m_slots.Length; i++)
            {
                string item = zdo.GetString("slot" + i, "");
                if (status < 0) { if (item == "") n++; continue; }
                if (item != "" && zdo.GetInt("slotstatus" + i, 0) == status) n++;
            }
            return n;
        }

        private static int CountCooking(CookingStation cooker, string from)
        {
            ZDO zdo = cooker.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || cooker.m_slots == null) return 0;
            int n = 0;
            for (int i = 0; i < cooker.m_slots.Length; i++)
                if (zdo.GetString("slot" + i, "") == from && zdo.GetInt("slotstatus" + i, 0) == 0) n++;
            return n;
        }

        private static Vector3 DropPoint(CookingStation cooker)
        {
            return cooker.m_spawnPoint != null ? cooker.m_spawnPoint.position : cooker.transform.position;
        }

        /// <summary>
        /// Returns 0 for empty or no ZDO, 1 while fermenting or when the start time is unknown, and
        /// 2 once more than m_fermentationDuration seconds have passed since the start time, which
        /// is stored as ticks. Example: duration 2400 and 2500 s elapsed gives 2.
        /// </summary>
        private static int FermenterState(Fermenter fermenter)
        {
            ZDO zdo = fermenter.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || zdo.GetInt(ZDOVars.s_content, 0) == 0) return 0;
            long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (start == 0 || ZNet.instance == null) return 1;
            return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > fermenter.m_fermentationDuration ? 2 : 1;
        }

        private static bool Accepts(Fermenter fermenter, string item)
        {
            foreach (Fermenter.ItemConversion conv in fermenter.m_conversion)
                if (conv.m_from != null && conv.m_from.gameObject.name == item) return true;
            return false;
        }

        /// <summary>
        /// Releases any earlier claim first, so each cook holds at most one fermenter.
        /// </summary>
        private void Claim(Fermenter f) { Unclaim(); _claimedId = f.GetInstanceID(); s_claimed.Add(_claimedId); }

        private void Unclaim()
        {
            if (_claimedId != 0) { s_claimed.Remove(_claimedId); _claimedId = 0; }
        }

        // ---------- drops and the ledger ----------

        private void PickUpDrops(Vector3 center, float radius, bool ledger)
        {
            // Accepts only made food, mead, Coal and the current hive's honey, and only stacks
            // that fit the bag. Drops that cannot be picked up yet get an ownership request and
            // are tried on a later call. Each accepted drop is added to the bag and its network
            // object destroyed, with optional ledger credit.
            if (s_itemMask < 0) s_itemMask = LayerMask.GetMask("item");
            int found = Physics.OverlapSphereNonAlloc(center, radius, s_drops, s_itemMask);
            Inventory inv = Bag;
            if (inv == null) return;
            for (int i = 0; i < found; i++)
            {
                ItemDrop drop = s_drops[i]?.GetComponentInParent<ItemDrop>();
                ZNetView zn = drop?.GetComponent<ZNetView>();
                if (drop == null || drop.m_itemData == null || zn == null || zn.GetZDO() == null) continue;
                string prefab = drop.m_itemData.m_dropPrefab?.name ?? Utils.GetPrefabName(drop.gameObject);
                if (!CookCatalog.IsMade(prefab) && !CookCatalog.IsMead(prefab) && prefab != "Coal" && prefab != _hiveDrop) continue;
                if (!inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;
                if (!drop.CanPickup(false)) { drop.RequestOwn(); continue; }
                int n = drop.m_itemData.m_stack;
                inv.AddItem(drop.m_itemData);
                zn.ClaimOwnership();
                zn.Destroy();
                if (ledger) AddLedger(prefab, n);
                Log("Picked up " + n + "x " + Name(prefab));
            }
        }

        /// <summary>
        /// Parses the saved "name:count;" string, splitting at the last colon; entries with a bad
        /// or non-positive count are dropped.
        /// </summary>
        private void LoadLedger()
        {
            _ledgerLoaded = true;
            _ledger.Clear();
            string raw = _nview?.GetZDO()?.GetString(LedgerHash, "") ?? "";
            foreach (string part in raw.Split(';'))
            {
                int colon = part.LastIndexOf(':');
                if (colon <= 0) continue;
                int n;
                if (int.TryParse(part.Substring(colon + 1), out n) && n > 0) _ledger[part.Substring(0, colon)] = n;
            }
        }

        /// <summary>
        /// Writes every positive entry back in the same "name:count;" form LoadLedger reads.
        /// </summary>
        private void SaveLedger()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, int> kv in _ledger)
                if (kv.Value > 0) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(';');
            _nview?.GetZDO()?.Set(LedgerHash, sb.ToString());
        }

        private void AddLedger(string item, int n) { _ledger[item] = LedgerOf(item) + n; SaveLedger(); }

        /// <summary>
        /// Entries that reach zero or below are removed.
        /// </summary>
        private void TakeFromLedger(string item, int n)
        {
            int left = LedgerOf(item) - n;
            if (left > 0) _ledger[item] = left; else _ledger.Remove(item);
            SaveLedger();
        }

        private int LedgerOf(string item) { int n; return _ledger.TryGetValue(item, out n) ? n : 0; }

        /// <summary>
        /// Returns the sum, over ledger items, of the lesser of bag count and ledger count. Entries
        /// above the bag count are lowered to it, or removed at zero, and saved, so items the
        /// player took are no longer claimed. Example: ledger 8 with 3 in the bag counts 3 and the
        /// entry becomes 3.
        /// </summary>
        private int LedgerCarried()
        {
            Inventory inv = Bag;
            if (inv == null) return 0;
            int total = 0;
            List<string> gone = null;
            foreach (KeyValuePair<string, int> kv in _ledger)
            {
                int have = RENVOLOR_Items.CountItemInInventory(inv, kv.Key);
                if (have < kv.Value) { if (gone == null) gone = new List<string>(); gone.Add(kv.Key); }
                total += Mathf.Min(have, kv.Value);
            }
            if (gone != null)
            {
                foreach (string k in gone)
                {
                    int have = RENVOLOR_Items.CountItemInInventory(inv, k);
                    if (have > 0) _ledger[k] = have; else _ledger.Remove(k);
                }
                SaveLedger();
            }
            return total;
        }

        // ---------- finishing ----------

        private void Finish()
        {
            // Ends the job cleanly: the pile taker is put away, the claim and chest released, and
            // a new scan happens 1 s later.
            DropPileTaker();
            Unclaim();
            CloseChest();
            _task = null;
            _phase = CookPhase.Idle;
            _scanTimer = 1f;
        }

        /// <summary>
        /// Logs the reason and, except for interruptions and mode changes, blocks the same kind and
        /// item for 60 s so the next scan tries something else; the next scan waits 5 s.
        /// </summary>
        private void Abort(string reason)
        {
            Log("Stopped - " + reason + " (was " + (_task != null ? _task.Describe() : "idle") + ")");
            if (_task != null && !string.IsNullOrEmpty(_task.Item) && reason != "interrupted" && reason != "mode changed")
                _skipUntil[_task.Kind + ":" + _task.Item] = Time.time + 60f;
            DropPileTaker();
            Unclaim();
            CloseChest();
            _task = null;
            _chest = null;
            _phase = CookPhase.Idle;
            _scanTimer = 5f;
        }

        /// <summary>
        /// Only restores following when follow is on, an owner exists and no follow target is
        /// already set.
        /// </summary>
        private void RestoreFollow()
        {
            if (_setup != null && _ai != null && _setup.GetFollow() && RENVOLOR_Owner.Of(this) != null && _ai.GetFollowTarget() == null)
                _ai.SetFollowTarget(RENVOLOR_Owner.Go(this));
        }

        /// <summary>
        /// Speaks a line only for craft, grill, fill, tap and store jobs.
        /// </summary>
        private void Say(TaskKind kind)
        {
            if (_talk == null) return;
            switch (kind)
            {
                case TaskKind.Craft:
                case TaskKind.Grill: _talk.Say(ModLocalization.Loc("hc_speech_cook_cooking"), false); break;
                case TaskKind.Fill: _talk.Say(ModLocalization.Loc("hc_speech_cook_fermenter"), false); break;
                case TaskKind.Tap: _talk.Say(ModLocalization.Loc("hc_speech_cook_tapping"), false); break;
                case TaskKind.Store: _talk.Say(ModLocalization.Loc("hc_speech_cook_storing"), false); break;
            }
        }

        private void Log(string msg)
        {
            CompanionsPlugin.Log.LogInfo("[Cook|" + (_character != null ? _character.m_name : "?") + "] " + msg);
        }

        /// <summary>
        /// Turns a prefab name into the localized item name; "?" for empty, and the prefab name
        /// itself when the item or its name token is not found.
        /// </summary>
        internal static string Name(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "?";
            ItemDrop.ItemData data = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            string token = data?.m_shared?.m_name;
            return token != null ? Loc(token) : prefab;
        }

        internal static string Loc(string token)
        {
            if (string.IsNullOrEmpty(token)) return "?";
            return Localization.instance?.Localize(token) ?? token;
        }

        /// <summary>
        /// Fraction of a fuel holder's maximum to keep filled; 0.5 when not configured.
        /// </summary>
        private static float FuelLevel { get { return ModConfig.CookFuelLevel?.Value ?? 0.5f; } }
        /// <summary>
        /// Example: max 6 at 0.5 gives 3; max 1 at 0.3 gives ceil(0.3) = 1, and the result is never
        /// below 1.
        /// </summary>
        private static int FuelTarget(float max) { return Mathf.Max(1, Mathf.CeilToInt(max * FuelLevel)); }

        /// <summary>
        /// Chooses the nearest heat source that is low on fuel. If its fuel is in reach, the job is
        /// a stoke with a fetch for the amount. Otherwise, unless piles are turned off, it becomes
        /// a pile job when a pile of that fuel and a hammer are available.
        /// </summary>
        private Task StokeTask()
        {
            Task best = null;
            float bestDist = float.MaxValue;
            Vector3 me = transform.position;

            foreach (KeyValuePair<Component, string> h in HeatSources())
            {
                Component place = h.Key;
                float max = (place as Fireplace)?.m_maxFuel ?? (place as CookingStation).m_maxFuel;
                float have = place.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;
                int target = FuelTarget(max);
                // A source counts as low below half its target, or below 1 fuel. Example: target 5
                // gives a threshold of 2.5, so 2.4 is stoked and 3 is skipped.
                if (have >= target * 0.5f && have >= 1f) continue;

                string fuel = h.Value;
                if (Skipped(TaskKind.Stoke, fuel)) continue;
                int need = target - Mathf.FloorToInt(have);
                if (need <= 0) continue;
                float d = Vector3.Distance(me, place.transform.position);
                if (d >= bestDist) continue;

                // Count includes reachable chests, so this covers fuel stored nearby as well as
                // carried.
                int carrying = Count(fuel);
                Task task;
                if (carrying > 0)
                {
                    task = new Task { Kind = TaskKind.Stoke, Fire = place as Fireplace, Cooker = place as CookingStation, Item = fuel, Count = Mathf.Min(need, carrying) };
                    AddFetch(task, fuel, task.Count);
                }
                else if (ModConfig.CookUsePiles != null && !ModConfig.CookUsePiles.Value)
                    continue;
                else
                {
                    Piece pile = RENVOLOR_PileTaker.Find(me, Range, fuel, me, _pileSkip);
                    if (pile == null || RENVOLOR_PileTaker.Hammer(_humanoid) == null) continue;
                    task = new Task { Kind = TaskKind.Pile, Pile = pile, Item = fuel };
                }
                best = task;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// Lists fuel-burning cookers, plus refillable, non-infinite fireplaces within UseReach of
        /// cookers or crafting stations that need fire, each with its fuel prefab; instance ids
        /// keep each source listed once.
        /// </summary>
        private List<KeyValuePair<Component, string>> HeatSources()
        {
            List<KeyValuePair<Component, string>> found = new List<KeyValuePair<Component, string>>();
            HashSet<int> done = new HashSet<int>();
            List<Vector3> stations = new List<Vector3>();

            foreach (CookingStation c in _cookers)
            {
                if (c == null) continue;
                if (c.m_useFuel && c.m_fuelItem != null && c.m_maxFuel > 0)
                {
                    if (done.Add(c.GetInstanceID())) found.Add(new KeyValuePair<Component, string>(c, c.m_fuelItem.gameObject.name));
                }
                else if (c.m_requireFire) stations.Add(c.transform.position);
            }
            foreach (CraftingStation s in _stations)
                if (s != null && s.m_craftRequireFire) stations.Add(s.transform.position);

            List<Piece> pieces = new List<Piece>();
            foreach (Vector3 at in stations)
            {
                pieces.Clear();
                Piece.GetAllPiecesInRadius(at, UseReach, pieces);
                foreach (Piece piece in pieces)
                {
                    Fireplace f = piece != null ? piece.GetComponent<Fireplace>() : null;
                    if (f == null || !f.m_canRefill || f.m_infiniteFuel || f.m_fuelItem == null || f.m_maxFuel <= 0) continue;
                    if (done.Add(f.GetInstanceID())) found.Add(new KeyValuePair<Component, string>(f, f.m_fuelItem.gameObject.name));
                }
            }
            return found;
        }

        /// <summary>
        /// Takes ownership of an unowned fuel holder, then adds fuel from the bag one RPC at a time
        /// until the stored fuel plus added units reach FuelTarget or the bag runs out.
        /// </summary>
        private void Stoke()
        {
            Component place = _task.Fire != null ? (Component)_task.Fire : _task.Cooker;
            ZNetView nview = place != null ? place.GetComponent<ZNetView>() : null;
            Inventory inv = Bag;
            if (nview == null || !nview.IsValid() || inv == null) return;
            if (!nview.HasOwner()) nview.ClaimOwnership();

            int want = FuelTarget(_task.Fire != null ? _task.Fire.m_maxFuel : _task.Cooker.m_maxFuel);
            int added = 0;
            while (nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) + added < want && RENVOLOR_Items.ConsumeOneFromInventory(inv, _task.Item))
            {
                nview.InvokeRPC("RPC_AddFuel");
                added++;
            }
            _zanim?.SetTrigger("interact");
            Log("Added " + added + "x " + Name(_task.Item) + " to the " + Loc(TaskName()) + " (kept at " + (FuelLevel * 100f).ToString("F0") + "%)");
        }

        /// <summary>
        /// Tick returns 0 while the pile job is in progress, a negative value on failure and a
        /// positive one on success; a failed pile is avoided for 600 s.
        /// </summary>
        private void UpdateTakingPile()
        {
            if (_pileTaker == null) { Finish(); return; }
            int outcome = _pileTaker.Tick(_ai, _humanoid, _setup);
            if (outcome == 0) return;
            if (outcome < 0)
            {
                if (_pileTaker.Pile != null) _pileSkip[_pileTaker.Pile.GetInstanceID()] = Time.time + 600f;
                Log("Gave up on the pile: " + _pileTaker.Why);
            }
            else Log("Took down a pile - picked up " + _pileTaker.Got + " " + RENVOLOR_List.Local(_pileTaker.Shared));
            _ai?.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            Finish();
            // A short scan delay lets fuel just taken from the pile be used quickly.
            _scanTimer = 0.5f;
        }

        /// <summary>
        /// Lets the pile taker put its gear away before dropping it; called by both Finish and
        /// Abort.
        /// </summary>
        private void DropPileTaker()
        {
            if (_pileTaker != null) { _pileTaker.PutAway(_humanoid, _setup); _pileTaker = null; }
        }
    }
}
