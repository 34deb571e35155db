/*
 * Holds the options for building a model from a DWG and keeps them in a plain state file between
 * sessions. Load and Save never throw: a missing, unreadable or empty file gives defaults, and a
 * failed write is dropped. Layer roles live in one string so the file stays flat; RoleMap parses
 * it into a case-insensitive dictionary, and SetRoles merges new entries into it and writes it
 * back.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PelraRel.Core.Utils;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel
{
    /// <summary>Созламалар (ҳолат файлида сақланади).</summary>
    public sealed class DwgModelSettings
    {
        public string Roles { get; set; } = "";           // "qatlam=Rol" жуфтлари, \u001F билан ажратилган
        public bool Grids { get; set; } = true;
        public bool Columns { get; set; } = true;
        public bool Walls { get; set; } = true;
        public bool WallsStructural { get; set; } = false;
        public bool Slab { get; set; } = false;
        /// <summary>
        /// Slab thickness and storey height are in millimetres.
        /// </summary>
        public double SlabThicknessMm { get; set; } = 300;
        public double HeightMm { get; set; } = 3000;
        public bool SelectAfter { get; set; } = true;

        static string StatePath => SimpleStateFile.PathOf("DwgModelState.txt");

        public static DwgModelSettings Load()
        {
            try { return SimpleStateFile.Load<DwgModelSettings>(StatePath) ?? new DwgModelSettings(); }
            catch { return new DwgModelSettings(); }
        }
        public void Save() { try { SimpleStateFile.Save(this, StatePath); } catch { } }

        public Dictionary<string, DwgLayerRole> RoleMap()
        {
            var m = new Dictionary<string, DwgLayerRole>(StringComparer.OrdinalIgnoreCase);
            foreach (string seg in (Roles ?? "").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = seg.LastIndexOf('=');
                // Splitting at the last '=' keeps a layer name that itself contains '='; entries
                // with an empty layer name or an unparsable role are skipped, and a later
                // duplicate layer overwrites an earlier one.
                if (i > 0 && Enum.TryParse(seg.Substring(i + 1), out DwgLayerRole r)) m[seg.Substring(0, i)] = r;
            }
            return m;
        }
        public void SetRoles(Dictionary<string, DwgLayerRole> map)
        {
            var cur = RoleMap();
            foreach (var kv in map) cur[kv.Key] = kv.Value;
            // Existing entries stay and map overrides them per layer, ignoring case; at most 300
            // pairs are written back, so any beyond that are lost.
            Roles = string.Join("\u001F", cur.Take(300).Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
