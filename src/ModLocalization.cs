/*
 * Holds the mod's English text for the minimap grave marker, the messages shown while moving the
 * companion panel, the companions' spoken lines and their idle chatter, and gives each one out by
 * key through Loc.
 */
using System.Collections.Generic;

namespace Companions
{
    /// <summary>The words of the companions of the other version (English).</summary>
    public static class ModLocalization
    {
        /// <summary>
        /// Built with the default comparer, so keys match case-sensitively and "HC_idle_chat_1"
        /// misses. Loc tests for null before TryGetValue because the dictionary throws on a null
        /// key, so Loc(null) returns null. There is one table, so every key resolves either to
        /// English or to itself.
        /// </summary>
        private static readonly Dictionary<string, string> s_en = new Dictionary<string, string>
        {
            ["hc_minimap_grave"] = "grave",
            ["hc_msg_reposition_on"] = "Drag the companion panel to move it, F7 to finish",
            ["hc_msg_reposition_off"] = "Companion panel position saved",
            ["hc_speech_broke_axe"] = "My axe broke!",
            ["hc_speech_broke_pickaxe"] = "My pickaxe broke!",
            ["hc_speech_broke_tool"] = "My tool broke!",
            ["hc_speech_need_axe"] = "I need an axe for this.",
            ["hc_speech_need_pickaxe"] = "I need a pickaxe for this.",
            ["hc_speech_need_arrows"] = "I'm out of arrows.",
            ["hc_speech_overweight"] = "I can't carry any more.",
            ["hc_speech_unload"] = "Let me empty my bags first.",
            ["hc_speech_plenty_wood"] = "We have plenty of wood.",
            ["hc_speech_plenty_stone"] = "We have plenty of stone.",
            ["hc_speech_plenty_ore"] = "We have plenty of ore.",
            ["hc_speech_cook_cooking"] = "Something's cooking.",
            ["hc_speech_cook_fermenter"] = "Filling the fermenter.",
            ["hc_speech_cook_tapping"] = "The mead is ready.",
            ["hc_speech_cook_storing"] = "Putting the food away.",
            ["hc_speech_homestead_refuel"] = "The fire needs feeding.",
            ["hc_speech_homestead_stoked"] = "That fire will last.",
            ["hc_speech_homestead_repair"] = "That needs mending.",
            ["hc_speech_homestead_repaired"] = "Good as new.",
            ["hc_speech_homestead_tidy"] = "Time to tidy up.",
            ["hc_speech_homestead_tidied"] = "All tidy.",
            ["hc_speech_upkeep_nothing"] = "Nothing needs doing here.",
            ["hc_idle_chat_1"] = "Quiet day.",
            ["hc_idle_chat_2"] = "Could use a mead.",
            ["hc_idle_chat_3"] = "Heard a troll last night.",
            ["hc_idle_chat_4"] = "The fire's warm.",
            ["hc_idle_chat_5"] = "Odin watches.",
            ["hc_idle_chat_6"] = "Nice weather for it.",
        };

        /// <summary>The text of a key; an unknown key comes back as it is.</summary>
        public static string Loc(string key) => key != null && s_en.TryGetValue(key, out string text) ? text : key;
    }
}
