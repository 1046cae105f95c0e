/*
 * Implements the "pet" console command, whose first argument picks a subcommand and defaults to
 * info. The words window, info, call and lines are open to every player and return at once. Every
 * other word must pass an admin-or-server check before its second argument is parsed as a number.
 * The admin subcommands change the active companion's PetData or the roster through Manager and
 * save. An unknown word prints the help text.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Companions
{
    internal class PetCommand : ConsoleCommand
    {
        public override string Name => "pet";

        public override string Help => "Companions: window | info | call | lines | (admin) xp <n> | level <n> | ritual | bond <n> | adopt <species> | reset";

        public override List<string> CommandOptionList()
        {
            return new List<string> { "window", "info", "call", "lines", "xp", "level", "ritual", "bond", "adopt", "reset" };
        }

        public override void Run(string[] args)
        {
            Console console = Console.instance;
            // Lowercasing lets "XP" and "xp" match the same case.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "info";
            // Null when no companion is active, so info and each admin branch that reads it checks
            // for null first.
            PetData d = Manager.Active;

            switch (sub)
            {
                case "window":
                    // Opens the window with the nearest lair within 6 units of the local player,
                    // or with null when there is no local player.
                    CompanionUI.Open(Player.m_localPlayer != null ? Lair.Nearest(Player.m_localPlayer.transform.position, 6f) : null);
                    return;
                case "info":
                    if (d == null) { console.Print("No companion. Ctrl+U to choose one."); return; }
                    console.Print($"{Manager.PetNameOf(d)} ({d.Species}) level {d.Level}, xp {Mathf.FloorToInt(d.Xp)}/{Species.XpToNext(d.Level)}, bond {Mathf.RoundToInt(d.Bond)}, rituals {d.Rituals}, talents {d.TalentString()}, spawned {Manager.Pet != null}");
                    return;
                case "call":
                    // Follow mode is set even when no pet is spawned, and the warp runs only when
                    // both the pet and the player exist.
                    Manager.SetMode(Mode.Follow);
                    if (Manager.Pet != null && Player.m_localPlayer != null)
                    {
                        Manager.WarpNear(Manager.Pet, Player.m_localPlayer);
                    }
                    return;
                case "lines":
                    Lines.Reload();
                    console.Print("Companion lines reloaded (" + Lines.SectionCount + " sections).");
                    return;
            }

            // Passes if Jotunn reports the player as admin or if this instance is the server, so a
            // host can run these subcommands without admin rights.
            if (!SynchronizationManager.Instance.PlayerIsAdmin && !(ZNet.instance != null && ZNet.instance.IsServer()))
            {
                console.Print("Admins only.");
                return;
            }

            // A missing or non-numeric argument leaves value at 0, because a failed TryParse also
            // outputs 0; for example, "pet level abc" clamps to level 1.
            int value = 0;
            if (args.Length > 1)
            {
                int.TryParse(args[1], out value);
            }

            switch (sub)
            {
                case "xp":
                    if (Manager.Pet == null) { console.Print("Summon your companion first."); return; }
                    Manager.AddXp(Manager.Pet, value, "admin");
                    return;
                case "level":
                    if (d == null) { return; }
                    // Level is clamped to 1–30, and XP restarts at zero for the new level.
                    d.Level = Mathf.Clamp(value, 1, 30);
                    d.Xp = 0f;
                    // Rituals are only raised, never lowered: level 25 needs (25-1)/10 = 2; level
                    // 30 gives 29/10 + 1 = 3, capped at 3.
                    if (d.Rituals < (d.Level - 1) / 10)
                    {
                        d.Rituals = Math.Min(3, (d.Level - 1) / 10 + (d.Level >= 30 ? 1 : 0));
                    }
                    // One talent is removed per loop, the first key enumerated, until PointsFree
                    // is no longer negative or no talents remain. A copy of the keys is enumerated
                    // so that removing from the dictionary does not break the enumeration.
                    while (d.PointsFree < 0 && d.Talents.Count > 0)
                    {
                        foreach (string name in new List<string>(d.Talents.Keys))
                        {
                            d.Talents.Remove(name);
                            break;
                        }
                    }
                    // The pet's network data is updated only when it is spawned, but the save
                    // always happens.
                    if (Manager.Pet != null) { Manager.PushToZdo(Manager.Pet, d); }
                    Manager.SaveNow();
                    return;
                case "ritual":
                    if (d == null) { return; }
                    // Each call adds one ritual, up to a cap of 3.
                    d.Rituals = Math.Min(3, d.Rituals + 1);
                    Manager.SaveNow();
                    return;
                case "bond":
                    if (d == null) { return; }
                    // Passes the difference so that bond moves to the typed value: with bond 40
                    // and "bond 75", the change is +35.
                    Manager.ChangeBond(d, value - d.Bond);
                    return;
                case "adopt":
                    string want = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                    if (Species.Get(want) == null)
                    {
                        console.Print("Species: wolf, boar, raven, troll, lox");
                        return;
                    }
                    // An existing roster entry keeps its progress, and only a new species starts
                    // with bond 50.
                    if (!Manager.Roster.Has(want))
                    {
                        Manager.Roster.Pets[want] = new PetData { Species = want, Bond = 50f };
                    }
                    // A null result from Swap is reported as success; any other string is printed
                    // as the message.
                    console.Print(Manager.Swap(want) ?? ("Active companion: " + want));
                    return;
                case "reset":
                    // Despawns the pet before clearing the roster and the active id, then saves
                    // the empty state.
                    Manager.Despawn();
                    Manager.Roster.Pets.Clear();
                    Manager.Roster.Active = "";
                    Manager.SaveNow();
                    console.Print("All companions of this character removed.");
                    return;
            }

            // Only reached by an admin or the server; other players get "Admins only." for unknown
            // words instead.
            console.Print(Help);
        }
    }
}
