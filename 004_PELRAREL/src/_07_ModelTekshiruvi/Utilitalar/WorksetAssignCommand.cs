/*
 * Moves elements of a workshared model into a chosen user workset by writing each element's
 * workset parameter. Execute asks on a form for the target workset, a scope (selection, active
 * view or whole model) and the categories to include. It filters the elements to match and calls
 * Run inside one transaction. Run tallies moved, already-in-place and failed elements into a
 * Report, which Execute shows.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel._10_MEP.Common;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar;

/// <summary>
/// Tanlangan / ko'rinish / butun model elementlarini berilgan rabochiy to'plamga o'tkazadi
/// (WorksetParam orqali).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class WorksetAssignCommand : IExternalCommand
{
	private const string Title = "PelraRel - Ишчи тўпламлар";

	private sealed class WsItem
	{
		public Workset Ws = null!;
		public override string ToString() => Ws.Name;
	}

	private sealed class CatItem
	{
		public ElementId Id = ElementId.InvalidElementId;
		public string Name = "";
		public int Count;
		public override string ToString() => $"{Name}  ({Count})";
	}

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		if (!LicenseGuard.Demand(GetType()))
			return Result.Cancelled;
		try
		{
			UIDocument? uidoc = commandData.Application.ActiveUIDocument;
			if (uidoc == null)
				return Result.Cancelled;
			Document doc = uidoc.Document;

			// A model that is not workshared has no user worksets to pick, so the command stops
			// before the form.
			if (!doc.IsWorkshared)
			{
				LTaskDialog.Show(Title,
					Lang.Pick("Модел биргаликдаги ишга (совместная работа) ўтказилмаган — ишчи тўпламлар йўқ.",
					          "Модель не переведена в режим совместной работы — рабочих наборов нет."));
				return Result.Cancelled;
			}
			var wsList = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets()
				.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase).Select(w => new WsItem { Ws = w }).ToList();

			var selIds = uidoc.Selection.GetElementIds();

			var f = new OptionsForm(Lang.Pick("Ишчи тўпламга ўтказиш", "Перенос в рабочий набор"),
			                        Lang.Pick("Элементларни категория бўйича ишчи тўпламга ўтказиш",
			                                  "Перенос элементов в рабочий набор по категориям"), 560);
			var cbWs = f.AddCombo(Lang.Pick("Ишчи тўплам:", "Рабочий набор:"), wsList.Cast<object>());
			// The scope defaults to the selection when something is selected and to the active
			// view otherwise. Index 0, 1 and 2 map to selection, active view and whole model
			// below.
			var cbWhere = f.AddCombo(Lang.Pick("Қаерда:", "Где:"),
				new[] { Lang.Pick("Танланганлар (", "Выделенные (") + selIds.Count + ")",
				        Lang.Pick("Актив кўриниш", "Активный вид"),
				        Lang.Pick("Бутун модел", "Вся модель") }, selIds.Count > 0 ? 0 : 1);
			// The category list and its counts come from the whole model whatever scope is chosen.
			// All categories start ticked only when a selection exists.
			var cats = Categories(ParamSearchCommand.ModelElements(doc, null));
			var clist = f.AddCheckedList(Lang.Pick("Категориялар:", "Категории:"), cats.Cast<object>(), selIds.Count > 0, 220);
			f.AddNote(Lang.Pick(
				"Танланганлар билан ишласангиз, барча категориялар белгиланган. Банд (бошқа фойдаланувчига тегишли) элементлар ўтказилмайди.",
				"При работе с выделенными отмечены все категории. Занятые другими пользователями элементы не переносятся."), 2);
			f.Validator = () => clist.CheckedItems.Count > 0 ? null : Lang.Pick("Камида битта категорияни белгиланг.", "Отметьте хотя бы одну категорию.");
			if (!f.ShowOk(Lang.Pick("Ўтказиш", "Перенести")))
				return Result.Cancelled;

			var catIds = new HashSet<ElementId>(clist.CheckedItems.Cast<CatItem>().Select(c => c.Id));
			// Selection ids that no longer resolve are dropped. Elements without a category, or
			// outside the ticked categories, are excluded.
			var els = (cbWhere.SelectedIndex == 0
					? selIds.Select(doc.GetElement).Where(e => e != null)
					: ParamSearchCommand.ModelElements(doc, cbWhere.SelectedIndex == 1 ? doc.ActiveView.Id : null))
				.Where(e => e.Category != null && catIds.Contains(e.Category!.Id)).ToList();

			Report rep;
			// Run needs an open transaction to write the parameter. Committing once makes the
			// whole move one undo step.
			using (Transaction txg = new Transaction(doc, "PelraRel: ишчи тўпламга ўтказиш"))
			{
				txg.Start();
				rep = Run(els, ((WsItem)cbWs.SelectedItem!).Ws.Id);
				txg.Commit();
			}
			LTaskDialog.Show(Title, Lang.Pick("Ўтказилди: ", "Перенесено: ") + rep.Moved +
				Lang.Pick("\nАллақачон шу тўпламда: ", "\nУже в этом наборе: ") + rep.Same +
				(rep.Failed > 0 ? Lang.Pick("\nЎтказиб бўлмади: ", "\nНе удалось: ") + rep.Failed : ""));
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			message = ex.Message;
			ErrorReporter.Show(Title, ex);
			return Result.Failed;
		}
	}

	/// <summary>
	/// Elements are grouped by category id, the name is taken from the first element of each group,
	/// and the list is sorted case-insensitively.
	/// </summary>
	private static List<CatItem> Categories(IEnumerable<Element> els) =>
		els.GroupBy(e => e.Category!.Id).Select(g => new CatItem {
				Id = g.Key, Name = g.First().Category!.Name, Count = g.Count()
			}).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

	/// <summary>
	/// Counters filled by Run. Moved, Same and Failed add up to the number of elements passed in.
	/// </summary>
	public sealed class Report
	{
		public int Moved;
		public int Same;
		public int Failed;
	}

	/// <summary>Transaksiya ichida bajarilsa bo'ladi (WorksetParam / WorksetId API-lar).</summary>
	public static Report Run(IEnumerable<Element> els, WorksetId target)
	{
		Report rep = new Report();
		foreach (Element e in els)
		{
			try
			{
				// Elements already in the target workset are counted as Same and are not written.
				if (e.WorksetId == target)
				{
					rep.Same++;
					continue;
				}
				// Example: 10 elements with 3 already in the target and 1 with a read-only
				// parameter give Moved 6, Same 3 and Failed 1. A false return from Set or any
				// exception also counts as Failed, so one element never stops the loop.
				Parameter? p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
				if (p == null || p.IsReadOnly)
					rep.Failed++;
				else if (p.Set(target.IntegerValue))
					rep.Moved++;
				else
					rep.Failed++;
			}
			catch
			{
				rep.Failed++;
			}
		}
		return rep;
	}
}
