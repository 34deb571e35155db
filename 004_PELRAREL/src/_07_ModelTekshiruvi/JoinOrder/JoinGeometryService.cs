/*
 * Checks geometry joins among supported structural elements and adds or removes joins so they
 * match bounding-box contact and a priority rule. Process first walks the joins already in the
 * model and unjoins pairs whose boxes no longer touch. It then looks for unjoined neighbours
 * through a bounding-box search and joins those that CanProcessPair accepts. A shared set of pair
 * keys makes sure each unordered pair is counted and changed at most once across both passes. The
 * counters in JoinOrderResult record how each checked pair ended.
 */
using Autodesk.Revit.DB;

namespace PelraRel._07_ModelTekshiruvi.JoinOrder;

public class JoinGeometryService
{
    /// <summary>
    /// Seeds CollectElements only; candidates found later may come from any category, so
    /// IsSupported does the actual filtering.
    /// </summary>
    private static readonly BuiltInCategory[] Categories =
    {
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFraming
    };

    public JoinOrderResult Process(Document doc)
    {
        JoinOrderResult result = new JoinOrderResult();
        // A null document gives an empty result whose counters were never touched.
        if (doc == null) return result;

        List<Element> elements = CollectElements(doc);
        // Holds "low:high" id keys shared by both passes, so a pair handled as an existing join is
        // not examined again as a candidate.
        HashSet<string> processed = new HashSet<string>();

        // Must run before the candidate search: stale joins are removed first, and the keys it
        // records stop the second pass from re-joining or recounting those pairs.
        ProcessExistingJoins(doc, elements, processed, result);

        foreach (Element element in elements)
        {
            if (element == null) continue;
            BoundingBoxXYZ elementBox = element.get_BoundingBox(null);
            if (elementBox == null) continue;
            // The element's own box becomes the search outline, so any element whose box
            // intersects it, including the element itself, becomes a candidate.
            ElementFilter intersectFilter = new BoundingBoxIntersectsFilter(new Outline(elementBox.Min, elementBox.Max));
            FilteredElementCollector candidates = new FilteredElementCollector(doc)
                .WherePasses(intersectFilter)
                .WhereElementIsNotElementType();

            foreach (Element candidate in candidates)
            {
                if (candidate == null || candidate.Id == element.Id) continue;
                if (!IsSupported(candidate)) continue;

                long firstId = element.Id.Value;
                long secondId = candidate.Id.Value;
                // Each neighbouring pair is found once from each side; only the side with the
                // lower id goes on, and the key check below catches anything the first pass
                // already handled.
                if (firstId >= secondId) continue;

                string key = CreateKey(firstId, secondId);
                if (!processed.Add(key)) continue;

                result.Checked++;
                ProcessCandidatePair(doc, element, candidate, result);
            }
        }

        return result;
    }

    /// <summary>
    /// For every collected element, reads its existing joins and unjoins partners whose bounding
    /// boxes no longer overlap within the tolerance. Overlapping partners are counted as Unchanged,
    /// and any failure is counted as Skipped.
    /// </summary>
    private void ProcessExistingJoins(Document doc, List<Element> elements, HashSet<string> processed, JoinOrderResult result)
    {
        foreach (Element first in elements)
        {
            if (first == null) continue;

            ICollection<ElementId> joinedIds;
            try
            {
                joinedIds = JoinGeometryUtils.GetJoinedElements(doc, first);
            }
            catch
            {
                // If the joined list cannot be read, the element is left alone and no counter
                // changes.
                continue;
            }

            if (joinedIds == null) continue;

            foreach (ElementId joinedId in joinedIds)
            {
                Element second = doc.GetElement(joinedId);
                // IsSupported also returns false for a null element, so ids that no longer resolve
                // are dropped here.
                if (!IsSupported(second)) continue;

                long firstId = first.Id.Value;
                long secondId = second.Id.Value;
                string key = CreateKey(firstId, secondId);
                // A join appears in both elements' lists; the order-independent key lets only the
                // first sighting through.
                if (!processed.Add(key)) continue;

                result.Checked++;
                try
                {
                    BoundingBoxXYZ firstBox = first.get_BoundingBox(null);
                    BoundingBoxXYZ secondBox = second.get_BoundingBox(null);
                    // A pair whose box cannot be read is skipped but still counts in Checked.
                    if (firstBox == null || secondBox == null)
                    {
                        result.Skipped++;
                        continue;
                    }
                    if (!BoundingBoxesOverlap(firstBox, secondBox))
                    {
                        JoinGeometryUtils.UnjoinGeometry(doc, first, second);
                        result.Unjoined++;
                    }
                    else
                    {
                        result.Unchanged++;
                    }
                }
                catch
                {
                    result.Skipped++;
                }
            }
        }
    }

