// Stand-in for R2API (a working replacement): LanguageAPI keeps the texts that the game's
// Language returns, and RecalculateStatsAPI's handlers feed CharacterBody.RecalculateStats.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        /// <summary>What the handlers add to a body's stats, read by CharacterBody.RecalculateStats.</summary>
        public class StatHookEventArgs
        {
            public float critAdd;
            public float damageMultAdd;
            public float moveSpeedMultAdd;
            public float baseHealthAdd;
        }

        /// <summary>A field, not an event, so the host can clear it between starts.</summary>
        public static StatHookEventHandler GetStatCoefficients;
    }
}
