/*
 * Finds unused elements in the active Revit model and groups them by a readable name so the user
 * can tick which groups to delete, then deletes them in one or up to three passes. Unused collects
 * the candidates, Groups buckets them through GroupName, and Execute turns the names of unticked
 * groups into a keep set for Run. Run deletes each pass in its own transaction, with
 * SilentFailures suppressing failure dialogs, and recomputes the unused elements after each pass.
 * All passes are then merged into a single undo step.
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
/// Model ishlatilmagan elementlarni (Purge unused) turlari bo'yicha tanlab o'chiradi.
/// Tayyor Document.GetUnusedElements() + bir-birini ochib boruvchi o'chirish:
/// o'chirilgan tip/material ishlatilmagan bo'lib qoladi, keyingi aylanmada ular ham o'chadi.
/// Hammasi bitta tranzaksiya guruhi → qaytarib olish mumkin (Ctrl+Z).
/// Sviaz turlari (RevitLinkType) va ko'rinishlar (View) tegilmaydi.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PurgeUnusedCommand : IExternalCommand
{
	private const string Title = "PelraRel - Тозалаш";

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		if (!LicenseGuard.Demand(GetType()))
			return Result.Cancelled;
		try
		{
			Document? doc = commandData.Application.ActiveUIDocument?.Document;
			if (doc == null)
				return Result.Cancelled;

			// If no unused element is found, the command shows a message and ends as Succeeded
			// without opening the form.
			var groups = Groups(doc, Unused(doc));
			if (groups.Count == 0)
			{
				LTaskDialog.Show(Title, Lang.Pick("Ишлатилмаган элементлар йўқ.", "Неиспользуемых элементов нет."));
				return Result.Succeeded;
			}
			var f = new OptionsForm(Lang.Pick("Ишлатилмаганларни тозалаш", "Удаление неиспользуемых"),
				Lang.Pick("Топилди: ", "Найдено: ") + groups.Sum(g => g.Ids.Count), 560);
			var list = f.AddCheckedList(Lang.Pick("Нималар ўчирилсин:", "Что удалить:"), groups.Cast<object>(), true, 260);
			var chkCascade = f.AddCheck(Lang.Pick(
				"Ўчиришдан кейин бўшаганларини ҳам ўчириш (3 мартагача)",
				"После удаления удалять и освободившиеся (до 3 проходов)"), true);
			f.AddNote(Lang.Pick(
				"Ҳаммаси битта амалда — Ctrl+Z билан қайтариш мумкин. Связлар ва кўринишлар ўчирилмайди.",
				"Всё одной операцией — можно отменить Ctrl+Z. Связи и виды не удаляются."), 2);
			// Returning null lets OK through; any text blocks it, so the form cannot close with no
			// group ticked.
			f.Validator = () => list.CheckedItems.Count > 0 ? null : Lang.Pick("Камида битта гуруҳни белгиланг.", "Отметьте хотя бы одну группу.");
			if (!f.ShowOk(Lang.Pick("Ўчириш", "Удалить")))
				return Result.Cancelled;

			// Only the first pass uses the ticked ids directly, so later passes need the names of
			// the unticked groups to avoid deleting from them.
			var keep = new HashSet<string>(groups.Where(g => !list.CheckedItems.Contains(g)).Select(g => g.Name));
			var ids = list.CheckedItems.Cast<Group>().SelectMany(g => g.Ids).ToList();
			// Ticking the cascade option gives three passes and leaving it unticked gives one. The
			// result n is the total from Run.
			int n = Run(doc, ids, chkCascade.Checked ? 3 : 1, keep);
			LTaskDialog.Show(Title, Lang.Pick("Ўчирилди: ", "Удалено: ") + n);
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			message = ex.Message;
			ErrorReporter.Show(Title, ex);
			return Result.Failed;
		}
	}

	/// <summary>Ishlatilmagan, tegilmaydigan narsalar chiqarilgan element ID-lari ro'yxati (Purge Unused oynasi uchun).</summary>
	public static ICollection<ElementId> Unused(Document doc)
	{
		ICollection<ElementId> ids = doc.GetUnusedElements(new HashSet<ElementId>());
		// Link types and views are dropped here, so they never appear in a group or in a later
		// pass.
		return ids.Where(id => doc.GetElement(id) is not RevitLinkType && doc.GetElement(id) is not View).ToList();
	}

	private sealed class Group
	{
		public string Name = "";
		public List<ElementId> Ids = new List<ElementId>();
		public override string ToString() => Name + "  (" + Ids.Count + ")";
	}

	/// <summary>
	/// FamilySymbol is tested before ElementType because a FamilySymbol is also an ElementType. An
	/// element without a category falls through to the later branches, and the last branch can
	/// yield the .NET type name.
	/// </summary>
	private static string GroupName(Element e)
	{
		if (e is FamilySymbol sym && sym.Category != null)
			return Lang.Pick("Оила турлари: ", "Типы семейств: ") + sym.Category.Name;
		if (e is Family fam && fam.FamilyCategory != null)
			return Lang.Pick("Оилалар: ", "Семейства: ") + fam.FamilyCategory.Name;
		if (e is Material)
			return Lang.Pick("Материаллар", "Материалы");
		if (e is ElementType et)
			return Lang.Pick("Тизим турлари: ", "Системные типы: ") + (et.Category != null ? et.Category.Name : et.GetType().Name);
		return e.Category?.Name ?? e.GetType().Name;
	}

	private static List<Group> Groups(Document doc, IEnumerable<ElementId> ids)
	{
		var map = new Dictionary<string, Group>();
		foreach (ElementId id in ids)
		{
			Element? e = doc.GetElement(id);
			if (e == null)
				continue;
			string name = GroupName(e);
			if (!map.TryGetValue(name, out Group? g))
				map[name] = g = new Group { Name = name };
			g.Ids.Add(id);
		}
		// Groups are sorted by name, case-insensitively, in the current culture.
		return map.Values.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>
	/// Berilgan elementlarni o'chiradi; har aylanma alohida tranzaksiyada, hammasi bitta tranzaksiya guruhida.
	/// Keyingi aylanmalarda yangi bo'shagan ishlatilmaganlar (keepGroups guruhlaridan tashqari) ham o'chiriladi.
	/// </summary>
	public static int Run(Document doc, IList<ElementId> first, int passes, ICollection<string> keepGroups)
	{
		int total = 0;
		IList<ElementId> remaining = first;
		using (TransactionGroup txg = new TransactionGroup(doc, "PelraRel: ишлатилмаганларни тозалаш"))
		{
			txg.Start();
			// Example with passes 3: pass 1 deletes the ticked families, which leaves types and
			// materials used only by them unused. Pass 2 deletes those unless their group name is
			// in keepGroups. The loop ends early when nothing remains.
			for (int p = 0; p < passes && remaining.Count > 0; p++)
			{
				int deleted = 0;
				Transaction tx = new Transaction(doc, "PelraRel: тозалаш " + (p + 1));
				try
				{
					tx.Start();
					FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
					fho.SetFailuresPreprocessor(new SilentFailures());
					fho.SetClearAfterRollback(true);
					tx.SetFailureHandlingOptions(fho);
					foreach (ElementId id in remaining)
					{
						try
						{
							// An earlier Delete in the same pass may already have removed this
							// element as a dependent, so it is skipped and not counted. Each
							// failing Delete is swallowed, so one element cannot abort the pass.
							if (doc.GetElement(id) == null)
								continue;
							doc.Delete(id);
							// Each successful Delete call counts once, even when Revit removes
							// dependents along with it.
							deleted++;
						}
						catch
						{
						}
					}
					// A commit that does not end as Committed drops this pass's count, and the
					// zero count ends the loop.
					if (tx.Commit() != TransactionStatus.Committed)
						deleted = 0;
				}
				finally
				{
					tx?.Dispose();
				}
				total += deleted;
				if (deleted == 0)
					break;
				// A group name that did not exist at the first scan is not in keepGroups, so its
				// elements are deleted in later passes.
				remaining = Unused(doc).Where(id =>
				{
					Element? e = doc.GetElement(id);
					return e != null && !keepGroups.Contains(GroupName(e));
				}).ToList();
			}
			// Assimilate merges every pass transaction into one undo step.
			txg.Assimilate();
		}
		return total;
	}

	/// <summary>Ogohlantirishlarni o'chiradi, xatolarni imkon bo'lsa hal qiladi — dialog chiqmaydi.</summary>
	private sealed class SilentFailures : IFailuresPreprocessor
	{
		public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
		{
			bool changed = false;
			foreach (FailureMessageAccessor msg in a.GetFailureMessages())
			{
				// Warnings are removed outright. Errors are resolved only when Revit offers a
				// resolution, and other errors are left as they are.
				if (msg.GetSeverity() == FailureSeverity.Warning)
					a.DeleteWarning(msg);
				else if (msg.HasResolutions())
				{
					a.ResolveFailure(msg);
					changed = true;
				}
			}
			// ProceedWithCommit is returned after a resolution so the commit goes on with the
			// resolved failures, and Continue is returned otherwise.
			return changed ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
		}
	}
}
