/*
 * Adds an English gloss in parentheses to known Russian table-header phrases, and leaves unknown
 * or already glossed text unchanged.
 */
using System.Collections.Generic;

namespace PelraRel;

/// <summary>Жадвал сарлавҳаларига инглизча таржимани қавс ичида қўшади.</summary>
public static class DictionaryService
{
    static readonly Dictionary<string, string> Dictionary = new()
    {
        { "Поз.", "Item" },
        { "Марка", "Mark" },
        { "Позиция", "Position" },
        { "Обозначение", "Designation" },
        { "Наименование", "Description" },
        { "Масса ед.кг", "Unit Weight, kg" },
        { "Кол-во", "Quantity" },
        { "Кол.", "Quantity" },
        { "Толщина, мм", "Thikness" },
        { "Ед.изм.", "Un.meas." },
        { "№ помещения", "№ room" },
        { "Тип отделки потолка", "Ceiling finish type" },
        { "Площадь, м²", "Area, м²" },
        { "Длина", "Lenght" },
        { "Кат. поме-  ще-  ния", "Category of room" },
        { "Номер помеще- ния", "Number of room" },
        { "Примечание", "Remarks" }
    };

    public static string Translate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        foreach (KeyValuePair<string, string> pair in Dictionary)
        {
            // The parenthesis check runs for each key, so once one key is glossed the inserted "("
            // blocks every later key. For example, "Кол-во" becomes "Кол-во (Quantity)" and no
            // further key applies.
            if (text.Contains(pair.Key) && !text.Contains("("))
                text = text.Replace(pair.Key, pair.Key + " (" + pair.Value + ")");
        }

        return text;
    }
}
