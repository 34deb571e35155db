using System;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    /// <summary>
    /// Надписи лестницы на узбекском или русском — по текущему языку.
    /// </summary>
    internal static class ZinapoyaText
    {
        public static string L(string uz, string ru)
        {
            return Core.Localization.Lang.Pick(uz, ru);
        }

        public static string Title { get { return L("PelraRel — Зинапоя", "PelraRel — Лестница"); } }

        // узбекские слова, попавшие внутрь составных заметок
        static readonly string[,] Words = new[,]
        {
            { "тақсимловчи", "распределительные" },
            { "тақсимлаш",   "распределение" },
            { "кўндаланг",   "поперечные" },
            { "бўйлама",     "продольные" },
            { "майдонча",    "площадка" },
            { "каркас",      "каркас" },
            { "поғона",      "ступень" },
            { "пастки",      "нижние" },
            { "юқори",       "верхние" },
            { "нусха",       "копия" },
            { "марш",        "марш" },
        };

        /// <summary>
        /// Заменяет узбекские слова в названии роли на русские, если выбран
        /// русский язык; иначе возвращает роль как есть.
        /// </summary>
        public static string Role(string role)
        {
            if (string.IsNullOrEmpty(role) || !Core.Localization.Lang.IsRussian) return role;
            string s = role;
            // Words are replaced one after another in table order, so an earlier replacement can
            // feed into a later one.
            for (int i = 0; i < Words.GetLength(0); i++) s = s.Replace(Words[i, 0], Words[i, 1]);
            return s;
        }
    }
}
