/*
 * Replaces the generated rebar of one column with a fresh set built from the best uniaxial design
 * candidate, as one undoable unit. Previously generated rebar ids are collected first. Inside a
 * TransactionGroup the column and a matching bar type are then resolved, the old rebar is deleted,
 * longitudinal bars, ties and additional ties are created as the settings ask, and the new bars
 * are tagged ACTIVE for the host. Any exception inside the group rolls back every step, including
 * the deletion, and comes back as an ERROR_ROLLED_BACK result instead of being thrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.Update;

namespace PELRAREL.Structural.Workflow;

public sealed class ShnqColumnAtomicUpdateResultV27
{
    public int HostId { get; set; }
    public string Status { get; set; } = "";
    public int DeletedOld { get; set; }
    public int CreatedNew { get; set; }
    public string Message { get; set; } = "";
}

public sealed class ShnqColumnAtomicUpdateCoordinatorV27
{
    private readonly Document _doc;

    public ShnqColumnAtomicUpdateCoordinatorV27(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public ShnqColumnAtomicUpdateResultV27 Replace(
        ShnqColumnDesignRowV26 row,
        ColumnRebarSettings template)
    {
        // Invalid input is thrown to the caller rather than returned as a result, because no group
        // has started yet.
        if (row == null ||
            row.Uniaxial?.Best == null)
        {
            throw new ArgumentException(
                "Column design row/candidate is missing.");
        }

        int hostId = row.Demand.RevitElementId;

        // The snapshot of previously generated rebar is taken before the group starts. An
        // exception from it, or from reading row.Demand, reaches the caller unwrapped.
        ShnqGeneratedSnapshotV27 old =
            ShnqColumnGeneratedCollectorV27.Collect(
                _doc,
                hostId);

        var result = new ShnqColumnAtomicUpdateResultV27
        {
            HostId = hostId
        };

        using TransactionGroup group =
            new TransactionGroup(
                _doc,
                $"PELRAREL SHNQ Column update {hostId}");

        group.Start();

        try
        {
            FamilyInstance column =
                _doc.GetElement(new ElementId((long)hostId))
                as FamilyInstance;

            if (column == null)
            {
                throw new InvalidOperationException(
                    $"Column {hostId} not found.");
            }

            // The column, bar type and settings are looked up inside the group before any deletion,
            // so a deleted column or a missing type comes back as this row's error with the model
            // untouched.
            var barType = FindBarType(
                row.Uniaxial.Best.BarDiameterMm);

            if (barType == null)
            {
                throw new InvalidOperationException(
                    $"RebarBarType Ø{row.Uniaxial.Best.BarDiameterMm:0.#} mm not found.");
            }

            var settings =
                new BelmeZaColumnSettingsMapperV26()
                    .Map(
                        row.Uniaxial.Best,
                        barType,
                        template);

            // Ids whose element no longer exists are skipped, so DeletedOld counts only elements
            // actually deleted. With no old ids, this transaction is not opened at all.
            if (old.RebarIds.Count > 0)
            {
                using Transaction tx =
                    new Transaction(
                        _doc,
                        "Delete previous PELRAREL Column Rebar");

                tx.Start();

                foreach (ElementId id in old.RebarIds)
                {
                    if (_doc.GetElement(id) != null)
                    {
                        _doc.Delete(id);
                        result.DeletedOld++;
                    }
                }

                tx.Commit();
            }

            var newIds = new List<ElementId>();

            using (Transaction tx =
                new Transaction(
                    _doc,
                    "Generate SHNQ Column Rebar"))
            {
                tx.Start();

                var geometryService =
                    new ColumnGeometryService(
                        _doc,
                        column);

                var geometry =
                    geometryService.GetGeometry(
                        settings);

                // Longitudinal bars are created when either CreateAu or CreateAs is set. Null
                // entries from each service are dropped before their ids are kept.
                if (settings.CreateAu ||
                    settings.CreateAs)
                {
                    var rebars =
                        new ColumnLongitudinalBarService(
                            _doc,
                            column)
                        .Create(
                            geometry,
                            settings);

                    if (rebars != null)
                    {
                        newIds.AddRange(
                            rebars
                            .Where(x => x != null)
                            .Select(x => x.Id));
                    }
                }

                if (settings.CreateTies)
                {
                    var rebars =
                        new ColumnTieService(
                            _doc,
                            column)
                        .Create(
                            geometry,
                            settings);

                    if (rebars != null)
                    {
                        newIds.AddRange(
                            rebars
                            .Where(x => x != null)
                            .Select(x => x.Id));
                    }
                }

                if (settings.CreateAdditionalTies)
                {
                    var rebars =
                        new ColumnAdditionalTieService(
                            _doc,
                            column)
                        .Create(
                            geometry,
                            settings);

                    if (rebars != null)
                    {
                        newIds.AddRange(
                            rebars
                            .Where(x => x != null)
                            .Select(x => x.Id));
                    }
                }

                // Throwing here, before Commit, sends control to the catch. There the group
                // rollback also restores the rebar deleted above, so an empty generation does not
                // leave the column without its old bars.
                if (newIds.Count == 0)
                {
                    throw new InvalidOperationException(
                        "BelmeZa did not create any Rebar.");
                }

                tx.Commit();
            }

            using (Transaction tx =
                new Transaction(
                    _doc,
                    "Tag PELRAREL SHNQ Column Rebar"))
            {
                tx.Start();

                // Tagging gets its own transaction after generation commits, and it receives the
                // new ids, the host id and the "ACTIVE" marker.
                ShnqColumnGeneratedTaggerV27.Tag(
                    _doc,
                    newIds,
                    hostId,
                    "ACTIVE");

                tx.Commit();
            }

            result.CreatedNew = newIds.Count;
            result.Status = "PASS";
            result.Message =
                $"Old={result.DeletedOld}; New={result.CreatedNew}";

            // Assimilate merges the delete, generate and tag transactions into a single undo entry
            // named after the host id.
            group.Assimilate();
            return result;
        }
        catch (Exception ex)
        {
            // RollBack undoes every transaction already committed in the group, so the model
            // returns to its state before Replace started the group.
            group.RollBack();
            result.Status = "ERROR_ROLLED_BACK";
            result.Message = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Revit stores BarNominalDiameter in feet, so multiplying by 304.8 gives millimetres. Types
    /// are sorted by their distance from the requested diameter, and the first one within 0.6 mm is
    /// returned, which is the nearest type if any qualifies. Asking for 16 picks a 16.0 type over a
    /// 20.0 one, while a nearest type of 16.8 is 0.8 away and gives null.
    /// </summary>
    private RebarBarType FindBarType(double diameterMm)
    {
        return new FilteredElementCollector(_doc)
            .OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>()
            .OrderBy(x =>
                Math.Abs(
                    x.BarNominalDiameter * 304.8 - diameterMm))
            .FirstOrDefault(x =>
                Math.Abs(
                    x.BarNominalDiameter * 304.8 - diameterMm) <= 0.6);
    }
}
