/*
 * Turns translation keys into display text for the companions plugin, using two read-only tables
 * built once when the class is first used: one English, one Polish. Every lookup goes through T. T
 * asks IsPolish which language applies, Raw picks the string with a fallback chain, and T then
 * fills in any {n} placeholders with string.Format. LangCode exposes the same language decision as
 * a two-letter code. IsPolish is worked out again on every access and nothing is cached, so a
 * change to the config setting or to the game's language shows up on the very next lookup.
 */
using System.Collections.Generic;

namespace Companions
{
    // Lokalizacja pluginu: teksty interfejsu, komunikaty, nazwy biomów, gałęzi i talentów.
    //
    // Wybór języka: z konfiguracji (na sztywno polski lub angielski), w przeciwnym razie język gry.
    // Brak klucza w tabeli (brak tłumaczenia nowego tekstu) = tekst angielski; brak w obu tabelach
    // = ujawnia się klucz (łatwo zauważyć).
    internal static class Loc
    {
        /// <summary>
        /// English table, and the last stop in Raw's fallback chain in both languages: a key
        /// present here never shows up raw on screen. Keys are matched by the default ordinal,
        /// case-sensitive comparer. A key listed twice makes the initializer's Add throw during
        /// static initialization, and every later use of Loc then fails. Numbered families
        /// (stage_0..3, mode_0..2, skin_0..3, bond_0..4, br_&lt;species&gt;_0..2) have fixed
        /// ranges. A key built from an index outside its range, such as stage_4, finds no entry
        /// here, and T returns the text "stage_4" itself.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            // Gatunki (rodzaje towarzyszy)
            { "nc_species_wolf", "Wolf" }, { "nc_species_boar", "Boar" },
            { "nc_species_raven", "Raven" },
            { "nc_species_troll", "Little Troll" }, { "nc_species_lox", "Lox Calf" },
            { "nc_lair", "Companion Lair" },
            { "nc_lair_desc", "A bed of straw for your animal companion. Choose and swap companions, perform growth rituals, revive a knocked-out friend and collect the raven's post." },
            { "nc_bag", "Saddlebags" }, { "nc_lair_chest", "Lair chest" },

            // Role (kategorie talentów)
            { "role_combat", "Fighter" }, { "role_forage", "Forager & farmhand" },
            { "role_carry", "Pack animal" }, { "role_gather", "Woodcutter & stonebreaker" },
            { "role_messenger", "Messenger" },
            { "desc_wolf", "Fights at your side, draws enemies away from you and comes to the rescue when you are hurt. Starting companion." },
            { "desc_boar", "Snuffles up wild plants, harvests your fields and replants them, digs up small treasures. Starting companion." },
            { "desc_raven", "Fetches items, carries post to your Lair mailbox or to other players, harasses and warns about enemies. Cannot be hurt. Starting companion." },
            { "desc_troll", "Fells trees, splits logs and breaks rocks and ore veins on its own. Unlocked after defeating The Elder." },
            { "desc_lox", "Carries huge saddlebags, unloads them at your Lair and shields you with its bulk. Unlocked after defeating Bonemass." },

            // Etapy wzrostu, tryby, umaszczenia, więź
            { "stage_0", "Young" }, { "stage_1", "Adult" }, { "stage_2", "Veteran" }, { "stage_3", "Legendary" },
            { "mode_0", "Follow" }, { "mode_1", "Stay" }, { "mode_2", "Work" },
            { "skin_0", "natural" }, { "skin_1", "pale" }, { "skin_2", "dark" }, { "skin_3", "spirit" },
            { "bond_0", "estranged" }, { "bond_1", "wary" }, { "bond_2", "friendly" }, { "bond_3", "devoted" }, { "bond_4", "inseparable" },

            // Podpowiedzi „Use" / „Pet" na stworze (Hover)
            { "hover_level", "level {0} · {1}" }, { "hover_owner", "Companion of {0}" },
            { "hover_pet", "Pet" },
            { "hover_bag", "Saddlebags" }, { "hover_feed", "Use food on it to feed it" },
            { "hover_lair_open", "Companions" }, { "hover_lair_chest", "Lair chest" },

            // Sprawdzenia własności i blokady dostępu
            { "not_yours", "{0} only listens to its own friend." },
            { "no_bag", "{0} carries no saddlebags." },

            // Komunikaty zdarzeń
            { "msg_levelup", "{0} reached level {1}! +1 talent point" },
            { "msg_stage", "{0} reached level {1} and became {2}! New coat unlocked." },
            { "msg_ritual_needed", "{0} can't grow to level {1} without a ritual at a Lair." },
            { "msg_ritual", "The ritual is complete — {0} can grow again." },
            { "msg_knockout", "{0} is knocked out and will be back in about {1} min." },
            { "msg_no_companion", "You have no companion yet — press Ctrl+U." },
            { "msg_ko_wait", "{0} is still knocked out ({1} s)." },
            { "msg_fetch_far", "Too far for the raven (max {0} m)." },
            { "msg_mode", "{0}: {1}" },
            { "msg_dug", "{0} dug up: {1}" },
            { "msg_fetched", "{0} brought you {1}" },
            { "msg_fetched_bag", "{0} put what it fetched into its pouch (your bag is full)." },
            { "msg_courier_lair", "{0} delivered your parcel to the Lair mailbox." },
            { "msg_courier_player", "{0} delivered your parcel to {1}." },
            { "msg_courier_back", "{1} is gone — {0} brought the parcel back." },
            { "msg_parcel", "A raven lands next to you with a parcel from {0}!" },
            { "msg_teleport_bag", "{0}'s saddlebags hold things that can't pass through a portal." },
            { "msg_lastbreath", "{0} took the killing blow for you!" },
            { "msg_unbroken", "{0} refuses to fall!" },
            { "msg_shield", "{0} caught a projectile meant for you!" },
            { "free", "free" },

