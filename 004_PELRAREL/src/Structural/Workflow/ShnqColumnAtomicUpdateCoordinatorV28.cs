using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.RevitAdapter;
using PELRAREL.Structural.Update;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PelraRel.Core.Storage;

namespace PELRAREL.Structural.Workflow;

/// <summary>
/// Column-only atomic regeneration guarded by metadata+semantic fingerprint.
/// </summary>
public sealed class ShnqColumnAtomicUpdateCoordinatorV28
{
    private readonly Document _doc;
    public ShnqColumnAtomicUpdateCoordinatorV28(Document doc) { _doc = doc ?? throw new ArgumentNullException(nameof(doc)); }

    public ShnqColumnAtomicUpdateResultV27 Execute(ShnqColumnDesignRowV26 row, ColumnRebarSettings template)
    {
        var hostId = row.Demand.RevitElementId;
        var generated = ShnqColumnGeneratedCollectorV27.Collect(_doc, hostId);
        var oldFp = ShnqColumnFingerprintReaderV28.ReadForHost(_doc, hostId);
        var newFp = ShnqColumnFingerprintAdapterV30.Build(row);
        // The plan compares the old and new fingerprints with the existing generated bar count, so
        // a host whose generated bars were removed by hand can still be planned for regeneration.
        var plan = ShnqColumnUpdatePlannerV28.Build(hostId, generated.Count, row.Uniaxial.Best.TotalBars, row.Uniaxial.Best.BarDiameterMm, oldFp, newFp);
        // An unchanged plan returns before any transaction is opened, so skipped columns leave the
        // document untouched.
        if (plan.State == ShnqColumnUpdateStateV28.Unchanged)
            return new ShnqColumnAtomicUpdateResultV27 { HostId=hostId, DeletedOld=0, CreatedNew=0, Status="UNCHANGED", Message="Fingerprint matched; regeneration skipped." };
        // Everything from here to the tag step, the host and bar type lookups included, shares one
        // transaction group, so on any exception RollBack restores the old rebar as well.
        var result=new ShnqColumnAtomicUpdateResultV27{HostId=hostId}; using var group=new TransactionGroup(_doc,$"PELRAREL SHNQ Column v2.8 {hostId}"); group.Start();
        try{
            var host=_doc.GetElement(new ElementId(hostId)) as FamilyInstance ?? throw new InvalidOperationException($"Column {hostId} not found.");
            // The host and bar type lookups happen before any deletion, so a deleted column or a
            // missing diameter is reported as this row's error without deleting any old rebar.
            var barType=FindBarType(row.Uniaxial.Best.BarDiameterMm) ?? throw new InvalidOperationException($"RebarBarType Ø{row.Uniaxial.Best.BarDiameterMm:0.#} mm not found.");
            var settings=new BelmeZaColumnSettingsMapperV26().Map(row.Uniaxial.Best, barType, template);
            // Only jobs stored under the "Kolonna" tool are deleted here; jobs from other tools on
            // the same host are left alone.
            var existingJob=RebarJobStore.Load(host); if(existingJob?.Tool=="Kolonna"){using var td=new Transaction(_doc,"Delete previous PelraRel Kolonna Rebar"); td.Start(); result.DeletedOld+=RebarReedit.DeleteOld(_doc,new[]{existingJob}); td.Commit();}
            // Ids are checked with GetElement first because the job deletion above may already
            // have removed some of the same bars.
            if(generated.RebarIds.Count>0){using var t=new Transaction(_doc,"Delete previous PELRAREL Column Rebar");t.Start();foreach(var id in generated.RebarIds)if(_doc.GetElement(id)!=null){_doc.Delete(id);result.DeletedOld++;}t.Commit();}
            var ids=new List<ElementId>(); using var tx=new Transaction(_doc,"Generate SHNQ Column Rebar v2.8"); tx.Start();
            var geom=new ColumnGeometryService(_doc,host).GetGeometry(settings);
            if(settings.CreateAu||settings.CreateAs){var b=new ColumnLongitudinalBarService(_doc,host).Create(geom,settings); if(b!=null)ids.AddRange(b.Where(x=>x!=null).Select(x=>x.Id));}
            if(settings.CreateTies){var t=new ColumnTieService(_doc,host).Create(geom,settings); if(t!=null)ids.AddRange(t.Where(x=>x!=null).Select(x=>x.Id));}
            if(settings.CreateAdditionalTies){var a=new ColumnAdditionalTieService(_doc,host).Create(geom,settings); if(a!=null)ids.AddRange(a.Where(x=>x!=null).Select(x=>x.Id));}
            // A run that creates no bars throws here, so the group rolls back and the deletions
            // above are undone rather than leaving a bare column.
            if(ids.Count==0)throw new InvalidOperationException("BelmeZa did not create any Rebar."); tx.Commit();
            using var tag=new Transaction(_doc,"Tag PELRAREL SHNQ Column v2.8"); tag.Start();
            // Tagging runs after generation commits; if it fails, the catch still rolls back the
            // whole group.
            ShnqColumnGeneratedTaggerV27.Tag(_doc,ids,hostId,"ACTIVE"); ShnqColumnFingerprintTaggerV28.Tag(_doc,ids,newFp);
            tag.Commit();
            // The message shows only the first 12 characters of the fingerprint, so newFp must be
            // at least 12 characters long or Substring throws, which the catch reports as a
            // rollback.
            result.CreatedNew=ids.Count; result.Status=plan.State==ShnqColumnUpdateStateV28.New?"NEW":"UPDATED"; result.Message=$"Old={result.DeletedOld}; New={result.CreatedNew}; Fingerprint={newFp.Substring(0,12)}";
            group.Assimilate(); return result;
        }catch(Exception ex){group.RollBack();result.Status="ERROR_ROLLED_BACK";result.Message=ex.Message;return result;}
    }
    /// <summary>
    /// BarNominalDiameter is in feet, and 304.8 converts it to mm. Example: 0.0656 ft is about 20.0
    /// mm. The nearest type within 0.6 mm is taken; if none is that close, the result is null.
    /// </summary>
    private RebarBarType? FindBarType(double diameterMm)=>new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().OrderBy(x=>Math.Abs(x.BarNominalDiameter*304.8-diameterMm)).FirstOrDefault(x=>Math.Abs(x.BarNominalDiameter*304.8-diameterMm)<=0.6);
}