    /// <summary>
    /// Joins a new pair if the rule allows it and the two are not already joined. Rule rejections
    /// and exceptions from the Revit calls both count as Skipped.
    /// </summary>
    private void ProcessCandidatePair(Document doc, Element first, Element second, JoinOrderResult result)
    {
        try
        {
            if (!CanProcessPair(first, second))
            {
                result.Skipped++;
                return;
            }

            if (JoinGeometryUtils.AreElementsJoined(doc, first, second))
            {
                result.Unchanged++;
                return;
            }

            JoinGeometryUtils.JoinGeometry(doc, first, second);
            result.Joined++;
        }
        catch
        {
            result.Skipped++;
        }
    }

    /// <summary>
    /// Accepts a pair only if both elements are supported, distinct and have a non-negative
    /// priority from JoinOrderRule.
    /// </summary>
    private bool CanProcessPair(Element first, Element second)
    {
        if (first == null || second == null) return false;
        if (first.Id == second.Id) return false;
        if (!IsSupported(first) || !IsSupported(second)) return false;

        int firstPriority = JoinOrderRule.GetPriority(first);
        int secondPriority = JoinOrderRule.GetPriority(second);
        if (firstPriority < 0 || secondPriority < 0) return false;

        if (first.Category.BuiltInCategory == Autodesk.Revit.DB.BuiltInCategory.OST_Walls &&
            second.Category.BuiltInCategory == Autodesk.Revit.DB.BuiltInCategory.OST_Walls)
        {
            // Two walls are accepted only when one has priority 200 and the other 100, in either
            // order; every other wall-wall combination is rejected.
            return (firstPriority == 200 && secondPriority == 100) ||
                   (firstPriority == 100 && secondPriority == 200);
        }

        // For any other pair, equal priorities mean there is nothing to decide, so the pair is
        // rejected.
        if (firstPriority == secondPriority) return false;
        return true;
    }

    /// <summary>
    /// Compares the category id with four fixed values; an element with no category is never
    /// supported.
    /// </summary>
    private bool IsSupported(Element element)
    {
        if (element == null || element.Category == null) return false;
        long categoryId = element.Category.Id.Value;
        return categoryId == -2001330L ||
               categoryId == -2001320L ||
               categoryId == -2000032L ||
               categoryId == -2000011L;
    }

    private List<Element> CollectElements(Document doc)
    {
        List<Element> result = new List<Element>();
        foreach (BuiltInCategory category in Categories)
        {
            result.AddRange(new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(x => x != null));
        }
        // Keeps the first element for each id in case the same element came from more than one
        // category query.
        return result.GroupBy(x => x.Id.Value).Select(x => x.First()).ToList();
    }

    private string CreateKey(long first, long second)
    {
        // Order-independent key, for example (7, 3) and (3, 7) both give "3:7".
        return first < second
            ? first + ":" + second
            : second + ":" + first;
    }

    private bool BoundingBoxesOverlap(BoundingBoxXYZ first, BoundingBoxXYZ second)
    {
        // Boxes within this gap still count as overlapping: with first.Max.X = 1.0 and
        // second.Min.X = 1.0000005, 1.0 is not below 0.9999995, so no axis rejects the pair.
        double offset = 0.000001;
        if (first.Max.X < second.Min.X - offset) return false;
        if (second.Max.X < first.Min.X - offset) return false;
        if (first.Max.Y < second.Min.Y - offset) return false;
        if (second.Max.Y < first.Min.Y - offset) return false;
        if (first.Max.Z < second.Min.Z - offset) return false;
        if (second.Max.Z < first.Min.Z - offset) return false;
        return true;
    }
}