            // Błędy komend i interfejsu
            { "err_not_adopted", "You haven't adopted that companion." },
            { "err_swap_cd", "You can swap companions again in {0} min." },
            { "err_ritual_not_yet", "The next ritual is possible at level {0}." },
            { "err_missing", "Missing: {0}" },
            { "err_nothing_to_reset", "No talents to reset." },
            { "err_mailbox", "The mailbox could not be read." },
            { "err_mailbox_full", "The Lair mailbox is too full for this parcel." },
            { "err_need_messenger", "Needs the talent Messenger of the Gods." },
            { "err_player_offline", "No player named {0} is online." },
            { "err_need_raven", "Only the raven carries post." },
            { "err_raven_away", "The raven is still away." },
            { "err_pouch_empty", "The raven's pouch is empty — put something into it first." },
            { "err_not_teleportable", "The raven can't carry items that don't pass through portals." },
            { "err_no_lox", "You have no lox." },
            { "err_lox_far", "Bring your lox to the Lair (or learn Saddlebags at the Lair)." },
            { "err_bag_empty", "The saddlebags are empty." },
            { "err_nowhere", "No room in the Lair chest (or chests nearby)." },
            { "err_not_here", "Your companion isn't here right now." },
            { "err_no_favorite", "You have none of its favorite food." },
            { "err_mailbox_empty_or_full", "The mailbox is empty or your inventory is full." },
            { "tal_err", "Not possible." },
            { "tal_maxed", "Already at the highest rank." },
            { "tal_no_points", "No free talent points." },
            { "tal_need_level", "Your companion's level is too low for this row." },
            { "tal_need_branch", "Spend more points in this branch first." },
            { "lock_first_starter", "Your first companion must be a wolf, a boar or a raven." },
            { "lock_level", "One of your companions must reach level {0} first." },
            { "lock_troll", "Defeat The Elder first." },
            { "lock_lox", "Defeat Bonemass first." },

            // Panel (UI)
            { "ui_title", "Companions" },
            { "sub_lair", "At the Lair — all actions available" },
            { "sub_anywhere", "{0} · rituals, swapping and reviving need a Lair" },
            { "tab_companion", "COMPANION" }, { "tab_talents", "TALENTS" }, { "tab_herd", "HERD" },
            { "btn_rename", "Rename" }, { "ok_renamed", "Name saved." },
            { "hdr_orders", "Orders" },
            { "btn_bag", "Open saddlebags" },
            { "btn_feed", "Feed favorite food" },
            { "hdr_post", "Raven post" },
            { "btn_send_lair", "Send the pouch to the Lair mailbox" },
            { "btn_send_player", "Send to player" },
            { "ok_sent", "The raven takes off." },
            { "hdr_lair", "Lair" },
            { "lair_only", "These actions are available at a Lair." },
            { "btn_ritual", "Growth ritual" },
            { "btn_revive", "Revive" },
            { "revive_cost", "costs 1 favorite food" },
            { "btn_mail", "Collect the mailbox ({0} stacks)" },
            { "ok_mail", "Collected {0} stacks." },
            { "btn_unload", "Unload the lox's saddlebags" },
            { "ok_unloaded", "Saddlebags unloaded." },
            { "no_companion_yet", "You have no companion yet. Open the HERD tab and choose your first one." },
            { "btn_raise", "Learn / raise talent" },
            { "ok_raised", "Talent raised." }, { "ok_respec", "Talents reset — the points are free again." },
            { "btn_respec", "Reset talents ({0})" },
            { "ui_level", "Level {0} / {1} · {2}" },
            { "ui_xp", "Experience {0} / {1}" },
            { "ui_xp_max", "Highest level reached" },
            { "ui_gated", "needs a ritual at a Lair" },
            { "ui_bond", "Bond {0}/100 · {1} · experience ×{2}%" },
            { "ui_ko", "Knocked out — back in {0} s" },
            { "ui_hp", "Health {0} / {1}" },
            { "ui_not_here", "Not here right now" },
            { "ui_mode", "Order: {0}" },
            { "ui_damage", "Damage per hit: {0}" },
            { "ui_bag", "Saddlebags: {0} slots" },
            { "ui_points", "Free talent points: {0}" },
            { "ui_kills", "Foes defeated together: {0} · distance travelled: {1} km" },
            { "ui_fed", "Full and happy" },
            { "ui_favorite", "Favorite food: {0}" },
            { "btn_skin", "Coat: {0}" },
            { "ritual_all_done", "All rituals complete." },
            { "ritual_cost", "Offering: {0}" }, { "ritual_at", "Next ritual at level {0}" },
            { "at_rank1", "(at rank 1)" }, { "tal_req", "row needs level {0} and {1} points in the branch" },
            { "tal_rank", "rank {0}/{1}" },
            { "herd_active", "Active: {0}, level {1}" }, { "herd_owned", "In the Lair: {0}, level {1}" },
            { "herd_available", "Can be adopted" },
            { "btn_active", "Active" }, { "btn_choose", "Make active" }, { "btn_choose_first", "Choose" },
            { "btn_adopt", "Adopt" },
            { "ok_swapped", "{0} is now your companion." }, { "ok_adopted", "{0} joined you!" },
            { "ok_revived", "{0} gets back on its feet." },

            // Biomy
            { "biome_meadows", "the Meadows" }, { "biome_blackforest", "the Black Forest" },
            { "biome_swamp", "the Swamp" }, { "biome_mountain", "the Mountains" },
            { "biome_plains", "the Plains" }, { "biome_mistlands", "the Mistlands" },
            { "biome_ashlands", "the Ashlands" }, { "biome_deepnorth", "the Deep North" },
            { "biome_ocean", "the Ocean" },

            // Gałęzie talentów
            { "br_wolf_0", "Fangs" }, { "br_wolf_1", "Fur" }, { "br_wolf_2", "Loyalty" },
            { "br_boar_0", "Snout" }, { "br_boar_1", "Farmhand" }, { "br_boar_2", "Charge" },
            { "br_raven_0", "Post" }, { "br_raven_1", "Fetch" }, { "br_raven_2", "Wings" },
            { "br_troll_0", "Woodcutter" }, { "br_troll_1", "Stonebreaker" }, { "br_troll_2", "Brute" },
            { "br_lox_0", "Saddlebags" }, { "br_lox_1", "Trail" }, { "br_lox_2", "Colossus" },

