using System;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Companions.Tests
{
    /// <summary>Starts the game with the mod as the example does, and runs player actions.</summary>
    internal sealed class TestWorld : IDisposable
    {
        public readonly Host Host = new Host { Echo = false };

        public TestWorld(params string[] actions)
        {
            // Each test starts with the default settings.
            if (System.IO.Directory.Exists(BepInEx.Paths.ConfigPath)) System.IO.Directory.Delete(BepInEx.Paths.ConfigPath, true);
            Host.Start();
            Do(actions);
        }

        public Player Player => Host.Player;

        /// <summary>Runs the actions and returns what they printed.</summary>
        public string Do(params string[] actions)
        {
            int from = Host.Output.Count;
            foreach (string a in actions) Host.Do(a);
            return string.Join("\n", Host.Output.Skip(from));
        }

        public string All => string.Join("\n", Host.Output);

        /// <summary>The action that turns the player toward a spot on the ground.</summary>
        public static string Look(UnityEngine.Vector3 at) => System.FormattableString.Invariant($"look {at.x} {at.z}");

        public void Dispose() => Host.Stop();
    }
}
