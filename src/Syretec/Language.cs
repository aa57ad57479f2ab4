using System;

using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Mapping helpers for the game's supported languages.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// Language used whenever nothing else matches.
        /// </summary>
        public const LanguageCode Default = LanguageCode.En;

        /// <summary>
        /// The languages the game supports.
        /// </summary>
        public static readonly LanguageCode[] SupportedLanguages = new LanguageCode[]
        {
            LanguageCode.En,
            LanguageCode.Ru,
            LanguageCode.Es,
            LanguageCode.PtBr,
            LanguageCode.De,
            LanguageCode.Fr,
            LanguageCode.Tr,
            LanguageCode.Pl,
            LanguageCode.It,
            LanguageCode.ZhCn,
            LanguageCode.Ko,
            LanguageCode.Ja,
        };

        /// <summary>
        /// Maps Unity's <see cref="SystemLanguage"/> enum (what
        /// <see cref="Application.systemLanguage"/> returns) to this codebase's
        /// own <see cref="LanguageCode"/>; unsupported/unmapped languages return
        /// <see langword="null"/> (the caller should fall back to <see cref="Default"/>).
        /// </summary>
        public static LanguageCode? FromSystemLanguage(SystemLanguage sysLang)
        {
            // Both Chinese and ChineseSimplified map to ZhCn, so a generic Chinese system setting
            // still picks the simplified build.
            LanguageCode? mapped = sysLang switch
            {
                SystemLanguage.English => LanguageCode.En,
                SystemLanguage.Russian => LanguageCode.Ru,
                SystemLanguage.Spanish => LanguageCode.Es,
                SystemLanguage.Portuguese => LanguageCode.PtBr,
                SystemLanguage.German => LanguageCode.De,
                SystemLanguage.Korean => LanguageCode.Ko,
                SystemLanguage.French => LanguageCode.Fr,
                SystemLanguage.Japanese => LanguageCode.Ja,
                SystemLanguage.Turkish => LanguageCode.Tr,
                SystemLanguage.Polish => LanguageCode.Pl,
                SystemLanguage.Italian => LanguageCode.It,
                SystemLanguage.Chinese or SystemLanguage.ChineseSimplified => LanguageCode.ZhCn,

                _ => null
            };

            // The switch can map to a language not listed in SupportedLanguages; removing an entry
            // from that array makes this return null for it instead of an unsupported code.
            if (mapped.HasValue && Array.IndexOf(SupportedLanguages, mapped.Value) < 0)
            {
                return null;
            }
            return mapped;
        }

        /// <summary>
        /// Converts to the lowercase code string (e.g. <c>"pt-br"</c>);
        /// unknown values give the code of <see cref="Default"/>.
        /// </summary>
        public static string ToCode(this LanguageCode lang)
        {
            // The fallback recurses into Default, so Default must always have its own arm here or
            // this never terminates.
            return lang switch
            {
                LanguageCode.En => "en",
                LanguageCode.ZhCn => "zh-cn",
                LanguageCode.Ru => "ru",
                LanguageCode.Es => "es",
                LanguageCode.PtBr => "pt-br",
                LanguageCode.De => "de",
                LanguageCode.Ko => "ko",
                LanguageCode.Fr => "fr",
                LanguageCode.Ja => "ja",
                LanguageCode.Tr => "tr",
                LanguageCode.Pl => "pl",
                LanguageCode.It => "it",
                _ => Default.ToCode(),
            };
        }

        /// <summary>
        /// Display name shown to the player in the settings UI, written in the
        /// language itself (standard practice for language-picker dropdowns) so
        /// it's recognizable regardless of which language is currently active.
        /// </summary>
        public static string ToDisplayName(this LanguageCode lang)
        {
            // Each name is written in its own language, so the picker stays readable whatever
            // language is active; the fallback matches Default.
            return lang switch
            {
                LanguageCode.En => "English",
                LanguageCode.ZhCn => "简体中文",
                LanguageCode.Ru => "Русский",
                LanguageCode.Es => "Español",
                LanguageCode.PtBr => "Português (Brasil)",
                LanguageCode.De => "Deutsch",
                LanguageCode.Ko => "한국어",
                LanguageCode.Fr => "Français",
                LanguageCode.Ja => "日本語",
                LanguageCode.Tr => "Türkçe",
                LanguageCode.Pl => "Polski",
                LanguageCode.It => "Italiano",
                _ => "English",
            };
        }

        /// <summary>
        /// English-name rendering of a <see cref="LanguageCode"/> (e.g. for
        /// logging/diagnostics or a developer-facing label).
        /// </summary>
        public static string ToEnglishName(this LanguageCode lang)
        {
            // The fallback returns "English" to stay consistent with Default.
            return lang switch
            {
                LanguageCode.En => "English",
                LanguageCode.ZhCn => "Simplified Chinese",
                LanguageCode.Ru => "Russian",
                LanguageCode.Es => "Spanish",
                LanguageCode.PtBr => "Brazilian Portuguese",
                LanguageCode.De => "German",
                LanguageCode.Ko => "Korean",
                LanguageCode.Fr => "French",
                LanguageCode.Ja => "Japanese",
                LanguageCode.Tr => "Turkish",
                LanguageCode.Pl => "Polish",
                LanguageCode.It => "Italian",
                _ => "English",
            };
        }

        /// <summary>
        /// Reverse of <see cref="ToCode"/> over <see cref="SupportedLanguages"/>.
        /// Returns <see langword="false"/> (and
        /// <paramref name="language"/> = <see cref="Default"/>) for anything
        /// else, so callers fall back gracefully.
        /// </summary>
        public static bool TryFromCode(string code, out LanguageCode language)
        {
            // The match is exact and case-sensitive, so "EN" or " en" fails; only languages in
            // SupportedLanguages can be returned.
            foreach (LanguageCode candidate in SupportedLanguages)
            {
                if (candidate.ToCode() == code)
                {
                    language = candidate;
                    return true;
                }
            }

            // The out value is always assigned, so callers may use it even when the method returns
            // false.
            language = Default;
            return false;
        }

        /// <summary>
        /// Like <see cref="TryFromCode"/> but also accepts <c>en-us</c> and the
        /// legacy <c>sp</c> for Spanish, and returns <see cref="Default"/> for
        /// any other code.
        /// </summary>
        public static LanguageCode FromCode(string code)
        {
            // Unlike TryFromCode, this never fails, and it accepts aliases such as "sp" that
            // ToCode never produces, so a round trip normalizes them.
            return code switch
            {
                "en" or "en-us" => LanguageCode.En,
                "zh-cn" => LanguageCode.ZhCn,
                "ru" => LanguageCode.Ru,
                "es" or "sp" => LanguageCode.Es,
                "pt-br" => LanguageCode.PtBr,
                "de" => LanguageCode.De,
                "ko" => LanguageCode.Ko,
                "fr" => LanguageCode.Fr,
                "ja" => LanguageCode.Ja,
                "tr" => LanguageCode.Tr,
                "pl" => LanguageCode.Pl,
                "it" => LanguageCode.It,
                _ => Default,
            };
        }
    }
}