            // Talenty wilka
            { "t_w_jaws", "Strong Jaws" },
            { "td_w_jaws", "The wolf's bites deal more damage. Now {0}, next rank {1}." },
            { "t_w_trip", "Hamstring" },
            { "td_w_trip", "Chance that a bite knocks the enemy off balance (stagger). Now {0}, next {1}." },
            { "t_w_hunter", "Guardian's Fury" },
            { "td_w_hunter", "More damage against enemies that are attacking you. Now {0}, next {1}." },
            { "t_w_fenrir", "Wrath of Fenrir" },
            { "td_w_fenrir", "Every {0} the wolf's next bite deals triple damage and staggers." },
            { "t_w_coat", "Thick Coat" },
            { "td_w_coat", "More health. Now {0}, next {1}." },
            { "t_w_lick", "Licking Wounds" },
            { "td_w_lick", "Out of combat the wolf regenerates health every second. Now {0}, next {1} of max health per second." },
            { "t_w_hide", "Tough Hide" },
            { "td_w_hide", "Less damage taken. Now {0}, next {1}." },
            { "t_w_unbroken", "Unbroken" },
            { "td_w_unbroken", "Once every {0} the wolf survives a lethal blow with 30% health and takes half damage for 4 s." },
            { "t_w_taunt", "Provoke" },
            { "td_w_taunt", "Every {0} enemies within 8 m that attack you turn on the wolf instead (next rank: every {1})." },
            { "t_w_rescue", "To the Rescue" },
            { "td_w_rescue", "When you drop below 35% health the wolf charges your attacker with extra speed and damage for 10 s. Now {0}, next {1}." },
            { "t_w_steel", "Jaws of Steel" },
            { "td_w_steel", "More damage against staggered enemies. Now {0}, next {1}." },
            { "t_w_lastbreath", "Loyal to the End" },
            { "td_w_lastbreath", "Once every {0}: when a blow would kill you and the wolf is within 20 m, the wolf takes it and is knocked out instead." },

            // Talenty dzika
            { "t_b_forage", "Snuffling" },
            { "td_b_forage", "In Work mode the boar picks wild plants, branches, stones and flint around you on its own. Radius now {0} (10 m without the talent), next {1}." },
            { "t_b_dig", "Rooting" },
            { "td_b_dig", "Every {0} the boar digs up a small find from the ground (coins, amber, flint… by biome). Next rank: every {1}." },
            { "t_b_pouch", "Boar's Pouch" },
            { "td_b_pouch", "One more row (4 slots) of saddlebags per rank. Now +{0}, next +{1}." },
            { "t_b_truffle", "Golden Truffle" },
            { "td_b_truffle", "Rare finds are much more common, and once a day the first dig is a jackpot (coins plus an amber pearl or a ruby)." },
            { "t_b_harvest", "Harvest" },
            { "td_b_harvest", "In Work mode the boar harvests ripe crops from your fields. Radius now {0}, next {1}." },
            { "t_b_replant", "Resowing" },
            { "td_b_replant", "Chance to replant a harvested crop using a seed from its saddlebags. Now {0}, next {1}." },
            { "t_b_pantry", "Pantry" },
            { "td_b_pantry", "When the saddlebags are full, the boar empties them into a chest you can open within {0} (next {1}), preferring chests that already hold the same items." },
            { "t_b_keeper", "Steward" },
            { "td_b_keeper", "Ordered to Stay, the boar keeps tending everything around that spot — foraging and harvesting in double radius." },
            { "t_b_charge", "Charge" },
            { "td_b_charge", "More damage, and the first hit on each new enemy knocks it back. Now {0}, next {1}." },
            { "t_b_thick", "Thick Skin" },
            { "td_b_thick", "More health. Now {0}, next {1}." },
            { "t_b_mud", "Mud Bath" },
            { "td_b_mud", "In rain and in the Swamp: less damage taken ({0}, next {1}) and slow regeneration." },
            { "t_b_frenzy", "Wild Frenzy" },
            { "td_b_frenzy", "Below 30% health the boar flies into a rage: +50% damage and +30% speed for 10 s (once every {0})." },

            // Talenty kruka
            { "t_r_pouch", "Pouch" },
            { "td_r_pouch", "One more row (4 slots) in the raven's pouch per rank. Now +{0}, next +{1}." },
            { "t_r_courier", "Swift Wings" },
            { "td_r_courier", "Post flights are faster. Now {0} shorter, next {1}." },
            { "t_r_messenger", "Messenger of the Gods" },
            { "td_r_messenger", "The raven can carry its pouch to another online player anywhere in the world." },
            { "t_r_twins", "Huginn and Muninn" },
            { "td_r_twins", "A second raven flies with the post — your raven stays by your side." },
            { "t_r_fetch", "Fetch" },
            { "td_r_fetch", "Look at an item on the ground and press the order key — the raven brings it. Range now {0} (15 m without the talent), next {1}." },
            { "t_r_talons", "Strong Talons" },
            { "td_r_talons", "How much the raven carries at once: 10 → 30 → 60 → the whole stack. Rank now {0}, next {1}." },
            { "t_r_arrows", "Arrow Gatherer" },
            { "td_r_arrows", "The raven collects arrows and bolts lying around you and brings them back. Radius now {0}, next {1}." },
            { "t_r_catch", "Catcher" },
            { "td_r_catch", "When your inventory is full, the raven catches items lying next to you into its pouch." },
            { "t_r_harass", "Harass" },
            { "td_r_harass", "Every 6 s the raven dives at an enemy attacking you, dealing {0} pierce damage (next {1}), scaled by level." },
            { "t_r_warn", "Warning Cry" },
            { "td_r_warn", "The raven cries out when an enemy attacks you from behind within {0} (next {1})." },
            { "t_r_distract", "Distraction" },
            { "td_r_distract", "Every {0} the raven interrupts an enemy attacking you (stagger). Next rank: every {1}." },
            { "t_r_shield", "Winged Shield" },
            { "td_r_shield", "Once every {0} the raven catches a projectile that would hit you." },

            // Talenty trolla
            { "t_t_axe", "Heavy Fist" },
            { "td_t_axe", "Harder chopping. Now {0}, next {1}." },
            { "t_t_tier", "Hard Fists" },
            { "td_t_tier", "The troll can fell harder trees (oak, ancient trees and beyond). Now +{0}, next +{1} tool tier." },
            { "t_t_split", "Log Splitter" },
            { "td_t_split", "Rank 1: also chops fallen logs. Rank 2: half logs too. Rank 3: stumps too. Now {0}, next {1}." },
            { "t_t_sapling", "Forester" },
            { "td_t_sapling", "Where the troll fells a tree, it plants a new sapling (needs a matching seed or cone in its saddlebags)." },
            { "t_t_pick", "Crushing" },
            { "td_t_pick", "Harder rock breaking. Now {0}, next {1}." },
            { "t_t_knuckles", "Hard Knuckles" },
            { "td_t_knuckles", "Without it the troll only breaks soft rocks; each rank lets it break harder rocks and ore veins. Now +{0}, next +{1} tier." },
            { "t_t_haul", "Hauler" },
            { "td_t_haul", "After a tree falls or a rock breaks, the troll gathers the wood, stone, ore and seeds into its saddlebags; +1 row per rank. Now +{0}, next +{1}." },
            { "t_t_tireless", "Tireless" },
            { "td_t_tireless", "No more rest breaks, and {0} faster work." },
            { "t_t_stone", "Stone Skin" },
            { "td_t_stone", "More health. Now {0}, next {1}." },
            { "t_t_slam", "Slam" },
            { "td_t_slam", "More damage in combat. Now {0}, next {1}." },
            { "t_t_regen", "Troll Blood" },
            { "td_t_regen", "Constant regeneration. Now {0}, next {1} of max health per second." },
            { "t_t_guardian", "Camp Guardian" },
            { "td_t_guardian", "Ordered to Stay, the troll guards 20 m around that spot and deals {0} more damage there." },

