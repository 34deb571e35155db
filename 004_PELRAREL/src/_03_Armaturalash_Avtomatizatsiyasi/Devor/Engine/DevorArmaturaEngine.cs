/*
 * Reinforces one wall in two phases. First, a geometry service built from the wall feeds the
 * vertical and horizontal layout services, which compute bar data without touching the model.
 * Second, the creation service turns that data into rebars, then adds ties and dowel notes, all
 * inside one transaction. If the caller already has a transaction open, a sub-transaction is used
 * instead. On failure the changes are rolled back; on success the caller gets counts and notes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Geometry;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Horizontal;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Rebar;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Vertical;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Engine
{
    public class DevorArmaturaEngine
    {
        private readonly Document _doc;
        private readonly Wall _wall;
        private readonly DevorSettings _settings;

        /// <summary>
        /// Null entries add zero, and a bar whose Quantity is below one still counts as one. For
        /// example, quantities 5, null and 0 give 5 + 0 + 1 = 6.
        /// </summary>
        private static int Quantity(List<Autodesk.Revit.DB.Structure.Rebar> bars)
        {
            int total = 0;
            foreach (Autodesk.Revit.DB.Structure.Rebar bar in bars)
            {
                total += bar == null ? 0 : Math.Max(1, bar.Quantity);
            }
            return total;
        }

        public DevorArmaturaEngine(Document doc, Wall wall, DevorSettings settings)
        {
            _doc = doc;
            _wall = wall;
            // Settings and both bar types are checked here, so a missing type fails before Execute
            // opens any transaction.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            if (_settings.VerticalBarType == null)
                throw new InvalidOperationException("Vertical RebarBarType танланмаган.");

            if (_settings.HorizontalBarType == null)
                throw new InvalidOperationException("Horizontal RebarBarType танланмаган.");
        }

        public DevorArmaturaResult Execute()
        {
            var geometryService = new DevorGeometryService(_wall);

            var verticalService = new DevorVerticalLayoutService(geometryService, _settings);
            var horizontalService = new DevorHorizontalLayoutService(geometryService, _settings);

            // Layouts are computed before any transaction starts; only the creation calls below
            // modify the document.
            List<DevorVerticalBarData> verticalData = verticalService.Calculate();
            List<DevorHorizontalBarData> horizontalData = horizontalService.Calculate();

            var rebarService = new DevorRebarCreationService(_doc, _wall, _settings);

            List<Autodesk.Revit.DB.Structure.Rebar> verticalBars = null;
            List<Autodesk.Revit.DB.Structure.Rebar> horizontalBars = null;
            List<Autodesk.Revit.DB.Structure.Rebar> ties = null;

            // IsModifiable is true when the caller already holds an open transaction. Revit will
            // not start a second Transaction then, so a SubTransaction nested in the caller's is
            // used.
            bool alreadyInTransaction = _doc.IsModifiable;
            Transaction ownedTransaction = alreadyInTransaction
                ? null
                : new Transaction(_doc, "PelraRel - Devor armaturalash");
            SubTransaction ownedSub = alreadyInTransaction
                ? new SubTransaction(_doc)
                : null;

            try
            {
                if (alreadyInTransaction) ownedSub.Start();
                else ownedTransaction.Start();

                verticalBars = rebarService.CreateVerticalRebars(verticalData, _settings.VerticalBarType);
                horizontalBars = rebarService.CreateHorizontalRebars(horizontalData, _settings.HorizontalBarType);
                ties = rebarService.CreateTies(geometryService);

                // This runs after every bar is created and before commit, so its changes are
                // committed or rolled back together with the bars.
                rebarService.FinishDowelNotes();

                if (alreadyInTransaction) ownedSub.Commit();
                else ownedTransaction.Commit();
            }
            catch
            {
                // Rollback happens only while the scope is still Started. The bare throw rethrows
                // the original exception with its stack trace.
                if (alreadyInTransaction)
                {
                    if (ownedSub.GetStatus() == TransactionStatus.Started)
                        ownedSub.RollBack();
                }
                else
                {
                    if (ownedTransaction.GetStatus() == TransactionStatus.Started)
                        ownedTransaction.RollBack();
                }
                throw;
            }
            finally
            {
                // Only one of the two scopes exists, so both disposals are null-conditional.
                ownedSub?.Dispose();
                ownedTransaction?.Dispose();
            }

            // Vertical and Horizontal count rebar elements, while Tie sums bar quantities through
            // Quantity.
            return new DevorArmaturaResult
            {
                Vertical   = verticalBars?.Count   ?? 0,
                Horizontal = horizontalBars?.Count ?? 0,
                Tie        = ties == null ? 0 : Quantity(ties),
                Dowel      = rebarService.DowelBarCount,
                Notes      = rebarService.Notes
            };
        }
    }
}
