/*
 * Runs the whole operation against one view: it gathers reinforcement elements, changes their
 * unobscured state inside a single transaction, and reports the counts and errors. Execute checks
 * the settings and the view first, and returns a failed result without opening a transaction if
 * either is rejected. Elements come from the view collector, the selection, or the view minus the
 * selection, depending on the chosen variant. In a 3D view every element goes through the 3D
 * representation service. In any other view each element goes through the visibility service, and
 * couplers on the view are handled afterwards when enabled.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class ArmaturaKakTeloService
    {
        private readonly Document _doc;
        private readonly View _view;
        /// <summary>
        /// This is never null after construction, because a null selection is replaced by an empty
        /// list. The selection-based variants therefore need no null checks.
        /// </summary>
        private readonly ICollection<ElementId> _selectedIds;
        private readonly ReinforcementCollectorService _collector;
        private readonly RebarCollectorService _rebarCollector;
        private readonly RebarVisibilityService _visibility;
        private readonly Rebar3DRepresentationService _representation;
        private readonly RebarCouplerService _coupler;
        private readonly RebarValidationService _validation;

        public ArmaturaKakTeloService(
            Document doc,
            View view,
            ICollection<ElementId> selectedIds)
        {
            _doc = doc;
            _view = view;
            _selectedIds = selectedIds ?? new List<ElementId>();
            _collector = new ReinforcementCollectorService(doc);
            _rebarCollector = new RebarCollectorService(doc);
            _visibility = new RebarVisibilityService();
            _representation = new Rebar3DRepresentationService();
            // The coupler service receives the same collector and visibility instances this
            // service uses, so couplers are found and changed the same way as other reinforcement.
            _coupler = new RebarCouplerService(_collector, _visibility);
            _validation = new RebarValidationService();
        }

        public ArmaturaKakTeloResult Execute(
            ArmaturaKakTeloSettings settings)
        {
            ArmaturaKakTeloResult result = new ArmaturaKakTeloResult();

            // The early exits set Failed to 1 and leave Total at 0, so the summary shows one error
            // even though no elements were counted.
            if (settings == null)
            {
                result.Failed = 1;
                result.Errors.Add("Созламалар топилмади.");
                return result;
            }

            string validationError;

            // Validation runs before any elements are gathered, so a rejected view causes no
            // collection and no transaction.
            if (!_validation.CanProcessView(
                    _view,
                    out validationError))
            {
                result.Failed = 1;
                result.Errors.Add(validationError);
                return result;
            }

            IList<Element> elements = GetElements(settings);

            // Total counts only reinforcement elements. Couplers handled later add to Processed
            // and Failed without raising Total. For example, 10 elements plus 3 successful
            // couplers give Total 10 and Processed 13.
            result.Total = elements.Count;

            // Setting the unobscured state changes the model, so the calls run inside an open
            // transaction. Per-element failures are caught by the services and recorded, so one
            // failing element does not stop the commit of the successful changes.
            using (Transaction transaction =
                new Transaction(
                    _doc,
                    "PelraRel - Арматураларни кўрсатиш"))
            {
                transaction.Start();

                // In a 3D view, neither the ChangeUnobscured flag nor coupler processing is
                // consulted, so every element ends as either processed or failed and none is
                // skipped.
                if (_view is View3D)
                {
                    Process3DRepresentation(
                        elements,
                        settings,
                        result);
                }
                else
                {
                    foreach (Element element in elements)
                    {
                        ProcessElement(
                            element,
                            settings,
                            result);
                    }

                    if (settings.ProcessCouplers)
                    {
                        ProcessCouplers(
                            settings,
                            result);
                    }
                }

                transaction.Commit();
            }

            return result;
        }

        private IList<Element> GetElements(
            ArmaturaKakTeloSettings settings)
        {
            // Any variant other than the two named here falls through to all reinforcement on the
            // view.
            switch (settings.ProcessVariant)
            {
                case ElementsProcessVariant.SelectedElements:
                    return GetSelectedElements();

                case ElementsProcessVariant.AllButSelectedElementsOnView:
                    return GetAllExceptSelected();

                default:
                    return GetAllElementsOnView();
            }
        }

        private IList<Element> GetAllElementsOnView()
        {
            return _collector.GetAllReinforcementOnView(_view);
        }

        private IList<Element> GetSelectedElements()
        {
            return _collector.GetSelectedReinforcement(_selectedIds);
        }

        private IList<Element> GetAllExceptSelected()
        {
            IList<Element> allElements =
                _collector.GetAllReinforcementOnView(_view);

            // Ids are compared by their long value. With an empty selection nothing is excluded.
            // For example, 12 supported elements on the view with 2 of them selected gives 10.
            HashSet<long> selectedIds =
                new HashSet<long>(
                    _selectedIds.Select(x => x.Value));

            return allElements
                .Where(x => !selectedIds.Contains(x.Id.Value))
                .ToList();
        }

        private void Process3DRepresentation(
            IList<Element> elements,
            ArmaturaKakTeloSettings settings,
            ArmaturaKakTeloResult result)
        {
            // The view is cast again because only the element list is passed in. A non-3D view
            // returns without touching the counts.
            View3D view3D = _view as View3D;

            if (view3D == null)
            {
                return;
            }

            foreach (Element element in elements)
            {
                string error;

                if (_representation.TryShowAsBody(
                        view3D,
                        element,
                        settings.MakeUnobscured,
                        out error))
                {
                    result.Processed++;
                }
                else
                {
                    result.Failed++;

                    result.Errors.Add(
                        element.Id.Value +
                        ": " +
                        error);
                }
            }
        }

        private void ProcessElement(
            Element element,
            ArmaturaKakTeloSettings settings,
            ArmaturaKakTeloResult result)
        {
            // When ChangeUnobscured is off, every element is counted as skipped and no model
            // change is made.
            if (!settings.ChangeUnobscured)
            {
                result.Skipped++;
                return;
            }

            string error;

            if (_visibility.SetUnobscured(
                    element,
                    _view,
                    settings.MakeUnobscured,
                    out error))
            {
                result.Processed++;
            }
            else
            {
                result.Failed++;

                // Each error is prefixed with the element's id value, so a summary line shows
                // which element failed.
                result.Errors.Add(
                    element.Id.Value +
                    ": " +
                    error);
            }
        }

        private void ProcessCouplers(
            ArmaturaKakTeloSettings settings,
            ArmaturaKakTeloResult result)
        {
            // This returns at once for 3D views and leaves the counts unchanged.
            if (_view is View3D)
            {
                return;
            }

            List<string> errors;

            int processed =
                _coupler.Process(
                    _view,
                    settings.MakeUnobscured,
                    out errors);

            // Each coupler error counts as one failure, so Failed rises by the number of returned
            // messages.
            result.Processed += processed;

            foreach (string error in errors)
            {
                result.Failed++;

                result.Errors.Add(error);
            }
        }
    }
}