            // Talenty loxa
            { "t_l_packs", "Roomy Saddlebags" },
            { "td_l_packs", "One more row (4 slots) of saddlebags per rank. Now +{0}, next +{1}." },
            { "t_l_light", "Balanced Load" },
            { "td_l_light", "A loaded lox is slowed less. Now {0} less slowdown, next {1}." },
            { "t_l_sort", "Sorting" },
            { "td_l_sort", "Unloading at the Lair first puts items into chests within {0} (next {1}) that already hold the same items." },
            { "t_l_bottomless", "Bottomless Saddlebags" },
            { "td_l_bottomless", "Two more rows (8 slots) of saddlebags." },
            { "t_l_stride", "Long Stride" },
            { "td_l_stride", "Faster movement. Now {0}, next {1}." },
            { "t_l_sure", "Sure-footed" },
            { "td_l_sure", "The lox catches up to you sooner when left behind: from {0} (next {1}) instead of the usual distance." },
            { "t_l_calm", "Gentle Giant" },
            { "td_l_calm", "Enemies often lose interest in the lox. Now {0}, next {1}." },
            { "t_l_lairbag", "Saddlebags at Home" },
            { "td_l_lairbag", "The lox's saddlebags can be unloaded at the Lair even when the lox isn't with you." },
            { "t_l_hide", "Thick Hide" },
            { "td_l_hide", "More health. Now {0}, next {1}." },
            { "t_l_stomp", "Stomp" },
            { "td_l_stomp", "When two or more enemies are close, the lox stomps: {0} blunt damage (next {1}), scaled by level, and knockback. Every 20 s." },
            { "t_l_wall", "Living Wall" },
            { "td_l_wall", "Less damage taken. Now {0}, next {1}." },
            { "t_l_bulwark", "Bulwark" },
            { "td_l_bulwark", "When you are attacked, the lox draws every enemy within 10 m onto itself and takes half damage for 6 s (once every {0})." }
        };

