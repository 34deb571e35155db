/*
 * Binds missing project parameters to the given categories as instance parameters in the Data
 * group. It does this by pointing the application's shared parameter file at a temporary file for
 * the duration of the call. Definitions are reused or created there under a "PelraRel" group, and
 * the previous file setting is restored afterwards. Id finds a bound parameter by name, and Ensure
 * uses it to decide what is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>PelraRel_* хусусий параметрларини лойиҳага боғлаш ва id'сини топиш.</summary>
    internal static class SpParams
    {
        /// <summary>Лойиҳада йўқ параметрларни вақтинча Shared файл орқали берилган тоифаларга боғлайди.</summary>
        public static void Ensure(Document doc, IEnumerable<KeyValuePair<string, ForgeTypeId>> wanted, IEnumerable<BuiltInCategory> categories)
        {
            // Only names that Id cannot find are bound. When all names are present, the shared
            // file setting is never touched.
            var missing = wanted.Where(kv => Id(doc, kv.Key) == ElementId.InvalidElementId).ToList();
            if (missing.Count == 0) return;

            var app = doc.Application;
            string old = app.SharedParametersFilename;
            string path = Path.Combine(Path.GetTempPath(), "PelraRel_sendvich_params.txt");
            try
            {
                // An empty file is created if needed, so the shared parameter file can be opened.
                // An existing file is reused along with its group and definitions, which are
                // matched by name.
                if (!File.Exists(path)) File.WriteAllText(path, "");
                app.SharedParametersFilename = path;
                var file = app.OpenSharedParameterFile();
                if (file == null) return;
                var group = file.Groups["PelraRel"] ?? file.Groups.Create("PelraRel");

                var cats = app.Create.NewCategorySet();
                foreach (var c in categories) cats.Insert(Category.GetCategory(doc, c));

                foreach (var kv in missing)
                {
                    var def = group.Definitions[kv.Key] ??
                              group.Definitions.Create(new ExternalDefinitionCreationOptions(kv.Key, kv.Value));
                    doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(cats), GroupTypeId.Data);
                }
            }
            catch { }
            finally
            {
                // The finally block runs even after the catch swallows an error, putting back the
                // earlier file. A null setting becomes "".
                try { app.SharedParametersFilename = old ?? ""; } catch { }
            }
        }

        /// <summary>Лойиҳага боғланган параметрнинг номи бўйича id'си.</summary>
        public static ElementId Id(Document doc, string name)
        {
            // Scans the bindings in order and returns the first internal definition with an exact
            // name match. External definitions are skipped.
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
                if (it.Key is InternalDefinition d && d.Name == name)
                    return d.Id;
            return ElementId.InvalidElementId;
        }
    }
}
