/*
 * Holds one player's companions keyed by species, plus the species that is out, its mode, a swap
 * cooldown and a mailbox string, and turns all of it into a single Base64 string and back. Save
 * writes a version number, the header fields, a pet count, then each pet's fields in a fixed
 * order, and the mailbox last. Load reads the same slots in the same order, so any field added to
 * one must be added to the other at the same position. Pets whose species is unknown are dropped
 * on load, and Active is cleared if it names one of them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Extensions;

namespace Companions
{
    /// <summary>
    /// The companions you keep: who they are, how they're doing, what they've learned.
    /// Serialised to a single string stored under <see cref="Key"/>.
    /// </summary>
    internal class Roster
    {
        public const string Key = "Valteren.Companions";
        /// <summary>
        /// Written first by Save; Load rejects values below 1 but reads any higher value with this
        /// same layout.
        /// </summary>
        const int Version = 1;

        /// <summary>species → record</summary>
        public readonly Dictionary<string, PetData> Pets = new Dictionary<string, PetData>();
        /// <summary>"" = none out.</summary>
        public string Active = "";
        public Mode Mode = Mode.Follow;
        /// <summary>UTC ticks after which another call-out is allowed.</summary>
        public long SwapCooldown;
        /// <summary>
        /// Stored after all pet records, so it is only restored when every pet before it parsed.
        /// </summary>
        public string Mailbox = "";

        /// <summary>
        /// Null both when nothing is out and when Active names a species with no record.
        /// </summary>
        public PetData ActivePet => Active.Length > 0 && Pets.TryGetValue(Active, out var p) ? p : null;

        public bool Has(string species) => Pets.ContainsKey(species);

        public string Save()
        {
            var z = new ZPackage();
            z.Write(Version);
            // Null strings are written as empty so every string slot the reader expects is
            // present.
            z.Write(Active ?? "");
            z.Write((int)Mode);
            z.Write(SwapCooldown);
            z.Write(Pets.Count);
            // Record order follows dictionary enumeration, which is harmless because each record
            // carries its own species key.
            foreach (var p in Pets.Values)
            {
                z.Write(p.Species);
                z.Write(p.Name ?? "");
                z.Write(p.Level);
                z.Write(p.Xp);
                z.Write(p.Bond);
                z.Write(p.Rituals);
                z.Write(p.Skin);
                z.Write(p.Bag ?? "");
                z.Write(p.KoUntil);
                z.Write(p.FedUntil);
                z.Write(p.PetCooldown);
                z.Write(p.NextDig);
                z.Write(p.LastTruffleDay);
                z.Write(p.Adopted);
                z.Write(p.Kills);
                z.Write(p.Travelled);
                z.Write(p.Unlocked ?? "");
                // Talents are flattened to one string here and parsed back with
                // PetData.ParseTalents in Load.
                z.Write(p.TalentString());
            }
            z.Write(Mailbox ?? "");
            return z.GetBase64();
        }

        public static Roster Load(string s)
        {
            var r = new Roster();
            // Null or empty input yields a fresh roster (nothing out, Follow mode) with LoadFailed
            // left false.
            if (string.IsNullOrEmpty(s)) return r;
            try
            {
                var z = new ZPackage(s);
                int v = z.ReadInt();
                // A version of 0 or less returns the empty roster without marking a failure.
                if (v < 1) return r;
                r.Active = z.ReadString();
                r.Mode = (Mode)z.ReadInt();
                r.SwapCooldown = z.ReadLong();
                int n = z.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    var p = new PetData();
                    p.Species = z.ReadString();
                    p.Name = z.ReadString();
                    p.Level = z.ReadInt();
                    p.Xp = z.ReadSingle();
                    p.Bond = z.ReadSingle();
                    p.Rituals = z.ReadInt();
                    p.Skin = z.ReadInt();
                    p.Bag = z.ReadString();
                    p.KoUntil = z.ReadLong();
                    p.FedUntil = z.ReadLong();
                    p.PetCooldown = z.ReadLong();
                    p.NextDig = z.ReadLong();
                    p.LastTruffleDay = z.ReadLong();
                    p.Adopted = z.ReadLong();
                    p.Kills = z.ReadInt();
                    p.Travelled = z.ReadSingle();
                    p.Unlocked = z.ReadString();
                    // Parsed ranks are copied into the record's existing Talents dictionary one by
                    // one.
                    foreach (var kv in PetData.ParseTalents(z.ReadString()))
                        p.Talents[kv.Key] = kv.Value;
                    // A record of an unknown species is still read in full, keeping the stream
                    // aligned, then discarded; a repeated species overwrites the earlier record.
                    if (Species.Get(p.Species) != null) r.Pets[p.Species] = p;
                }
                r.Mailbox = z.ReadString();
                // Runs only after a full parse, so an exception earlier skips this check.
                if (r.Active.Length > 0 && !r.Pets.ContainsKey(r.Active)) r.Active = "";
            }
            catch (Exception e)
            {
                // Keep whatever parsed, flag the failure and say so.
                r.LoadFailed = true;
                Plugin.Log.LogWarning("Companion data could not be read (a backup is kept in the character): " + e.Message);
            }
            return r;
        }

        /// <summary>
        /// Set only in the catch of Load; a fresh or empty roster leaves it false.
        /// </summary>
        public bool LoadFailed;
    }

    /// <summary>
    /// Turret to Patrol take 11 to 14 implicitly and Tend is set to 16, so 15 has no name; None
    /// shares 0 with Follow.
    /// </summary>
    internal enum Mode
    {
        Follow,
        Stay,
        Work,
        // The action modes of a companion of the other version (CompanionSetup.ActionModeHash),
        // where 0 is no job.
        None = 0,
        Talk = 10,
        Turret,
        Home,
        Guard,
        Patrol,
        Tend = 16
    }

    internal enum Role
    {
        Combat,
        Forage,
        Carry,
        Gather,
        Messenger
    }
}