        /// <summary>
        /// Polish table, read only when Raw is called with pl set to true. A key missing here falls
        /// back to its English entry, so a partial translation shows English text for the missing
        /// keys. Placeholders work by index, not by position, so a translation may reorder them
        /// freely, as long as it uses the same indices the English string receives. A {n} with n at
        /// or above the number of arguments makes string.Format throw. T then returns the
        /// unformatted text with the braces visible. The same duplicate-key and case-sensitivity
        /// rules as the English table apply.
        /// </summary>
        private static readonly Dictionary<string, string> Pl = new Dictionary<string, string>()
        {
            // Gatunki (rodzaje towarzyszy)
            { "nc_species_wolf", "Wilk" }, { "nc_species_boar", "Dzik" },
            { "nc_species_raven", "Kruk" },
            { "nc_species_troll", "Mały Troll" }, { "nc_species_lox", "Młody lox" },
            { "nc_lair", "Legowisko" },
            { "nc_lair_desc", "Słomiane posłanie dla twojego zwierzęcego towarzysza. Tu wybierasz i zmieniasz towarzyszy, odprawiasz rytuały wzrostu, cucisz omdlałego przyjaciela i odbierasz pocztę kruka." },
            { "nc_bag", "Sakwy" }, { "nc_lair_chest", "Skrzynia legowiska" },

            // Role (kategorie talentów)
            { "role_combat", "Wojownik" }, { "role_forage", "Zbieracz i gospodarz" },
            { "role_carry", "Zwierzę juczne" }, { "role_gather", "Drwal i kamieniarz" },
            { "role_messenger", "Posłaniec" },
            { "desc_wolf", "Walczy u twojego boku, ściąga na siebie wrogów i rusza na ratunek, gdy jesteś w opałach. Towarzysz na start." },
            { "desc_boar", "Wywęsza i zrywa dzikie rośliny, zbiera plony z twoich pól i sieje je na nowo, wykopuje drobne skarby. Towarzysz na start." },
            { "desc_raven", "Aportuje przedmioty, zanosi pocztę do skrytki legowiska albo innym graczom, nęka wrogów i ostrzega przed nimi. Nie da się go zranić. Towarzysz na start." },
            { "desc_troll", "Sam ścina drzewa, rąbie kłody, kruszy skały i złoża. Dostępny po pokonaniu Starca." },
            { "desc_lox", "Dźwiga ogromne juki, rozładowuje je w legowisku i osłania cię swoim cielskiem. Dostępny po pokonaniu Kościoszlama." },

            // Etapy wzrostu, tryby, umaszczenia, więź
            { "stage_0", "Młode" }, { "stage_1", "Dorosłe" }, { "stage_2", "Weteran" }, { "stage_3", "Legendarne" },
            { "mode_0", "Za mną" }, { "mode_1", "Zostań" }, { "mode_2", "Praca" },
            { "skin_0", "naturalne" }, { "skin_1", "jasne" }, { "skin_2", "ciemne" }, { "skin_3", "duchowe" },
            { "bond_0", "obca" }, { "bond_1", "nieufna" }, { "bond_2", "przyjazna" }, { "bond_3", "oddana" }, { "bond_4", "nierozłączna" },

            // Podpowiedzi „Use" / „Pet" na stworze (Hover)
            { "hover_level", "poziom {0} · {1}" }, { "hover_owner", "Towarzysz: {0}" },
            { "hover_pet", "Pogłaszcz" },
            { "hover_bag", "Sakwy" }, { "hover_feed", "Użyj na nim jedzenia, żeby go nakarmić" },
            { "hover_lair_open", "Towarzysze" }, { "hover_lair_chest", "Skrzynia legowiska" },

            // Sprawdzenia własności i blokady dostępu
            { "not_yours", "{0} słucha tylko swojego przyjaciela." },
            { "no_bag", "{0} nie nosi sakw." },

            // Komunikaty zdarzeń
            { "msg_levelup", "{0} osiąga poziom {1}! +1 punkt talentu" },
            { "msg_stage", "{0} osiąga poziom {1} — etap: {2}! Odblokowano nowe umaszczenie." },
            { "msg_ritual_needed", "{0} nie urośnie do poziomu {1} bez rytuału w legowisku." },
            { "msg_ritual", "Rytuał dopełniony — {0} znów może rosnąć." },
            { "msg_knockout", "{0} mdleje i wróci za około {1} min." },
            { "msg_no_companion", "Nie masz jeszcze towarzysza — naciśnij Ctrl+U." },
            { "msg_ko_wait", "{0} jest jeszcze omdlały ({1} s)." },
            { "msg_fetch_far", "Za daleko dla kruka (maks. {0} m)." },
            { "msg_mode", "{0}: {1}" },
            { "msg_dug", "{0} wykopuje: {1}" },
            { "msg_fetched", "{0} przynosi ci: {1}" },
            { "msg_fetched_bag", "{0} chowa aport do sakiewki (twój ekwipunek jest pełny)." },
            { "msg_courier_lair", "{0} doręcza paczkę do skrytki legowiska." },
            { "msg_courier_player", "{0} doręcza paczkę: {1}." },
            { "msg_courier_back", "{1} nie ma już w grze — {0} przynosi paczkę z powrotem." },
            { "msg_parcel", "Obok ciebie ląduje kruk z paczką od: {0}!" },
            { "msg_teleport_bag", "W sakwach: {0} są rzeczy, których nie da się przenieść przez portal." },
            { "msg_lastbreath", "{0} przyjmuje za ciebie śmiertelny cios!" },
            { "msg_unbroken", "{0} nie daje się powalić!" },
            { "msg_shield", "{0} łapie pocisk lecący w ciebie!" },
            { "free", "za darmo" },

            // Błędy komend i interfejsu
            { "err_not_adopted", "Nie masz tego towarzysza." },
            { "err_swap_cd", "Towarzysza możesz zmienić znów za {0} min." },
            { "err_ritual_not_yet", "Następny rytuał będzie możliwy na poziomie {0}." },
            { "err_missing", "Brakuje: {0}" },
            { "err_nothing_to_reset", "Brak talentów do zresetowania." },
            { "err_mailbox", "Nie udało się odczytać skrytki." },
            { "err_mailbox_full", "Skrytka legowiska jest za pełna na tę paczkę." },
            { "err_need_messenger", "Wymaga talentu Posłaniec bogów." },
            { "err_player_offline", "Nie ma w grze gracza o imieniu {0}." },
            { "err_need_raven", "Pocztę nosi tylko kruk." },
            { "err_raven_away", "Kruk jeszcze nie wrócił." },
            { "err_pouch_empty", "Sakiewka kruka jest pusta — najpierw coś do niej włóż." },
            { "err_not_teleportable", "Kruk nie zaniesie rzeczy, których nie da się przenieść przez portal." },
            { "err_no_lox", "Nie masz loxa." },
            { "err_lox_far", "Przyprowadź loxa do legowiska (albo wykup talent Juki w legowisku)." },
            { "err_bag_empty", "Juki są puste." },
            { "err_nowhere", "Brak miejsca w skrzyni legowiska (i w skrzyniach obok)." },
            { "err_not_here", "Twojego towarzysza nie ma teraz przy tobie." },
            { "err_no_favorite", "Nie masz jego ulubionego jedzenia." },
            { "err_mailbox_empty_or_full", "Skrytka jest pusta albo masz pełny ekwipunek." },
            { "tal_err", "Nie da się." },
            { "tal_maxed", "To już najwyższa ranga." },
            { "tal_no_points", "Brak wolnych punktów talentów." },
            { "tal_need_level", "Za niski poziom towarzysza na ten rząd." },
            { "tal_need_branch", "Najpierw wydaj więcej punktów w tej gałęzi." },
            { "lock_first_starter", "Pierwszy towarzysz musi być wilkiem, dzikiem albo krukiem." },
            { "lock_level", "Najpierw jeden z twoich towarzyszy musi osiągnąć poziom {0}." },
            { "lock_troll", "Najpierw pokonaj Starca." },
            { "lock_lox", "Najpierw pokonaj Kościoszlama." },

            // Panel (UI)
            { "ui_title", "Towarzysze" },
            { "sub_lair", "Przy legowisku — wszystkie działania dostępne" },
            { "sub_anywhere", "{0} · rytuały, zmiana i ocucenie wymagają legowiska" },
            { "tab_companion", "TOWARZYSZ" }, { "tab_talents", "TALENTY" }, { "tab_herd", "STADO" },
            { "btn_rename", "Zmień imię" }, { "ok_renamed", "Imię zapisane." },
            { "hdr_orders", "Rozkazy" },
            { "btn_bag", "Otwórz sakwy" },
            { "btn_feed", "Nakarm ulubionym jedzeniem" },
            { "hdr_post", "Poczta kruka" },
            { "btn_send_lair", "Wyślij sakiewkę do skrytki legowiska" },
            { "btn_send_player", "Wyślij graczowi" },
            { "ok_sent", "Kruk odlatuje." },
            { "hdr_lair", "Legowisko" },
            { "lair_only", "Te działania są dostępne przy legowisku." },
            { "btn_ritual", "Rytuał wzrostu" },
            { "btn_revive", "Ocuć" },
            { "revive_cost", "kosztuje 1 ulubione jedzenie" },
            { "btn_mail", "Odbierz skrytkę ({0} stosów)" },
            { "ok_mail", "Odebrano {0} stosów." },
            { "btn_unload", "Rozładuj juki loxa" },
            { "ok_unloaded", "Juki rozładowane." },
            { "no_companion_yet", "Nie masz jeszcze towarzysza. Otwórz zakładkę STADO i wybierz pierwszego." },
            { "btn_raise", "Naucz / podnieś talent" },
            { "ok_raised", "Talent podniesiony." }, { "ok_respec", "Talenty zresetowane — punkty znów są wolne." },
            { "btn_respec", "Resetuj talenty ({0})" },
            { "ui_level", "Poziom {0} / {1} · {2}" },
            { "ui_xp", "Doświadczenie {0} / {1}" },
            { "ui_xp_max", "Osiągnięto najwyższy poziom" },
            { "ui_gated", "wymaga rytuału w legowisku" },
            { "ui_bond", "Więź {0}/100 · {1} · doświadczenie ×{2}%" },
            { "ui_ko", "Omdlały — wróci za {0} s" },
            { "ui_hp", "Zdrowie {0} / {1}" },
            { "ui_not_here", "Nie ma go teraz przy tobie" },
            { "ui_mode", "Rozkaz: {0}" },
            { "ui_damage", "Obrażenia ciosu: {0}" },
            { "ui_bag", "Sakwy: {0} miejsc" },
            { "ui_points", "Wolne punkty talentów: {0}" },
            { "ui_kills", "Wspólnie pokonani wrogowie: {0} · przebyta droga: {1} km" },
            { "ui_fed", "Najedzony i zadowolony" },
            { "ui_favorite", "Ulubione jedzenie: {0}" },
            { "btn_skin", "Umaszczenie: {0}" },
            { "ritual_all_done", "Wszystkie rytuały dopełnione." },
            { "ritual_cost", "Ofiara: {0}" }, { "ritual_at", "Następny rytuał na poziomie {0}" },
            { "at_rank1", "(na 1. randze)" }, { "tal_req", "rząd wymaga poziomu {0} i {1} pkt w gałęzi" },
            { "tal_rank", "ranga {0}/{1}" },
            { "herd_active", "Aktywny: {0}, poziom {1}" }, { "herd_owned", "W legowisku: {0}, poziom {1}" },
            { "herd_available", "Można przygarnąć" },
            { "btn_active", "Aktywny" }, { "btn_choose", "Wybierz" }, { "btn_choose_first", "Wybierz" },
            { "btn_adopt", "Przygarnij" },
            { "ok_swapped", "{0} jest teraz twoim towarzyszem." }, { "ok_adopted", "{0} dołącza do ciebie!" },
            { "ok_revived", "{0} staje na nogi." },

            // Biomy
            { "biome_meadows", "Łąki" }, { "biome_blackforest", "Czarny Las" },
            { "biome_swamp", "Mokradła" }, { "biome_mountain", "Góry" },
            { "biome_plains", "Równiny" }, { "biome_mistlands", "Kraina Mgieł" },
            { "biome_ashlands", "Ziemie Popiołów" }, { "biome_deepnorth", "Daleka Północ" },
            { "biome_ocean", "Ocean" },

            // Gałęzie talentów
            { "br_wolf_0", "Kły" }, { "br_wolf_1", "Futro" }, { "br_wolf_2", "Wierność" },
            { "br_boar_0", "Ryjek" }, { "br_boar_1", "Gospodarz" }, { "br_boar_2", "Szarża" },
            { "br_raven_0", "Poczta" }, { "br_raven_1", "Aport" }, { "br_raven_2", "Skrzydła" },
            { "br_troll_0", "Drwal" }, { "br_troll_1", "Kamieniarz" }, { "br_troll_2", "Siłacz" },
            { "br_lox_0", "Juki" }, { "br_lox_1", "Szlak" }, { "br_lox_2", "Kolos" },

            // Talenty wilka
            { "t_w_jaws", "Mocne szczęki" },
            { "td_w_jaws", "Ugryzienia wilka zadają więcej obrażeń. Teraz {0}, na następnej randze {1}." },
            { "t_w_trip", "Podcięcie" },
            { "td_w_trip", "Szansa, że ugryzienie wytrąci wroga z równowagi (ogłuszenie). Teraz {0}, dalej {1}." },
            { "t_w_hunter", "Gniew obrońcy" },
            { "td_w_hunter", "Więcej obrażeń wobec wrogów, którzy atakują ciebie. Teraz {0}, dalej {1}." },
            { "t_w_fenrir", "Gniew Fenrira" },
            { "td_w_fenrir", "Co {0} następne ugryzienie wilka zadaje potrójne obrażenia i ogłusza." },
            { "t_w_coat", "Gęste futro" },
            { "td_w_coat", "Więcej zdrowia. Teraz {0}, dalej {1}." },
            { "t_w_lick", "Lizanie ran" },
            { "td_w_lick", "Poza walką wilk co sekundę odzyskuje zdrowie. Teraz {0}, dalej {1} maks. zdrowia na sekundę." },
            { "t_w_hide", "Twarda skóra" },
            { "td_w_hide", "Mniej otrzymywanych obrażeń. Teraz {0}, dalej {1}." },
            { "t_w_unbroken", "Nieugięty" },
            { "td_w_unbroken", "Raz na {0} wilk przeżywa śmiertelny cios z 30% zdrowia i przez 4 s otrzymuje o połowę mniej obrażeń." },
            { "t_w_taunt", "Prowokacja" },
            { "td_w_taunt", "Co {0} wrogowie w promieniu 8 m, którzy atakują ciebie, rzucają się na wilka (na następnej randze co {1})." },
            { "t_w_rescue", "Na ratunek" },
            { "td_w_rescue", "Gdy spadniesz poniżej 35% zdrowia, wilk rzuca się na napastnika: przez 10 s jest szybszy i zadaje więcej obrażeń. Teraz {0}, dalej {1}." },
            { "t_w_steel", "Stalowe szczęki" },
            { "td_w_steel", "Więcej obrażeń wobec ogłuszonych wrogów. Teraz {0}, dalej {1}." },
            { "t_w_lastbreath", "Wierny do końca" },
            { "td_w_lastbreath", "Raz na {0}: gdy cios miałby cię zabić, a wilk jest w promieniu 20 m, wilk przyjmuje go za ciebie i mdleje." },

            // Talenty dzika
            { "t_b_forage", "Węszenie" },
            { "td_b_forage", "W trybie Praca dzik sam zrywa dzikie rośliny, zbiera gałęzie, kamienie i krzemień wokół ciebie. Promień teraz {0} (bez talentu 10 m), dalej {1}." },
            { "t_b_dig", "Rycie" },
            { "td_b_dig", "Co {0} dzik wykopuje z ziemi drobne znalezisko (monety, bursztyn, krzemień… zależnie od biomu). Na następnej randze co {1}." },
            { "t_b_pouch", "Sakwy dzika" },
            { "td_b_pouch", "Każda ranga to rząd sakw więcej (4 miejsca). Teraz +{0}, dalej +{1}." },
            { "t_b_truffle", "Złota trufla" },
            { "td_b_truffle", "Rzadkie znaleziska trafiają się znacznie częściej, a raz dziennie pierwsze kopanie to wielka wygrana (monety oraz perła bursztynowa albo rubin)." },
            { "t_b_harvest", "Żniwa" },
            { "td_b_harvest", "W trybie Praca dzik zbiera dojrzałe plony z twoich pól. Promień teraz {0}, dalej {1}." },
            { "t_b_replant", "Ponowny siew" },
            { "td_b_replant", "Szansa, że dzik zasieje zebrany plon na nowo nasionem ze swoich sakw. Teraz {0}, dalej {1}." },
            { "t_b_pantry", "Spiżarnia" },
            { "td_b_pantry", "Gdy sakwy są pełne, dzik opróżnia je do skrzyni, którą możesz otworzyć, w promieniu {0} (dalej {1}) — najchętniej do tej, w której już leżą te same rzeczy." },
            { "t_b_keeper", "Włodarz" },
            { "td_b_keeper", "Na rozkaz Zostań dzik dogląda wszystkiego wokół tego miejsca — zbiera rośliny i plony w podwójnym promieniu." },
            { "t_b_charge", "Szarża" },
            { "td_b_charge", "Więcej obrażeń, a pierwszy cios w każdego nowego wroga go odrzuca. Teraz {0}, dalej {1}." },
            { "t_b_thick", "Gruba skóra" },
            { "td_b_thick", "Więcej zdrowia. Teraz {0}, dalej {1}." },
            { "t_b_mud", "Błotna kąpiel" },
            { "td_b_mud", "W deszczu i na Mokradłach: mniej otrzymywanych obrażeń ({0}, dalej {1}) i powolna regeneracja." },
            { "t_b_frenzy", "Dziki szał" },
            { "td_b_frenzy", "Poniżej 30% zdrowia dzik wpada w furię: +50% obrażeń i +30% szybkości przez 10 s (raz na {0})." },

            // Talenty kruka
            { "t_r_pouch", "Sakiewka" },
            { "td_r_pouch", "Każda ranga to rząd więcej w sakiewce kruka (4 miejsca). Teraz +{0}, dalej +{1}." },
            { "t_r_courier", "Rącze skrzydła" },
            { "td_r_courier", "Loty z pocztą są szybsze. Teraz o {0} krótsze, dalej o {1}." },
            { "t_r_messenger", "Posłaniec bogów" },
            { "td_r_messenger", "Kruk zaniesie sakiewkę innemu graczowi, który jest w grze — gdziekolwiek na świecie." },
            { "t_r_twins", "Hugin i Munin" },
            { "td_r_twins", "Z pocztą leci drugi kruk — twój zostaje przy tobie." },
            { "t_r_fetch", "Aport" },
            { "td_r_fetch", "Spójrz na przedmiot na ziemi i naciśnij klawisz rozkazu — kruk go przyniesie. Zasięg teraz {0} (bez talentu 15 m), dalej {1}." },
            { "t_r_talons", "Mocne szpony" },
            { "td_r_talons", "Ile kruk uniesie naraz: 10 → 30 → 60 → cały stos. Ranga teraz {0}, dalej {1}." },
            { "t_r_arrows", "Zbieracz strzał" },
            { "td_r_arrows", "Kruk zbiera strzały i bełty leżące wokół ciebie i je przynosi. Promień teraz {0}, dalej {1}." },
            { "t_r_catch", "Łapacz" },
            { "td_r_catch", "Gdy masz pełny ekwipunek, kruk łapie do sakiewki przedmioty leżące tuż obok ciebie." },
            { "t_r_harass", "Nękanie" },
            { "td_r_harass", "Co 6 s kruk pikuje na wroga, który cię atakuje, zadając {0} obrażeń kłutych (dalej {1}), rosnących z poziomem." },
            { "t_r_warn", "Ostrzegawczy krzyk" },
            { "td_r_warn", "Kruk krzyczy, gdy wróg atakuje cię od tyłu w promieniu {0} (dalej {1})." },
            { "t_r_distract", "Odwrócenie uwagi" },
            { "td_r_distract", "Co {0} kruk przerywa atak wroga, który cię atakuje (ogłuszenie). Na następnej randze co {1}." },
            { "t_r_shield", "Skrzydlata tarcza" },
            { "td_r_shield", "Raz na {0} kruk łapie pocisk, który miał cię trafić." },

            // Talenty trolla
            { "t_t_axe", "Ciężka pięść" },
            { "td_t_axe", "Mocniejsze rąbanie. Teraz {0}, dalej {1}." },
            { "t_t_tier", "Twarde pięści" },
            { "td_t_tier", "Troll ścina twardsze drzewa (dęby, prastare drzewa i dalej). Teraz +{0}, dalej +{1} poziomu narzędzia." },
            { "t_t_split", "Rozłupywacz" },
            { "td_t_split", "Ranga 1: rąbie też powalone kłody. Ranga 2: także połówki. Ranga 3: także pniaki. Teraz {0}, dalej {1}." },
            { "t_t_sapling", "Leśnik" },
            { "td_t_sapling", "Tam, gdzie troll zetnie drzewo, sadzi nową sadzonkę (potrzebuje pasującego nasiona albo szyszki w sakwach)." },
            { "t_t_pick", "Kruszenie" },
            { "td_t_pick", "Mocniejsze kruszenie skał. Teraz {0}, dalej {1}." },
            { "t_t_knuckles", "Twarde kłykcie" },
            { "td_t_knuckles", "Bez talentu troll kruszy tylko miękkie skały; każda ranga pozwala rozbijać twardsze skały i złoża. Teraz +{0}, dalej +{1} poziomu." },
            { "t_t_haul", "Tragarz" },
            { "td_t_haul", "Gdy drzewo padnie albo skała pęknie, troll zbiera drewno, kamień, rudę i nasiona do sakw; +1 rząd na rangę. Teraz +{0}, dalej +{1}." },
            { "t_t_tireless", "Niestrudzony" },
            { "td_t_tireless", "Koniec z przerwami na odpoczynek, a praca jest o {0} szybsza." },
            { "t_t_stone", "Kamienna skóra" },
            { "td_t_stone", "Więcej zdrowia. Teraz {0}, dalej {1}." },
            { "t_t_slam", "Grzmotnięcie" },
            { "td_t_slam", "Więcej obrażeń w walce. Teraz {0}, dalej {1}." },
            { "t_t_regen", "Trollowa krew" },
            { "td_t_regen", "Stała regeneracja. Teraz {0}, dalej {1} maks. zdrowia na sekundę." },
            { "t_t_guardian", "Strażnik obozu" },
            { "td_t_guardian", "Na rozkaz Zostań troll pilnuje 20 m wokół tego miejsca i zadaje tam o {0} więcej obrażeń." },

            // Talenty loxa
            { "t_l_packs", "Pojemne juki" },
            { "td_l_packs", "Każda ranga to rząd juków więcej (4 miejsca). Teraz +{0}, dalej +{1}." },
            { "t_l_light", "Wyważony ładunek" },
            { "td_l_light", "Objuczony lox mniej zwalnia. Teraz o {0} mniej, dalej o {1}." },
            { "t_l_sort", "Sortowanie" },
            { "td_l_sort", "Rozładunek w legowisku najpierw odkłada rzeczy do skrzyń w promieniu {0} (dalej {1}), w których już leżą te same rzeczy." },
            { "t_l_bottomless", "Bezdenne juki" },
            { "td_l_bottomless", "Dwa rzędy juków więcej (8 miejsc)." },
            { "t_l_stride", "Długi krok" },
            { "td_l_stride", "Szybszy ruch. Teraz {0}, dalej {1}." },
            { "t_l_sure", "Pewny krok" },
            { "td_l_sure", "Lox szybciej cię dogania, gdy zostanie w tyle: już z {0} (dalej {1}) zamiast zwykłej odległości." },
            { "t_l_calm", "Łagodny olbrzym" },
            { "td_l_calm", "Wrogowie często tracą zainteresowanie loxem. Teraz {0}, dalej {1}." },
            { "t_l_lairbag", "Juki w domu" },
            { "td_l_lairbag", "Juki loxa można rozładować w legowisku, nawet gdy loxa nie ma przy tobie." },
            { "t_l_hide", "Gruba skóra" },
            { "td_l_hide", "Więcej zdrowia. Teraz {0}, dalej {1}." },
            { "t_l_stomp", "Tupnięcie" },
            { "td_l_stomp", "Gdy blisko są dwaj wrogowie albo więcej, lox tupie: {0} obrażeń obuchowych (dalej {1}), rosnących z poziomem, i odrzut. Co 20 s." },
            { "t_l_wall", "Żywy mur" },
            { "td_l_wall", "Mniej otrzymywanych obrażeń. Teraz {0}, dalej {1}." },
            { "t_l_bulwark", "Bastion" },
            { "td_l_bulwark", "Gdy ktoś cię atakuje, lox ściąga na siebie wszystkich wrogów w promieniu 10 m i przez 6 s otrzymuje o połowę mniej obrażeń (raz na {0})." }
        };

