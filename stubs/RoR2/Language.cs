/*
 * Stand-in for the game's text: two languages of tokens and texts, the current one, and the event
 * raised when the player switches language. A token with no text gives the token itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings;

        public static Language currentLanguage { get; private set; }
        public static event Action onCurrentLanguageChanged;

        private Language(Dictionary<string, string> strings) => this.strings = strings;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetString(string token) => currentLanguage == null ? token : currentLanguage.Get(token);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetString(string token, string language) =>
            languages.TryGetValue(language, out var found) ? found.Get(token) : token;

        public void SetStringByToken(string token, string text) => strings[token] = text;

        /// <summary>The player's switch of language.</summary>
        public static void SetCurrentLanguage(string language)
        {
            currentLanguage = languages[language];
            onCurrentLanguageChanged?.Invoke();
        }

        private string Get(string token) => strings.TryGetValue(token, out var text) ? text : token;

        /// <summary>
        /// In this stub the languages and their texts are written into the code, two languages with
        /// five tokens each, and English is made current at once. The game instead reads its
        /// languages from its language files.
        /// </summary>
        internal static void Init()
        {
            languages["en"] = new Language(new Dictionary<string, string>
            {
                ["KEYWORD_AGILE"] = "<style=cKeywordName>Agile</style><style=cSub>The skill can be used while sprinting.</style>",
                ["FALSESON_STAKES_DESCRIPTION"] = "Inflict <style=cIsLunar>Lunar Ruin</style>. Throw three stakes for <style=cIsDamage>3x300% damage</style>.",
                ["FALSESON_SPIKES_DESCRIPTION"] = "Throw a spike that bursts for <style=cIsDamage>500% damage</style>.",
                ["FALSESON_LASER_DESCRIPTION"] = "Charge, then fire a beam for <style=cIsDamage>1200% damage</style> per second. Proc coefficient: 0.45.",
                ["FALSESON_LASERBURST_DESCRIPTION"] = "Spend <style=cIsUtility>Growth</style>. Fire short beams for <style=cIsDamage>800% damage</style>."
            });
            languages["de"] = new Language(new Dictionary<string, string>
            {
                ["KEYWORD_AGILE"] = "<style=cKeywordName>Agil</style><style=cSub>Die Fertigkeit kann im Sprint benutzt werden.</style>",
                ["FALSESON_STAKES_DESCRIPTION"] = "Verursacht <style=cIsLunar>Lunar Ruin</style>. Wirft drei Pfähle für <style=cIsDamage>3x300% Schaden</style>.",
                ["FALSESON_SPIKES_DESCRIPTION"] = "Wirft einen Dorn, der für <style=cIsDamage>500% Schaden</style> platzt.",
                ["FALSESON_LASER_DESCRIPTION"] = "Lädt auf und feuert einen Strahl für <style=cIsDamage>1200% Schaden</style> pro Sekunde. Proc-Koeffizient: 0.45.",
                ["FALSESON_LASERBURST_DESCRIPTION"] = "Verbraucht <style=cIsUtility>Growth</style>. Feuert kurze Strahlen für <style=cIsDamage>800% Schaden</style>."
            });
            currentLanguage = languages["en"];
        }
    }
}
