/*
 * Binds the entries of PelrarelSharedParameterCatalogV29.All to the document as instance
 * parameters in the Data group. Install rewrites the shared-parameter file under the user's
 * application-data folder, points the Revit application at it and takes the "PELRAREL Structural"
 * group. Then, within one transaction, it binds each entry not yet bound by name. Per-entry
 * failures become error strings, and any error rolls the whole transaction back, so the bindings
 * are all-or-nothing. The previous shared-parameter file setting is put back in finally. Install
 * starts its own transaction, so the caller must not have one open.
 */
namespace PELRAREL.Structural.Update;

using System.IO;
using Autodesk.Revit.DB;

/// <summary>
/// Created and Existing are tallied per entry even when a later error forces rollback, so Created
/// bindings were kept only when Passed is true.
/// </summary>
public sealed class PelrarelSharedParameterInstallResultV29
{
    public string FilePath { get; set; } = "";
    public int Created { get; set; }
    public int Existing { get; set; }
    public List<string> Errors { get; set; } = new();

    public bool Passed => Errors.Count == 0;
}

public sealed partial class PelrarelSharedParameterInstallerV29
{
    private readonly Document _doc;

    public PelrarelSharedParameterInstallerV29(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public PelrarelSharedParameterInstallResultV29 Install()
    {
        var result = new PelrarelSharedParameterInstallResultV29();

        var app = _doc.Application;

        // Saved first so the finally block can restore the user's setting whatever happens below.
        string oldSharedFile = app.SharedParametersFilename;

        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelraRel",
            "Structural"
        );

        // EnsureFile overwrites the file on each call; it runs before the try, so a write failure
        // throws before the filename setting changes.
        string sharedPath = PelrarelSharedParameterFileWriterV29.EnsureFile(folder);

        result.FilePath = sharedPath;

        try
        {
            // Temporarily point Revit at PELRAREL's local shared-parameter file
            // so the definitions can be created and bound.
            app.SharedParametersFilename = sharedPath;

            // OpenSharedParameterFile reads whichever file SharedParametersFilename names, which
            // is why the assignment must come first.
            DefinitionFile file = app.OpenSharedParameterFile();

            // These throws sit outside the per-entry catch, so Install itself throws, after
            // finally restores the filename.
            if (file == null)
                throw new InvalidOperationException("PELRAREL shared parameter file could not be opened by Revit.");

            DefinitionGroup group = file.Groups.get_Item("PELRAREL Structural");

            if (group == null)
                throw new InvalidOperationException("PELRAREL Structural definition group not found.");

            using var tx = new Transaction(_doc, "PELRAREL Structural — Install Shared Parameters");

            tx.Start();

            foreach (var spec in PelrarelSharedParameterCatalogV29.All)
            {
                try
                {
                    // Matches any binding in the document by name, ignoring case, so a same-named
                    // parameter from another source counts as Existing.
                    if (HasBinding(spec.Name))
                    {
                        result.Existing++;
                        continue;
                    }

                    Definition definition = group.Definitions.get_Item(spec.Name);

                    // The type pattern also rejects a null lookup result.
                    if (definition is not ExternalDefinition external)
                        throw new InvalidOperationException($"Definition '{spec.Name}' not found.");

                    CategorySet categories = app.Create.NewCategorySet();

                    foreach (var bic in CategoriesFor(spec.Target))
                    {
                        Category cat = Category.GetCategory(_doc, bic);

                        // Categories that are absent or refuse bound parameters are dropped
                        // quietly; the entry fails only when none remain.
                        if (cat != null && cat.AllowsBoundParameters)
                            categories.Insert(cat);
                    }

                    if (categories.IsEmpty)
                        throw new InvalidOperationException($"Category for '{spec.Name}' not found.");

                    InstanceBinding binding = app.Create.NewInstanceBinding(categories);

                    bool ok = _doc.ParameterBindings.Insert(
                        external,
                        binding,
                        GroupTypeId.Data);

                    // Insert returns false when the definition already has a binding; ReInsert
                    // then replaces it with this category set.
                    if (!ok)
                        ok = _doc.ParameterBindings.ReInsert(external, binding, GroupTypeId.Data);

                    if (!ok)
                        throw new InvalidOperationException($"Could not bind '{spec.Name}'.");

                    result.Created++;
                }
                catch (Exception ex)
                {
                    // Catching per entry lets one run report every failing entry instead of
                    // stopping at the first.
                    result.Errors.Add($"{spec.Name}: {ex.Message}");
                }
            }

            // Example: ten new entries with one failure also roll back the other nine bindings,
            // leaving Created at 9 and Passed false.
            if (result.Errors.Count == 0)
                tx.Commit();
            else
                tx.RollBack();
        }
        finally
        {
            // Restore failures are swallowed so they cannot replace the result or an exception
            // thrown in the try block.
            try
            {
                // Always restore the user's preferred shared-parameter file. Ignore
                // failures when Revit is closing or the API is no longer available.
                app.SharedParametersFilename = oldSharedFile ?? string.Empty;
            }
            catch
            {
            }
        }

        return result;
    }

    private bool HasBinding(string name)
    {
        // Walks the whole binding map on each call, so each catalogue entry costs one full pass.
        DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();

        it.Reset();

        while (it.MoveNext())
        {
            var def = it.Key;

            if (def != null && string.Equals(def.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