        /// <summary>
        /// True when Polish text should be shown. The config setting is checked first, and the
        /// game's own language is used only when the setting names neither language. No result is
        /// stored, so each call to T pays for this check again. In return, switching languages at
        /// runtime needs no reset step.
        /// </summary>
        public static bool IsPolish
        {
            // The explicit config choices come before the game's language, so a player can force
            // either language whatever the game is set to.
            get
            {
                // When the config entry object is null, the literal 0 converts to the enum's zero
                // value. Whether the result is then Polish, English or the automatic path depends
                // on which member that zero value is. For example, if it matches neither Polish
                // nor English, the check falls through to the game language on the last line of
                // the getter.
                CompanionLanguage c = Plugin.Language != null ? Plugin.Language.Value : 0;
                // A forced Polish setting wins outright: Pl is consulted even if the game itself
                // runs in English.
                if (c == CompanionLanguage.Polish) return true;
                // A forced English setting wins outright: Raw then never looks at the Polish
                // table, even when the game is in Polish.
                if (c == CompanionLanguage.English) return false;
                // The automatic path. The && short-circuits, so GetSelectedLanguage is never
                // called while Localization.instance is null, and that case counts as English. The
                // comparison is an exact, case-sensitive string match against "Polish". Any other
                // language the game reports, including ones with no table here, therefore gets
                // English text.
                return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Polish";
            }
        }

