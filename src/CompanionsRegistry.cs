/*
 * Holds twelve fixed companion definitions, three tiers for each of four companions, and answers
 * "which definition is this?" for an invoker item, a companion prefab name, a ZDO or a prefab
 * hash. Within each companion the second and third tiers each consume one invoker item of the tier
 * below in their recipe, so the tiers have to be crafted in order. The static constructor fills
 * three lookup tables from the All array, while a fourth table, keyed by invoker GameObject, is
 * filled only by BindInvoker at runtime. ForInvoker checks the item's shared name first and the
 * bound drop prefab second. AzuEpiApi passes slot calls straight through to the extended inventory
 * API.
 */
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Static data layer for all 12 companion/invoker pairs.
    /// Pure data; no Awake/Start state and no Unity lifecycle dependencies.
    /// </summary>
    internal static class CompanionsRegistry
    {
        /// <summary>
        /// First tier of companion 01. Its recipe uses only plain resources and no earlier invoker,
        /// so it is the entry point of this companion's chain. The id strings run 01 to 12 across
        /// all definitions in declaration order, not per companion, which is why Companion01 below
        /// has id "02".
        /// </summary>
        private static readonly CompanionDefinition Companion01_baby = new CompanionDefinition(
            id: "01",
            label: "RDC_companion_01_baby",
            labelInvoked: "RDC_invoke_pet_01_baby",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_01_baby_name",
            invokerDesc: "$companions_item_invoker_01_baby_description",
            petName: "$companions_pet_01_baby_name",
            invokerMaxQuality: 3,
            invokerMaxVariant: 3,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyEikthyr", 5),
                ("Bronze", 15)
            });

        /// <summary>
        /// Second tier of companion 01. Its last resource, "RDC_invoke_pet_01_baby", is the
        /// labelInvoked of Companion01_baby, so one baby invoker is used up when this tier is
        /// crafted. Max quality and max variant both rise to 4 from the baby's 3.
        /// </summary>
        private static readonly CompanionDefinition Companion01 = new CompanionDefinition(
            id: "02",
            label: "RDC_companion_01",
            labelInvoked: "RDC_invoke_pet_01",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_01_name",
            invokerDesc: "$companions_item_invoker_01_description",
            petName: "$companions_pet_01_name",
            invokerMaxQuality: 4,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyBonemass", 5),
                ("Silver", 30),
                ("RDC_invoke_pet_01_baby", 1)
            });

        /// <summary>
        /// Third tier of companion 01. It consumes one "RDC_invoke_pet_01", the labelInvoked of
        /// Companion01. Here max quality (6) and max variant (4) differ, unlike the two lower
        /// tiers.
        /// </summary>
        private static readonly CompanionDefinition Companion01_big = new CompanionDefinition(
            id: "03",
            label: "RDC_companion_01_big",
            labelInvoked: "RDC_invoke_pet_01_big",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_01_big_name",
            invokerDesc: "$companions_item_invoker_01_big_description",
            petName: "$companions_pet_01_big_name",
            invokerMaxQuality: 6,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyGoblinKing", 5),
                ("BlackMetal", 50),
                ("RDC_invoke_pet_01", 1)
            });

        /// <summary>
        /// Companion 02 repeats the companion 01 pattern exactly: the same recipes and limits, with
        /// only the names and id changed.
        /// </summary>
        private static readonly CompanionDefinition Companion02_baby = new CompanionDefinition(
            id: "04",
            label: "RDC_companion_02_baby",
            labelInvoked: "RDC_invoke_pet_02_baby",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_02_baby_name",
            invokerDesc: "$companions_item_invoker_02_baby_description",
            petName: "$companions_pet_02_baby_name",
            invokerMaxQuality: 3,
            invokerMaxVariant: 3,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyEikthyr", 5),
                ("Bronze", 15)
            });

        /// <summary>
        /// Consumes one "RDC_invoke_pet_02_baby" from Companion02_baby, mirroring Companion01.
        /// </summary>
        private static readonly CompanionDefinition Companion02 = new CompanionDefinition(
            id: "05",
            label: "RDC_companion_02",
            labelInvoked: "RDC_invoke_pet_02",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_02_name",
            invokerDesc: "$companions_item_invoker_02_description",
            petName: "$companions_pet_02_name",
            invokerMaxQuality: 4,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyBonemass", 5),
                ("Silver", 30),
                ("RDC_invoke_pet_02_baby", 1)
            });

        /// <summary>
        /// Consumes one "RDC_invoke_pet_02" from Companion02.
        /// </summary>
        private static readonly CompanionDefinition Companion02_big = new CompanionDefinition(
            id: "06",
            label: "RDC_companion_02_big",
            labelInvoked: "RDC_invoke_pet_02_big",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_02_big_name",
            invokerDesc: "$companions_item_invoker_02_big_description",
            petName: "$companions_pet_02_big_name",
            invokerMaxQuality: 6,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyGoblinKing", 5),
                ("BlackMetal", 50),
                ("RDC_invoke_pet_02", 1)
            });

        /// <summary>
        /// Companion 03 repeats the same three-tier pattern, with ids 07 to 09.
        /// </summary>
        private static readonly CompanionDefinition Companion03_baby = new CompanionDefinition(
            id: "07",
            label: "RDC_companion_03_baby",
            labelInvoked: "RDC_invoke_pet_03_baby",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_03_baby_name",
            invokerDesc: "$companions_item_invoker_03_baby_description",
            petName: "$companions_pet_03_baby_name",
            invokerMaxQuality: 3,
            invokerMaxVariant: 3,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyEikthyr", 5),
                ("Bronze", 15)
            });

        /// <summary>
        /// Consumes one "RDC_invoke_pet_03_baby" from Companion03_baby.
        /// </summary>
        private static readonly CompanionDefinition Companion03 = new CompanionDefinition(
            id: "08",
            label: "RDC_companion_03",
            labelInvoked: "RDC_invoke_pet_03",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_03_name",
            invokerDesc: "$companions_item_invoker_03_description",
            petName: "$companions_pet_03_name",
            invokerMaxQuality: 4,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyBonemass", 5),
                ("Silver", 30),
                ("RDC_invoke_pet_03_baby", 1)
            });

        /// <summary>
        /// Consumes one "RDC_invoke_pet_03" from Companion03.
        /// </summary>
        private static readonly CompanionDefinition Companion03_big = new CompanionDefinition(
            id: "09",
            label: "RDC_companion_03_big",
            labelInvoked: "RDC_invoke_pet_03_big",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_03_big_name",
            invokerDesc: "$companions_item_invoker_03_big_description",
            petName: "$companions_pet_03_big_name",
            invokerMaxQuality: 6,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyGoblinKing", 5),
                ("BlackMetal", 50),
                ("RDC_invoke_pet_03", 1)
            });

        /// <summary>
        /// Companion 04 closes the set with ids 10 to 12, following the same pattern.
        /// </summary>
        private static readonly CompanionDefinition Companion04_baby = new CompanionDefinition(
            id: "10",
            label: "RDC_companion_04_baby",
            labelInvoked: "RDC_invoke_pet_04_baby",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_04_baby_name",
            invokerDesc: "$companions_item_invoker_04_baby_description",
            petName: "$companions_pet_04_baby_name",
            invokerMaxQuality: 3,
            invokerMaxVariant: 3,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyEikthyr", 5),
                ("Bronze", 15)
            });

        /// <summary>
        /// Consumes one "RDC_invoke_pet_04_baby" from Companion04_baby.
        /// </summary>
        private static readonly CompanionDefinition Companion04 = new CompanionDefinition(
            id: "11",
            label: "RDC_companion_04",
            labelInvoked: "RDC_invoke_pet_04",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_04_name",
            invokerDesc: "$companions_item_invoker_04_description",
            petName: "$companions_pet_04_name",
            invokerMaxQuality: 4,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyBonemass", 5),
                ("Silver", 30),
                ("RDC_invoke_pet_04_baby", 1)
            });

        /// <summary>
        /// Consumes one "RDC_invoke_pet_04" from Companion04, making it the last link of the last
        /// chain.
        /// </summary>
        private static readonly CompanionDefinition Companion04_big = new CompanionDefinition(
            id: "12",
            label: "RDC_companion_04_big",
            labelInvoked: "RDC_invoke_pet_04_big",
            fxName: "fx_companion_birth_rd_comp",
            invokerName: "$companions_item_invoker_04_big_name",
            invokerDesc: "$companions_item_invoker_04_big_description",
            petName: "$companions_pet_04_big_name",
            invokerMaxQuality: 6,
            invokerMaxVariant: 4,
            craftingStation: "piece_dragon_nest",
            amount: 1,
            resources: new (string, int)[]
            {
                ("SurtlingCore", 15),
                ("TrophyGoblinKing", 5),
                ("BlackMetal", 50),
                ("RDC_invoke_pet_04", 1)
            });

        /// <summary>
        /// C# runs static field initializers in textual order, so this array has to stay below the
        /// twelve fields it lists. If it were moved above them it would hold nulls. The order here
        /// also decides which definition wins when two share a lookup key, because the static
        /// constructor keeps the first one it meets.
        /// </summary>
        internal static readonly CompanionDefinition[] All = new CompanionDefinition[]
        {
            Companion01_baby,
            Companion01,
            Companion01_big,

            Companion02_baby,
            Companion02,
            Companion02_big,

            Companion03_baby,
            Companion03,
            Companion03_big,

            Companion04_baby,
            Companion04,
            Companion04_big
        };

        /// <summary>
        /// Uses ordinal comparison, so a lookup matches only the exact, case-sensitive string.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CompanionDefinition> ByInvokerToken =
            new System.Collections.Generic.Dictionary<string, CompanionDefinition>(System.StringComparer.Ordinal);

        /// <summary>
        /// Stays empty until BindInvoker runs, so the prefab fallback in ForInvoker finds nothing
        /// before any binding has been made.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<GameObject, CompanionDefinition> ByInvokerObject =
            new System.Collections.Generic.Dictionary<GameObject, CompanionDefinition>();

        /// <summary>
        /// Also ordinal and case-sensitive, so ForCompanion(string) needs the prefab name spelled
        /// exactly.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CompanionDefinition> ByCompanionPrefab =
            new System.Collections.Generic.Dictionary<string, CompanionDefinition>(System.StringComparer.Ordinal);

        /// <summary>
        /// Keyed by the GetStableHashCode value of each prefab name, so callers that hold only that
        /// integer hash can still find the definition through ForCompanion(int).
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, CompanionDefinition> ByCompanionHash =
            new System.Collections.Generic.Dictionary<int, CompanionDefinition>();

        /// <summary>
        /// Runs once, after all the static field initializers above, so All and the empty
        /// dictionaries already exist when it starts.
        /// </summary>
        static CompanionsRegistry()
        {
            for (int i = 0; i < All.Length; i++)
            {
                CompanionDefinition definition = All[i];
                // The ContainsKey guard makes a duplicate token silently keep the earlier
                // definition instead of throwing, which Dictionary.Add would otherwise do.
                if (!ByInvokerToken.ContainsKey(definition.InvokerNameToken))
                {
                    ByInvokerToken.Add(definition.InvokerNameToken, definition);
                }

                // Uses the same first-wins rule for prefab names.
                if (!ByCompanionPrefab.ContainsKey(definition.CompanionPrefab))
                {
                    ByCompanionPrefab.Add(definition.CompanionPrefab, definition);
                }

                // The hash is computed even when the name was a duplicate. If two different names
                // produce the same hash, the guard below keeps the first definition and
                // ForCompanion(int) can then only ever return that one.
                int hash = definition.CompanionPrefab.GetStableHashCode();
                if (!ByCompanionHash.ContainsKey(hash))
                {
                    ByCompanionHash.Add(hash, definition);
                }
            }
        }

        /// <summary>
        /// Uses the indexer rather than Add, so binding the same prefab again replaces the earlier
        /// definition instead of throwing. A null definition or a null prefab makes the call do
        /// nothing, without any error.
        /// </summary>
        internal static void BindInvoker(CompanionDefinition definition, GameObject prefab)
        {
            if (definition != null && prefab != null)
            {
                ByInvokerObject[prefab] = definition;
            }
        }

        /// <summary>
        /// Returns null for a null item or when neither lookup matches. A name match takes
        /// priority, so the bound drop prefab only decides the result when the shared name is
        /// missing or not registered.
        /// </summary>
        internal static CompanionDefinition? ForInvoker(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            // The null-conditional covers an item whose m_shared is null, letting it fall through
            // to the prefab check instead of throwing.
            string? name = item.m_shared?.m_name;
            if (name != null && ByInvokerToken.TryGetValue(name, out CompanionDefinition byName))
            {
                return byName;
            }

            // This fallback depends on an earlier BindInvoker call for this exact prefab object.
            GameObject? drop = item.m_dropPrefab;
            if (drop != null && ByInvokerObject.TryGetValue(drop, out CompanionDefinition byPrefab))
            {
                return byPrefab;
            }

            return null;
        }

        /// <summary>
        /// Returns null both for a null name and for an unknown name, so callers cannot tell the
        /// two cases apart.
        /// </summary>
        internal static CompanionDefinition? ForCompanion(string? prefabName)
        {
            return prefabName != null && ByCompanionPrefab.TryGetValue(prefabName, out CompanionDefinition def)
                ? def
                : null;
        }

        /// <summary>
        /// A null ZDO gives null. Otherwise the ZDO's prefab value goes to whichever ForCompanion
        /// overload matches its type.
        /// </summary>
        internal static CompanionDefinition? ForCompanion(ZDO? zdo)
        {
            return zdo != null ? ForCompanion(zdo.GetPrefab()) : null;
        }

        /// <summary>
        /// No null case exists here. A hash that was never registered simply returns null.
        /// </summary>
        internal static CompanionDefinition? ForCompanion(int prefabHash)
        {
            return ByCompanionHash.TryGetValue(prefabHash, out CompanionDefinition def) ? def : null;
        }
    }

    /// <summary>
    /// Thin wrapper around AzuExtendedPlayerInventory.API so the rest of the
    /// plugin can stay free of direct AEPI references.
    /// </summary>
    internal static class AzuEpiApi
    {
        /// <summary>
        /// Each method in this wrapper forwards its arguments and returns the API's result
        /// unchanged, adding no checks of its own.
        /// </summary>
        internal static bool IsLoaded()
        {
            return AzuExtendedPlayerInventory.API.IsLoaded();
        }

        /// <summary>
        /// The index default of -1 is passed on as it is, and its meaning is left to the API.
        /// </summary>
        internal static bool AddSlot(string name, System.Func<Player, ItemDrop.ItemData?> getItem, System.Func<ItemDrop.ItemData?, bool> isValid, int index = -1)
        {
            return AzuExtendedPlayerInventory.API.AddSlot(name, getItem, isValid, index);
        }

        internal static bool RemoveSlot(string name)
        {
            return AzuExtendedPlayerInventory.API.RemoveSlot(name);
        }
    }
}
