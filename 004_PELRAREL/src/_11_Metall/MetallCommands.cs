/*
 * Revit commands for steel connections: find new joints among picked members and create them, edit
 * or rebuild existing ones, delete them, and number steel parts into positions. Edit and Update
 * both hand their records to SteelUpdate.Run, which rebuilds each record in its own transaction
 * inside one group. Every Execute first checks the licence and returns Cancelled if it is refused.
 * Four commands map a user cancel to Cancelled; every command reports other exceptions to
 * CrashReporter, copies the text to message and returns Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace PelraRel._11_Metall
{
    /// <summary>Топланган конструкцияларни автоматик топиш ва туташув яратиш (Auto-Connect).</summary>
	[Transaction(TransactionMode.Manual)]
	public sealed class MetallAutoConnectCommand : IExternalCommand
	{
		/// <summary>
		/// Works on the current selection when any of it passes the member filter, and otherwise
		/// asks for an interactive pick.
		/// </summary>
		public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
		{
			if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
			var uidoc = data.Application.ActiveUIDocument;
			var doc = uidoc.Document;
			try
			{
				var filter = new MemberFilter(true, true);
				var picked = uidoc.Selection.GetElementIds()
				    .Select(id => doc.GetElement(id)).Where(filter.AllowElement).ToList();
				// Pre-selected elements that fail the filter are dropped, so a selection with no
				// members falls through to the pick prompt.
				if (picked.Count == 0)
				{
					picked = uidoc.Selection.PickObjects(ObjectType.Element, filter,
					        Lang.Pick("Металл каркас элементларини танланг (рамка билан ҳам бўлади) ва «Готово»ни босинг",
					            "Выберите элементы металлокаркаса (можно рамкой) и нажмите «Готово»"))
					    .Select(r => doc.GetElement(r)).ToList();
				}
				// Pressing Esc during the pick throws OperationCanceledException, which is caught
				// below; finishing with nothing chosen ends here instead.
				if (picked.Count == 0) return Result.Cancelled;

				var found = SteelAutoScanner.Scan(doc, picked, true, 300d); // фақат янги (очиқ) туташувлар
				// Column bases are counted apart because they are left out of the per-kind summary
				// and are created only when the user ticks the checkbox.
				int bases = found.Count(x => x.Kind == SteelConnectionKind.ColumnBase);
				var sb = new StringBuilder();
				// One summary line per non-base kind with its count; for example three joints of
				// one kind and two of another give two lines.
				foreach (var grp in found.Where(x => x.Kind != SteelConnectionKind.ColumnBase)
				    .GroupBy(x => x.Kind))
					sb.AppendLine("• " + SteelConnectionRecord.KindName(grp.Key) + ": " + grp.Count());
				if (bases > 0) sb.AppendLine(Lang.Pick("• Колонна базаси (остида колонна йўқ): ", "• База колонны (без колонны снизу): ") + bases);
				if (found.Count == 0)
				{
					LTaskDialog.Show(SteelUi.Title, Lang.Pick(
					    "Танланган элементлар орасида янги туташув топилмади (мавжудлари қайта яратилмайди).",
					    "Среди выбранных элементов новых узлов не найдено (существующие не пересоздаются)."));
					return Result.Cancelled;
				}

				var dlg = new LTaskDialog(SteelUi.Title)
				{
				    MainInstruction = Lang.Pick("Топилди: ", "Найдено: ") + found.Count + Lang.Pick(" та туташув", " узлов"),
				    MainContent = sb.ToString().TrimEnd() + Lang.Pick("\n\nҲар тур учун охирги ишлатилган созламалар қўлланади (туташув тугмасидаги ойна).",
				        "\n\nДля каждого типа применяются последние использованные настройки (окно кнопки узла)."),
				    // Колонна базаларини масса бўйича яратмаслик — хавфсизроқ, ҳоҳлаганлар танлаб олсин
				    CommonButtons = TaskDialogCommonButtons.Cancel,
				};
				// The checkbox is shown only when bases were found, and withBases reads it only in
				// that case.
				if (bases > 0) dlg.VerificationText = Lang.Pick("Колонна базаларини ҳам яратиш", "Создать также базы колонн");
				dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Яратиш", "Создать"));
				if (dlg.Show() != TaskDialogResult.CommandLink1) return Result.Cancelled;
				bool withBases = bases > 0 && dlg.WasVerificationChecked();

				SteelUi.PrepareKm(doc);
				// Settings are cached by kind plus profile. Only column bases with a non-null A
				// get a detected profile, so every other kind loads its settings once. Two bases
				// on the same profile share one Load, and a base on a different profile triggers a
				// second one.
				var cache = new Dictionary<string, SteelConnectionSettings>();
				var created = new List<SteelConnectionRecord>();
				var fails = new List<string>();
				// The group plus Assimilate turns all creations into a single undo step.
				using (var tg = new TransactionGroup(doc, "PelraRel: автоматик туташувлар"))
				{
					tg.Start();
					foreach (var c in found)
					{
						if (c.Kind == SteelConnectionKind.ColumnBase && !withBases) continue;
						string profile = c.Kind == SteelConnectionKind.ColumnBase && c.A != null ? SteelProfiles.Detect(c.A) : string.Empty;
						string key = c.Kind + "|" + profile;
						if (!cache.TryGetValue(key, out var s)) cache[key] = s = SteelSettingsStore.Load(c.Kind, profile);
						// A null result is not counted as created; the fails list is passed on to
						// the report.
						var r = SteelUi.CreateOne(doc, c.Kind, c.A, c.B, s, fails);
						if (r != null) created.Add(r);
					}
					tg.Assimilate();
				}
				SteelUi.Report(Lang.Pick("Автоматик туташувлар", "Автоматические узлы"), created, fails);
				// Succeeded only if at least one connection was created.
				return created.Count > 0 ? Result.Succeeded : Result.Cancelled;
			}
			catch (OperationCanceledException) { return Result.Cancelled; }
			catch (System.Exception ex) { CrashReporter.Report("MetallAutoConnectCommand", ex, "command", false); message = ex.Message; return Result.Failed; }
		}
	}

	/// <summary>Туташувни таҳрирлаш: қисмини (пластина, болт…) танланг — созламалар ойнаси очилади.</summary>
	[Transaction(TransactionMode.Manual)]
	public sealed class MetallEditCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
		{
			if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
			var uidoc = data.Application.ActiveUIDocument;
			var doc = uidoc.Document;
			try
			{
				var recs = SteelUi.PickConnections(uidoc, Lang.Pick("Туташув қисмини (пластина, болт…) танланг", "Выберите деталь узла (пластину, болт…)"));
				if (recs.Count == 0)
				{
					LTaskDialog.Show(SteelUi.Title, Lang.Pick("Танланган элементда PelraRel туташув маълумоти топилмади.",
					    "У выбранного элемента нет данных узла PelraRel."));
					return Result.Cancelled;
				}
				// A single settings form edits one settings object seeded from the first record,
				// so mixed kinds are rejected before it opens.
				var kind = recs[0].Kind;
				if (recs.Any(r => r.Kind != kind))
				{
					LTaskDialog.Show(SteelUi.Title, Lang.Pick("Бир хил турдаги туташувларни танланг (масалан фақат «Балка — колонна»).",
					    "Выберите узлы одного типа (например, только «Балка — колонна»)."));
					return Result.Cancelled;
				}
				SteelConnectionSettings settings;
				// When several connections are picked, the button caption shows their count, e.g.
				// "Обновить (3)".
				using (var form = new SteelSettingsForm(recs[0].Settings, recs.Count > 1 ? Lang.Pick("Янгилаш (", "Обновить (") + recs.Count + ")" : Lang.Pick("Янгилаш", "Обновить")))
				{
				    if (form.ShowDialog() != global::System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
				    settings = form.Result;
				}
				// The settings from the form are applied to every picked record.
				return SteelUpdate.Run(doc, recs, settings, Lang.Pick("Туташув таҳрирланди", "Узел изменён"));
			}
			catch (OperationCanceledException) { return Result.Cancelled; }
			catch (System.Exception ex) { CrashReporter.Report("MetallEditCommand", ex, "command", false); message = ex.Message; return Result.Failed; }
		}
	}

	/// <summary>Барча (ёки танланган) туташувларни сақланган созламалар билан янгилаш: геометрия/позиция/тур ўзгарганда ахамиятли.</summary>
	[Transaction(TransactionMode.Manual)]
	public sealed class MetallUpdateCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
		{
			if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
			var uidoc = data.Application.ActiveUIDocument;
			var doc = uidoc.Document;
			try
			{
				List<SteelConnectionRecord> recs;
				// If any pre-selected element is a connection part, only the picked connections
				// are rebuilt; otherwise the whole model is rebuilt after confirmation.
				bool hasSel = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Any(SteelStorage.IsPart);
				if (hasSel) recs = SteelUi.PickConnections(uidoc, string.Empty);
				else
				{
					recs = SteelStorage.All(doc);
					if (recs.Count == 0)
					{
						LTaskDialog.Show(SteelUi.Title, Lang.Pick("Моделда PelraRel металл туташувлари йўқ.", "В модели нет металлических узлов PelraRel."));
						return Result.Cancelled;
					}
					var ask = new LTaskDialog(SteelUi.Title)
					{
					    MainInstruction = Lang.Pick("Барча туташувларни янгилаш: ", "Обновить все узлы: ") + recs.Count + Lang.Pick(" та", " шт."),
					    MainContent = Lang.Pick("Колонна ва балкалар силжиган ёки кесими ўзгарган бўлса, туташувлар сақланган созламалар билан қайта қурилади.\nФақат баъзиларини янгилаш учун уларнинг қисмини танлаб, буйруқни қайта ишга туширинг.",
					            "Если колонны и балки сместились или изменилось сечение, узлы будут перестроены с сохранёнными настройками.\nЧтобы обновить только некоторые, выберите их детали и запустите команду снова."),
					    CommonButtons = TaskDialogCommonButtons.Cancel,
					};
					ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Янгилаш", "Обновить"));
					if (ask.Show() != TaskDialogResult.CommandLink1) return Result.Cancelled;
				}
				// Null settings make each record rebuild with its own stored settings.
				return SteelUpdate.Run(doc, recs, null, Lang.Pick("Туташувлар янгиланди", "Узлы обновлены"));
			}
			catch (OperationCanceledException) { return Result.Cancelled; }
			catch (System.Exception ex) { CrashReporter.Report("MetallUpdateCommand", ex, "command", false); message = ex.Message; return Result.Failed; }
		}
	}

	static class SteelUpdate
	{
		/// <summary>
		/// Rebuilds each record in a separate transaction, so a failure rolls back only that record
		/// and the loop goes on. The surrounding group merges all successful rebuilds into one undo
		/// entry named after head. It returns Succeeded only if at least one rebuild worked.
		/// </summary>
		public static Result Run(Document doc, List<SteelConnectionRecord> recs, SteelConnectionSettings s, string head)
		{
			SteelUi.PrepareKm(doc);
			var ok = new List<SteelConnectionRecord>();
			var fails = new List<string>();
			using (var tg = new TransactionGroup(doc, "PelraRel: " + head))
			{
				tg.Start();
				foreach (var r in recs)
				{
					using (var tx = new Transaction(doc, "PelraRel: туташувни қайта қуриш"))
					{
						tx.Start();
						SteelUi.Quiet(tx);
						try
						{
							// With shared settings, each record gets its own clone, so the Kind
							// assignment below never changes the caller's object or another
							// record.
							var ns = s != null ? s.Clone() : r.Settings; // «Янгилаш» — сақланган, ҳаммаси учун бир хил
							// The record keeps its own kind even when the settings came from the
							// form.
							if (s != null) ns.Kind = r.Kind;
							ok.Add(SteelConnectionEngine.Rebuild(doc, r, ns));
							tx.Commit();
						}
						catch (System.Exception ex)
						{
							// The failure text is prefixed with the kind name so the report can
							// tell which joint failed.
							tx.RollBack();
							fails.Add(SteelConnectionRecord.KindName(r.Kind) + ": " + ex.Message);
						}
					}
				}
				tg.Assimilate();
			}
			SteelUi.Report(head, ok, fails);
			return ok.Count > 0 ? Result.Succeeded : Result.Cancelled;
		}
	}

	/// <summary>Туташувни ўчириш — қисмларини танлаб, бутун узлани битта буйруқ билан.</summary>
	[Transaction(TransactionMode.Manual)]
	public sealed class MetallDeleteCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
		{
			if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
			var uidoc = data.Application.ActiveUIDocument;
			var doc = uidoc.Document;
			try
			{
				var recs = SteelUi.PickConnections(uidoc, Lang.Pick("Ўчириладиган туташув қисмларини танланг ва «Готово»ни босинг",
				    "Выберите детали удаляемых узлов и нажмите «Готово»"));
				if (recs.Count == 0) return Result.Cancelled;
				int removed = 0;
				// All deletions share one transaction. If a Delete throws before Commit, disposing
				// the started transaction rolls back every deletion in this run.
				using (var tx = new Transaction(doc, "PelraRel: туташувларни ўчириш"))
				{
					tx.Start();
					// removed adds up the part counts returned by Delete, so the message shows
					// both connections and parts.
					foreach (var r in recs) removed += SteelConnectionEngine.Delete(doc, r.Id);
					tx.Commit();
				}
				LTaskDialog.Show(SteelUi.Title, Lang.Pick("Ўчирилди: ", "Удалено: ") + recs.Count + Lang.Pick(" та туташув (", " узлов (") + removed + Lang.Pick(" та қисм).", " деталей)."));
				return Result.Succeeded;
			}
			catch (OperationCanceledException) { return Result.Cancelled; }
			catch (System.Exception ex) { CrashReporter.Report("MetallDeleteCommand", ex, "command", false); message = ex.Message; return Result.Failed; }
		}
	}

	// ============================================================
	// Металл қисмларни ҳисоблаш ва позициялаш (BOM COUNT + ADSK_Позиция)
	// Hisoblash va pozitsiyalash (BOM COUNT + ADSK_Позиция)
	// ============================================================
	internal static class SteelBom
	{
		/// <summary>
		/// Returns the instance comment, or an empty string when the parameter is missing or holds
		/// null.
		/// </summary>
		public static string Comment(Element e)
		{
			var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); // тавсиф
			return p != null ? (p.AsString() ?? string.Empty) : string.Empty;
		}
		/// <summary>
		/// Gives a sort rank by comment prefix: plates 0, ribs 1, bolts 2, anchors 3, anything else
		/// 4.
		/// </summary>
		public static int Order(string c)
		{
			if (c.StartsWith("Пл ")) return 0;
			if (c.StartsWith("Қовурға")) return 1;
			if (c.StartsWith("Болт")) return 2;
			if (c.StartsWith("Анкер")) return 3;
			return 4;
		}
		/// <summary>
		/// Only comments ending with an ordinal " кг" count as positionable parts; a comment ending
		/// in "кг" without the space does not.
		/// </summary>
		public static bool IsSteel(string c)
		{
			return c.EndsWith(" кг", System.StringComparison.Ordinal);
		}
	}

	[Transaction(TransactionMode.Manual)]
	public sealed class MetallNumberingCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
		{
			if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
			return Run(data.Application.ActiveUIDocument, ref message);
		}

		/// <summary>
		/// Numbers the selected connection parts, or every part in the model when none are
		/// selected.
		/// </summary>
		internal static Result Run(UIDocument uidoc, ref string message)
		{
			var doc = uidoc.Document;
			try
			{
				var parts = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
				    .Where(SteelStorage.IsPart).ToList();
				bool all = parts.Count == 0;
				if (all)
				{
					parts = SteelStorage.AllParts(doc).Cast<Element>().ToList();
				}
				// Proxies join the list when their comment matches a chosen part's comment; in
				// whole-model mode all proxies join.
				var ids = new HashSet<string>(parts.Select(p => SteelBom.Comment(p)));
				parts.AddRange(SteelStorage.AllProxies(doc)
				    .Where(p => all || ids.Contains(SteelBom.Comment(p))));
				// Parts with equal comments form one position. Groups are ordered by rank and then
				// by ordinal comment text, so a plate group gets position 1 ahead of a bolt group.
				var groups = parts.Where(p => SteelBom.IsSteel(SteelBom.Comment(p))) // «кг» — ҳақиқий, позицияланадиган қисм тавсифи
				    .GroupBy(SteelBom.Comment)
				    .OrderBy(g => SteelBom.Order(g.Key))
				    .ThenBy(g => g.Key, System.StringComparer.Ordinal)
				    .ToList();
				if (groups.Count == 0)
				{
					LTaskDialog.Show(SteelUi.Title, Lang.Pick("Позицияланадиган металл қисмлар топилмади.", "Металлические детали для позиционирования не найдены."));
					return Result.Cancelled;
				}
				using (var tx = new Transaction(doc, "PelraRel: металл қисмларни позициялаш"))
				{
					tx.Start();
					// pos goes up once per group, so every element in a group gets the same
					// number.
					int pos = 1;
					foreach (var g in groups)
					{
						foreach (var e in g)
						{
							var mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
							// The mark is written only when the element has it and it is writable.
							if (mark != null && !mark.IsReadOnly) mark.Set(pos.ToString());
							var up = e.LookupParameter("ADSK_Позиция"); // ADSK_Позиция
							// ADSK_Позиция is set only when it exists, is writable and stores a
							// string.
							if (up != null && !up.IsReadOnly && up.StorageType == StorageType.String) up.Set(pos.ToString());
						}
						pos++;
					}
					tx.Commit();
				}
				// Only DirectShape elements are counted as parts in the message, so elements of
				// other types are left out of the part count.
				LTaskDialog.Show(SteelUi.Title,
				    (all ? Lang.Pick("Моделдаги барча", "Все в модели") : Lang.Pick("Танланган", "Выбранные")) +
				    Lang.Pick(" металл қисмлар позицияланди: ", " металлические детали: позиций ") + groups.Count + Lang.Pick(" та позиция, ", ", деталей ") +
				    groups.Sum(g => g.Count(x => x is DirectShape)) + Lang.Pick(" та қисм.\nПозиция рақами «Марка» параметрида; бир хил қисмлар (тавсиф ва масса бир хил) — битта позиция.",
				        ".\nНомер позиции — в параметре «Марка»; одинаковые детали (описание и масса совпадают) — одна позиция."));
				return Result.Succeeded;
			}
			catch (System.Exception ex) { CrashReporter.Report("MetallNumberingCommand", ex, "command", false); message = ex.Message; return Result.Failed; }
		}
	}
}