        /// <summary>
        /// Reports the active table as a code built from the same IsPolish decision. Only two
        /// values are possible: "pl" or "en".
        /// </summary>
        public static string LangCode
        {
            // Every branch other than Polish, including a game language with no table of its own,
            // maps to "en".
            get { return IsPolish ? "pl" : "en"; }
        }

        /// <summary>
        /// Looks up one key in a chosen language without formatting. Because the language is a
        /// parameter, a caller can fetch either table's text whatever the current setting is.
        /// Placeholders come back untouched, for example Raw("msg_levelup", false) returns "{0}
        /// reached level {1}! +1 talent point". The result is never null: a key found in neither
        /// table is returned as is, so Raw("no_such_key", true) gives "no_such_key". A null key
        /// makes Dictionary.TryGetValue throw ArgumentNullException, so callers must pass a real
        /// string.
        /// </summary>
        public static string Raw(string key, bool pl)
        {
            // Shared out-variable for both lookups: each TryGetValue overwrites it, and its value
            // is used only when that lookup succeeded.
            string v;
            // The Polish table is tried only when pl is true, because && stops before TryGetValue
            // otherwise. For example, Raw("free", true) returns "za darmo" here, while Raw("free",
            // false) skips this line and gets "free" from the English table on the next.
            if (pl && Pl.TryGetValue(key, out v)) return v;
            // Second step for Polish requests, and the first step for English ones. A key missing
            // from the Polish table, but present here, is shown in English.
            if (En.TryGetValue(key, out v)) return v;
            // Neither table has the key, so the key text itself is returned. It stands out on
            // screen, and it still formats harmlessly in T because key names contain no braces.
            return key;
        }

