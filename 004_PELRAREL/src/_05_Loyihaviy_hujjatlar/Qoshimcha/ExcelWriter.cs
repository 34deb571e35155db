/*
 * Builds an xlsx package with the Open XML SDK, one worksheet per name-and-rows tuple, in input
 * order. Write saves the styles part first, so the first row of every sheet can use style index 1
 * (bold). For each table it fills SheetData, tracks per-column widths, places a Columns element
 * before the data and registers the sheet under a unique valid name. Text that looks like a plain
 * decimal number becomes a numeric cell. All other text is stored inline, so no shared string
 * table is created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha
{
    /// <summary>
    /// Запись таблиц в книгу xlsx: по листу на таблицу, первая строка жирная,
    /// числа — числовыми ячейками, ширина столбцов по содержимому.
    /// </summary>
    public static class ExcelWriter
    {
        public static int Write(string path, List<Tuple<string, List<List<string>>>> tables)
        {
            int rows = 0;
            // The using block disposes the package, which flushes and closes it before the row
            // count is returned.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wbPart = doc.AddWorkbookPart();
                wbPart.Workbook = new X.Workbook();
                WorkbookStylesPart stylesPart = wbPart.AddNewPart<WorkbookStylesPart>();
                stylesPart.Stylesheet = BuildStyles();
                stylesPart.Stylesheet.Save();
                X.Sheets sheets = wbPart.Workbook.AppendChild(new X.Sheets());

                // Excel compares sheet names without regard to case, so duplicates are detected
                // case-insensitively.
                HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                uint sheetId = 1;
                foreach (Tuple<string, List<List<string>>> table in tables)
                {
                    WorksheetPart wsPart = wbPart.AddNewPart<WorksheetPart>();
                    X.SheetData sheetData = new X.SheetData();
                    // The column count is the longest row, because rows may differ in length. An
                    // empty table gives zero columns and an empty sheet.
                    int colCount = table.Item2.Count > 0 ? table.Item2.Max(line => line.Count) : 0;
                    double[] widths = new double[colCount];
                    uint rowIndex = 1;

                    foreach (List<string> line in table.Item2)
                    {
                        X.Row row = new X.Row { RowIndex = rowIndex };
                        for (int c = 0; c < line.Count; c++)
                        {
                            string text = line[c];
                            // Width is the text length plus 2, capped at 60. For example, 10
                            // characters give 12 and empty text gives 2, which the floor of 8
                            // applied later raises to 8.
                            widths[c] = Math.Max(widths[c], Math.Min(60, (text ?? string.Empty).Length + 2));
                            X.Cell cell = new X.Cell
                            {
                                CellReference = ColumnName(c) + rowIndex,
                                StyleIndex = rowIndex == 1 ? 1u : 0u
                            };
                            double number;
                            if (TryNumber(text, out number))
                            {
                                cell.DataType = X.CellValues.Number;
                                // Invariant formatting writes a dot decimal separator even when
                                // the source text used a comma.
                                cell.CellValue = new X.CellValue(number.ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                cell.DataType = X.CellValues.InlineString;
                                cell.InlineString = new X.InlineString(
                                    new X.Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
                            }
                            row.Append(cell);
                        }
                        sheetData.Append(row);
                        rowIndex++;
                        rows++;
                    }

                    // The schema requires Columns to come before SheetData in a worksheet, so cols
                    // is appended first.
                    X.Worksheet ws = new X.Worksheet();
                    if (colCount > 0)
                    {
                        X.Columns cols = new X.Columns();
                        for (int c = 0; c < colCount; c++)
                        {
                            cols.Append(new X.Column
                            {
                                Min = (uint)(c + 1),
                                Max = (uint)(c + 1),
                                Width = Math.Max(8.0, widths[c]),
                                CustomWidth = true
                            });
                        }
                        ws.Append(cols);
                    }
                    ws.Append(sheetData);
                    wsPart.Worksheet = ws;
                    wsPart.Worksheet.Save();

                    sheets.Append(new X.Sheet
                    {
                        Id = wbPart.GetIdOfPart(wsPart),
                        SheetId = sheetId++,
                        Name = UniqueSheetName(table.Item1, usedNames)
                    });
                }
                wbPart.Workbook.Save();
            }
            return rows;
        }

        /// <summary>Стили: 0 — обычный, 1 — жирный (шапка).</summary>
        private static X.Stylesheet BuildStyles()
        {
            return new X.Stylesheet(
                new X.Fonts(
                    new X.Font(),
                    new X.Font(new X.Bold())),
                new X.Fills(
                    new X.Fill(new X.PatternFill { PatternType = X.PatternValues.None }),
                    new X.Fill(new X.PatternFill { PatternType = X.PatternValues.Gray125 })),
                new X.Borders(new X.Border()),
                new X.CellStyleFormats(new X.CellFormat()),
                new X.CellFormats(
                    new X.CellFormat { FormatId = 0u },
                    new X.CellFormat { FontId = 1u, ApplyFont = true, FormatId = 0u }),
                new X.CellStyles(new X.CellStyle { Name = "Normal", FormatId = 0u, BuiltinId = 0u }));
        }

        private static bool TryNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // No-break and ordinary spaces are removed as digit group separators. For example, "1
            // 234,5" becomes "1234,5" and parses to 1234.5.
            string s = text.Trim().Replace('\u00A0', ' ').Replace(" ", string.Empty);
            // Only an optional minus, digits and one optional dot or comma fraction are accepted.
            // Exponents, a leading plus, "12 mm" (which becomes "12mm") and "1.234.567" all stay
            // text.
            if (!Regex.IsMatch(s, @"^-?\d+([.,]\d+)?$")) return false;
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Converts a zero-based column index to letters in bijective base 26. For example, 0 gives
        /// A and 25 gives Z, while 26 becomes 27, then mod 0 gives A, index (27-0)/26 = 1, and
        /// another A gives "AA".
        /// </summary>
        private static string ColumnName(int index)
        {
            string name = string.Empty;
            index++;
            while (index > 0)
            {
                int mod = (index - 1) % 26;
                name = (char)('A' + mod) + name;
                index = (index - mod) / 26;
            }
            return name;
        }

        private static string UniqueSheetName(string raw, HashSet<string> used)
        {
            // Characters Excel forbids in sheet names become underscores, and a null or blank name
            // falls back to a default. The result is cut to Excel's 31-character limit.
            string name = Regex.Replace(raw ?? "Жадвал", @"[\[\]\*\?/\\:]", "_").Trim();
            if (name.Length == 0) name = "Жадвал";
            if (name.Length > 31) name = name.Substring(0, 31);
            string candidate = name;
            int n = 2;
            while (used.Contains(candidate))
            {
                string suffix = " (" + n + ")";
                // Suffixes " (2)", " (3)" and so on are tried, and the base is shortened so the
                // total stays within 31 characters. For example, a 31-character name becomes its
                // first 27 characters plus " (2)".
                candidate = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
                n++;
            }
            used.Add(candidate);
            return candidate;
        }
    }
}