        /// <summary>
        /// Main entry point: the text in the active language, with arguments substituted into {0},
        /// {1} and so on. For example, T("msg_levelup", "Rex", 5) in English mode gives "Rex
        /// reached level 5! +1 talent point". In Polish mode it gives "Rex osiąga poziom 5! +1
        /// punkt talentu". Arguments are placed by index, so T("msg_courier_back", "Raven",
        /// "Bjorn") gives "Bjorn is gone — Raven brought the parcel back." Nothing here throws for
        /// a missing key or a bad format string, but a null key still throws inside Raw.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // IsPolish is read once per call, so a single call never mixes tables, even if the
            // setting changes while it runs.
            string text = Raw(key, IsPolish);
            // With no arguments, the text is returned exactly as stored, and any {n} stays
            // visible. Passing a lone null for params gives a null array rather than an array
            // holding null, so T(key, null) also ends here.
            if (args == null || args.Length == 0) return text;
            // string.Format ignores extra arguments but throws FormatException when a placeholder
            // index has no matching argument or a brace is unbalanced. For example, T("ui_level",
            // 3) fails on {1} and returns "Level {0} / {1} · {2}" unformatted. A literal brace in
            // a table entry has to be doubled ({{ or }}) to survive formatting. The bare catch
            // also takes any exception thrown while an argument is converted to text, and returns
            // the unformatted string then too.
            try { return string.Format(text, args); }
            catch { return text; }
        }
    }
}
