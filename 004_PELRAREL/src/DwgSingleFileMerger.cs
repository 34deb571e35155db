/*
 * Combines several sheet DWG files into one DWG by driving AutoCAD through COM late binding. Merge
 * checks the inputs. Then, for each sheet, it opens the sheet's DWG, activates its first paper
 * layout, moves every viewport except the overall one onto a hidden layer and runs EXPORTLAYOUT
 * into a temporary flat DWG. BuildFinalDwg then measures each flat file and inserts it into a new
 * drawing's Model Space at the scale. It explodes each insert and passes the pieces to
 * DwgTextJoiner. The _sharedAcad field lets both phases reuse one AutoCAD process, and methods
 * that create their own instance quit it themselves; Merge's finally block deletes the temporary
 * flat files whether or not the merge succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PelraRel
{
	// Битта DWG ичига барча листларни жойлаштиради.
	//
	// Ҳар лист DWG очилади, Paper Space Layout EXPORTLAYOUT орқали ясси DWG га ўтказилади,
	// сўнг ясси файллар якуний DWG нинг Model Space'ига ёнма-ён INSERT қилинади.
	public class DwgSingleFileMerger
	{
		/// <summary>
		/// Gap between neighbouring sheets, in sheet units; BuildFinalDwg multiplies it by the
		/// scale, so at 1:100 it becomes 5000 drawing units.
		/// </summary>
		private const double SheetGap = 50.0;
		private const string ViewportLayerName = "PelraRel-VIEWPORT";
		/// <summary>
		/// Upper bound on one EXPORTLAYOUT run (3 minutes) in WaitForExport, counted from when
		/// polling starts.
		/// </summary>
		private const int ExportTimeoutMs = 180000;
		private const int FileReadyTimeoutMs = 30000;
		/// <summary>
		/// WaitForExport gives up after 20 s in which the command has ended and no output file has
		/// appeared.
		/// </summary>
		private const int IdleNoFileMs = 20000;

		/// <summary>
		/// Passed unchanged to DwgTextJoiner.Process for every sheet.
		/// </summary>
		public double DimTextHeight { get; set; }

		/// <summary>
		/// Collects per-sheet problems that did not stop the merge; Merge also joins them into its
		/// error when no sheet could be exported. Never cleared, so messages from earlier Merge
		/// calls on the same instance remain.
		/// </summary>
		public List<string> Warnings { get; } = new List<string>();

		/// <summary>
		/// Used as the uniform insert scale of each flat sheet; zero or negative falls back to 1.
		/// </summary>
		public double ScaleDenominator { get; set; } = 100.0;

		/// <summary>
		/// Takes the inner exception's message when there is one, strips carriage returns and cuts
		/// at the first newline, so "A\r\nB" yields "A"; a message that begins with a newline is
		/// returned whole.
		/// </summary>
		private static string FirstLine(Exception ex)
		{
			string m = ((ex.InnerException ?? ex).Message ?? string.Empty).Replace("\r", string.Empty);
			int nl = m.IndexOf('\n');
			return nl > 0 ? m.Substring(0, nl) : m;
		}

		/// <summary>
		/// Starts AutoCAD from its registered ProgID and throws when the ProgID is unknown; it
		/// makes the window visible and pauses 1.2 s before the caller's first call.
		/// </summary>
		private static object CreateAcad()
		{
			Type type = Type.GetTypeFromProgID("AutoCAD.Application");
			if (type == null)
				throw new InvalidOperationException("AutoCAD топилмади (AutoCAD ўрнатилган бўлиши керак).");
			dynamic app = Activator.CreateInstance(type);
			app.Visible = true;
			Thread.Sleep(1200);
			return app;
		}

		// One AutoCAD for the whole Merge: many DWG sheets reuse a single process
		// instead of spawning a new instance per sheet.
		private object _sharedAcad;

		/// <summary>
		/// Returns the shared instance with ownsAcad false, or a new instance with ownsAcad true;
		/// the caller quits and releases only instances it owns.
		/// </summary>
		private object AcquireAcad(out bool ownsAcad)
		{
			if (_sharedAcad != null)
			{
				ownsAcad = false;
				return _sharedAcad;
			}
			ownsAcad = true;
			return CreateAcad();
		}

		/// <summary>
		/// A failed start is swallowed: the field stays null and each later sheet then gets its own
		/// instance through AcquireAcad.
		/// </summary>
		private void StartSharedAcad()
		{
			if (_sharedAcad != null)
				return;
			try { _sharedAcad = CreateAcad(); }
			catch { _sharedAcad = null; }
		}

		private void StopSharedAcad()
		{
			// The field is cleared before quitting, so AcquireAcad cannot hand out an instance
			// that is being shut down.
			object acad = _sharedAcad;
			_sharedAcad = null;
			if (acad == null)
				return;
			try { ((dynamic)acad).Quit(); } catch { }
			ReleaseComObject(acad);
			// Collecting and waiting for finalizers lets remaining runtime callable wrappers drop
			// their references to the quit process.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		public string Merge(IList<DwgSheetExportInfo> sheets, string outputFile)
		{
			if (sheets == null || sheets.Count == 0)
				throw new InvalidOperationException("Бирлаштириш учун DWG файллар топилмади.");
			if (string.IsNullOrWhiteSpace(outputFile))
				throw new InvalidOperationException("Якуний DWG файл йўли кўрсатилмаган.");

			string outputFolder = Path.GetDirectoryName(outputFile);
			if (string.IsNullOrWhiteSpace(outputFolder))
				throw new InvalidOperationException("Якуний DWG папкаси аниқланмади.");
			if (!Directory.Exists(outputFolder))
				Directory.CreateDirectory(outputFolder);

			// Removing an older output first means the File.Exists check after SaveAs in
			// BuildFinalDwg passes only for a file written in this run.
			if (File.Exists(outputFile))
			{
				try { File.Delete(outputFile); }
				catch (Exception ex) { throw new InvalidOperationException("Эски якуний DWG файлини ўчириб бўлмади.\n\n" + outputFile + "\n\n" + ex.Message, ex); }
			}

			List<DwgSheetExportInfo> exportSheets = new List<DwgSheetExportInfo>();
			foreach (DwgSheetExportInfo sheet in sheets)
			{
				// Entries without a path are skipped silently, but a path that does not exist
				// aborts the whole merge before AutoCAD starts.
				if (sheet == null || string.IsNullOrWhiteSpace(sheet.DwgPath))
					continue;
				if (!File.Exists(sheet.DwgPath))
					throw new FileNotFoundException("Лист DWG файли топилмади.\n\nЛист: " + sheet.SheetNumber, sheet.DwgPath);
				exportSheets.Add(sheet);
			}

			if (exportSheets.Count == 0)
				throw new InvalidOperationException("Яроқли лист DWG файли топилмади.");

			List<string> flatFiles = new List<string>();
			// Registered before any COM call and disposed in finally, after AutoCAD is stopped.
			AcadMessageFilter messageFilter = AcadMessageFilter.Register();

			try
			{
				// One-based sheet counter, used in the flat file names.
				int index = 0;

				// One shared AutoCAD serves every sheet.
				List<DwgSheetExportInfo> exportedList = new List<DwgSheetExportInfo>();
				StartSharedAcad();

				foreach (DwgSheetExportInfo sheet in exportSheets)
				{
					index++;
					try
					{
						string flatFile;
						try
						{
							flatFile = ExportLayoutInFreshAutoCAD(sheet, outputFolder, index);
						}
						catch when (_sharedAcad != null)
						{
							// Shared instance failed: tear it down, then retry
							// this one sheet on a fresh instance and resume.
							StopSharedAcad();
							// With the shared instance stopped, AcquireAcad creates a private
							// instance for this retry and quits it afterwards; a second failure
							// reaches the outer catch.
							flatFile = ExportLayoutInFreshAutoCAD(sheet, outputFolder, index);
							StartSharedAcad();
						}
						// flatFiles and exportedList are appended together, so their entries stay
						// paired by index for BuildFinalDwg; a sheet that fails both attempts is
						// left out of both.
						flatFiles.Add(flatFile);
						exportedList.Add(sheet);
					}
					catch (Exception ex)
					{
						// A failed sheet only adds a warning, and the loop goes on with the next
						// sheet.
						Warnings.Add("Лист " + sheet.SheetNumber + " ягона DWG га қўшилмади (алоҳида DWG файли сақланди): " + FirstLine(ex));
						// Restart the shared AutoCAD if it was torn down.
						StartSharedAcad();
					}
				}

				// The merge fails only when no sheet at all was exported; otherwise the warnings
				// describe the skipped ones.
				if (exportedList.Count == 0)
					throw new InvalidOperationException(
						"AutoCAD листларни Model Space га ўтказа олмади.\n\n" +
						string.Join("\n", Warnings));

				return BuildFinalDwg(exportedList, flatFiles, outputFile);
			}
			finally
			{
				// Runs on success and on failure: the shared AutoCAD is quit before the temporary
				// flat files are deleted; a file that cannot be deleted is left in place.
				StopSharedAcad();
				messageFilter.Dispose();

				foreach (string flatFile in flatFiles)
				{
					try
					{
						if (File.Exists(flatFile))
							File.Delete(flatFile);
					}
					catch { }
				}
			}
		}

		// Opens one sheet DWG, activates its first Paper Space Layout and flattens it
		// with EXPORTLAYOUT into a temporary DWG next to the output file.
		private string ExportLayoutInFreshAutoCAD(DwgSheetExportInfo sheet, string outputFolder, int index)
		{
			// The cleaned sheet number, the one-based index and a fresh GUID make the name unique
			// in the output folder, e.g. "_PelraRel_FLAT_A-101_3_" followed by 32 hex digits and
			// ".dwg".
			string safeSheetNumber = MakeSafeName(sheet.SheetNumber);
			string flatPath = Path.Combine(
				outputFolder,
				"_PelraRel_FLAT_" + safeSheetNumber + "_" + index.ToString() + "_" + Guid.NewGuid().ToString("N") + ".dwg");

			object acad = null;
			bool ownsAcad = false;
			dynamic documents = null;
			dynamic doc = null;
			dynamic layouts = null;
			dynamic paperLayout = null;

			try
			{
				// Reuse the shared AutoCAD when there is one.
				acad = AcquireAcad(out ownsAcad);
				documents = ((dynamic)acad).Documents;

				// The second argument false opens the sheet DWG for writing, which the later
				// doc.Save relies on.
				doc = documents.Open(sheet.DwgPath, false);

				if (doc == null)
					throw new InvalidOperationException("Лист DWG файли AutoCAD'да очилмади.\n\n" + sheet.DwgPath);

				try { doc.Activate(); } catch { }

				// With FILEDIA and CMDDIA at 0, AutoCAD reads file names from the command line, so
				// the path inside the sent EXPORTLAYOUT string answers the prompt instead of a
				// dialog.
				SetSystemVariable(doc, "FILEDIA", 0);
				SetSystemVariable(doc, "CMDDIA", 0);

				layouts = doc.Layouts;
				int layoutCount = Convert.ToInt32(layouts.Count);

				// Picks the first layout in collection order whose ModelType is false; a layout
				// whose ModelType cannot be read counts as paper space.
				for (int i = 0; i < layoutCount; i++)
				{
					dynamic layout = null;

					try
					{
						layout = layouts.Item(i);

						bool isModelLayout = false;
						try
						{
							isModelLayout = Convert.ToBoolean(layout.ModelType);
						}
						catch { }

						if (!isModelLayout)
						{
							paperLayout = layout;
							// Clearing layout hands ownership to paperLayout, so the finally below
							// does not release the object being kept.
							layout = null;
							break;
						}
					}
					finally
					{
						ReleaseComObject(layout);
					}
				}

				if (paperLayout == null)
					throw new InvalidOperationException("Paper Space Layout топилмади.\n\nЛист: " + sheet.SheetNumber);

				doc.ActiveLayout = paperLayout;

				try { doc.Activate(); } catch { }
				try { doc.Regen(1); } catch { }

				// True only when at least one viewport was moved to the hidden layer; that result
				// decides whether the sheet DWG is saved afterwards.
				bool viewportsHidden = HideViewportBorders(doc, sheet);

				if (File.Exists(flatPath))
					try { File.Delete(flatPath); } catch { }

				// The "_." prefix uses the global, non-redefined command name; quoting keeps
				// spaces in the path intact, and each newline acts as Enter.
				string command = "_.EXPORTLAYOUT\n\"" + flatPath + "\"\n";

				using (AcadDialogCloser dialogCloser = AcadDialogCloser.Start(acad, flatPath))
				{
					doc.SendCommand(command);
					// Blocks until the file exists and the command has ended, or throws on the
					// idle or overall timeout.
					WaitForExport(doc, flatPath, sheet.SheetNumber);

					// A missing file together with dialogs closed during the export is reported
					// with those dialogs' entries as the error.
					if (dialogCloser != null && !File.Exists(flatPath) && dialogCloser.Closed.Count > 0)
						throw new InvalidOperationException("AutoCAD ойнаси: " + string.Join("; ", dialogCloser.Closed));
				}

				// Waits until the file can be opened for reading and is not empty.
				WaitForFileReady(flatPath, FileReadyTimeoutMs);

				if (viewportsHidden)
				{
					// Keep the hidden viewports in the sheet DWG without leaving a new .bak behind.
					string backupPath = Path.ChangeExtension(sheet.DwgPath, ".bak");
					// A .bak that already existed is kept; only one created by this save is
					// deleted.
					bool backupExisted = File.Exists(backupPath);

					try
					{
						doc.Save();
					}
					catch { }

					if (!backupExisted)
					{
						try
						{
							if (File.Exists(backupPath))
								File.Delete(backupPath);
						}
						catch { }
					}
				}

				return flatPath;
			}
			catch (Exception ex)
			{
				// Every failure is rewrapped with the sheet number and path; Merge then retries or
				// turns it into a warning.
				throw new InvalidOperationException(
					"Лист Layout -> Model Space хатолиги.\n\n" +
					"Лист: " + sheet.SheetNumber + "\n" +
					"DWG: " + sheet.DwgPath + "\n\n" +
					ex.Message,
					ex);
			}
			finally
			{
				// Cleanup order: release the layout objects, close the document without saving,
				// and only for an owned instance release Documents and quit AutoCAD.
				ReleaseComObject(paperLayout);
				ReleaseComObject(layouts);

				if (doc != null)
				{
					try
					{
						doc.Close(false);
					}
					catch { }
				}

				ReleaseComObject(doc);
				// With the shared instance, documents and acad stay alive for the next sheet.
				if (ownsAcad)
					ReleaseComObject(documents);

				if (ownsAcad && acad != null)
				{
					try
					{
						((dynamic)acad).Quit();
					}
					catch { }
				}

				if (ownsAcad)
					ReleaseComObject(acad);

				// Two collect-and-wait passes also free wrappers that became unreachable only
				// after the first pass ran finalizers.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}

		private string BuildFinalDwg(
			IList<DwgSheetExportInfo> sheets,
			IList<string> flatFiles,
			string outputFile)
		{
			object acad = null;
			bool ownsAcad = false;
			dynamic documents = null;
			dynamic finalDoc = null;
			dynamic modelSpace = null;

			try
			{
				acad = AcquireAcad(out ownsAcad);
				documents = ((dynamic)acad).Documents;

				// The new target drawing lives in the same AutoCAD session that opens the flat
				// files for measuring.
				finalDoc = documents.Add();

				if (finalDoc == null)
					throw new InvalidOperationException("Якуний DWG ҳужжати яратилмади.");

				Thread.Sleep(500);

				modelSpace = finalDoc.ModelSpace;

				SetSystemVariable(finalDoc, "FILEDIA", 0);
				SetSystemVariable(finalDoc, "CMDDIA", 0);

				// Sheets are placed side by side along X at the drawing scale.
				double currentX = 0.0;
				// With ScaleDenominator 100, each sheet is inserted at 100 times its size.
				double scale = ScaleDenominator > 0 ? ScaleDenominator : 1.0;
				for (int i = 0; i < flatFiles.Count; i++)
				{
					string flatFile = flatFiles[i];
					// flatFiles[i] belongs to sheets[i] because Merge filled both lists in step.
					DwgExtents extents = GetExtentsFromNewDocument(documents, flatFile, sheets[i].SheetNumber);
					DwgExtents placementExtents = ChoosePlacementBounds(sheets[i], extents);

					double width = placementExtents.MaxX - placementExtents.MinX;
					double height = placementExtents.MaxY - placementExtents.MinY;

					if (width <= 0.001 || height <= 0.001)
					{
						throw new InvalidOperationException(
							"Лист DWG чегаралари (extents) нотўғри.\n\nЛист: " + sheets[i].SheetNumber);
					}

					// Puts the sheet's lower-left bound at (currentX, 0): for a first sheet with
					// MinX 10 and MinY 5 at scale 100, the insert point is (-1000, -500, 0).
					double[] insertPoint = new double[]
					{
						currentX - placementExtents.MinX * scale,
						-placementExtents.MinY * scale,
						0.0
					};

					dynamic insertedRef = null;

					try
					{
						insertedRef = modelSpace.InsertBlock(
							insertPoint,
							flatFile,
							scale,       // X scale
							scale,       // Y scale
							scale,       // Z scale
							0.0         // rotation
						);

						if (insertedRef == null)
						{
							throw new InvalidOperationException(
								"Лист якуний Model Space'га қўйилмади.\n\nЛист: " + sheets[i].SheetNumber);
						}

						try
						{
							// The exploded entities are post-processed; the block reference itself is removed below.
							DwgTextJoiner.Process(insertedRef.Explode(), scale, ViewportLayerName, Warnings, sheets[i].SheetNumber, DimTextHeight);
						}
						catch (Exception ex)
						{
							throw new InvalidOperationException(
								"Лист блокини Explode қилиб бўлмади.\n\nЛист: " + sheets[i].SheetNumber + "\n\n" + ex.Message,
								ex);
						}

						try
						{
							// Removing the block reference after exploding leaves only the
							// exploded entities in Model Space; a failed delete is ignored.
							insertedRef.Delete();
						}
						catch { }
					}
					finally
					{
						ReleaseComObject(insertedRef);
					}

					// Advances by the placement width plus the gap, both scaled: width 420 at
					// scale 100 moves the next sheet 47000 units right.
					currentX += (width + SheetGap) * scale;
				}

				try { finalDoc.Regen(1); } catch { }

				finalDoc.SaveAs(outputFile);

				if (!File.Exists(outputFile))
					throw new InvalidOperationException("Якуний DWG сақланмади.\n\n" + outputFile);

				// Zooming happens after SaveAs and the document is then closed without saving, so
				// this only affects the open window; failures are ignored.
				try
				{
					((dynamic)acad).ZoomExtents();
				}
				catch { }

				return outputFile;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Якуний DWG йиғишда хатолик.\n\n" +
					"Қайта ишланган листлар: " + sheets.Count.ToString() + "\n\n" +
					ex.Message,
					ex);
			}
			finally
			{
				ReleaseComObject(modelSpace);

				if (finalDoc != null)
				{
					try
					{
						finalDoc.Close(false);
					}
					catch { }
				}

				ReleaseComObject(finalDoc);
				if (ownsAcad)
					ReleaseComObject(documents);

				if (ownsAcad && acad != null)
				{
					try
					{
						((dynamic)acad).Quit();
					}
					catch { }
				}

				if (ownsAcad)
					ReleaseComObject(acad);

				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}

		// Uses the title block bounds when its centre lies inside the measured extents
		// and its width is plausible; otherwise the measured extents.
		private DwgExtents ChoosePlacementBounds(DwgSheetExportInfo sheet, DwgExtents extents)
		{
			// Title-block bounds count only when present and larger than 1 unit each way. Example:
			// a title block of 0..420 × 0..297 has centre (210, 148.5) and slack 21 × 14.85.
			// Measured extents of 5..415 × 5..292 contain that centre, and 420 ≤ 615, so the
			// title-block bounds are returned.
			if (sheet != null && sheet.HasTitleBlock && sheet.Width > 1.0 && sheet.Height > 1.0)
			{
				double centerX = (sheet.MinX + sheet.MaxX) * 0.5;
				double centerY = (sheet.MinY + sheet.MaxY) * 0.5;
				double toleranceX = Math.Max(1.0, sheet.Width * 0.05);
				double toleranceY = Math.Max(1.0, sheet.Height * 0.05);

				bool centerInside =
					centerX >= extents.MinX - toleranceX && centerX <= extents.MaxX + toleranceX &&
					centerY >= extents.MinY - toleranceY && centerY <= extents.MaxY + toleranceY;

				double extentsWidth = extents.MaxX - extents.MinX;
				// Zero-width measured extents let the width test pass.
				bool widthPlausible = extentsWidth <= 0.001 || sheet.Width <= extentsWidth * 1.5;

				if (centerInside && widthPlausible)
				{
					return new DwgExtents
					{
						HasExtents = true,
						MinX = sheet.MinX,
						MinY = sheet.MinY,
						MaxX = sheet.MaxX,
						MaxY = sheet.MaxY
					};
				}
			}

			return extents;
		}

		private bool HideViewportBorders(dynamic document, DwgSheetExportInfo sheet)
		{
			dynamic layers = null;
			dynamic layer = null;
			dynamic paperSpace = null;
			bool changed = false;

			try
			{
				// When looking the layer up by name fails, the catch creates it.
				layers = document.Layers;

				try
				{
					layer = layers.Item(ViewportLayerName);
				}
				catch
				{
					layer = layers.Add(ViewportLayerName);
				}

				if (layer == null)
					return false;

				try
				{
					// The layer is made non-plottable here and is also turned off below once
					// viewports are moved.
					layer.Plottable = false;
				}
				catch { }

				paperSpace = document.PaperSpace;
				// The list takes ownership of each viewport it keeps, so only non-viewport
				// entities are released inside the loop.
				int count = Convert.ToInt32(paperSpace.Count);
				var viewports = new List<dynamic>();

				for (int i = 0; i < count; i++)
				{
					dynamic entity = null;

					try
					{
						try
						{
							entity = paperSpace.Item(i);
							string entityName = Convert.ToString(entity.ObjectName);

							if (string.Equals(entityName, "AcDbViewport", StringComparison.OrdinalIgnoreCase))
							{
								viewports.Add(entity);
								entity = null;
							}
						}
						catch { }
					}
					finally
					{
						ReleaseComObject(entity);
					}
				}

				// Title-block area, or 0 without a title block, so FindOverallViewportIndex falls
				// back to its size comparison.
				double sheetArea = sheet != null && sheet.HasTitleBlock
					? sheet.Width * sheet.Height
					: 0.0;
				// -1 exempts no viewport, so all of them are moved to the hidden layer.
				int overallIndex = FindOverallViewportIndex(viewports, sheetArea);

				for (int i = 0; i < viewports.Count; i++)
				{
					if (i == overallIndex)
						continue;
					try
					{
						viewports[i].Layer = ViewportLayerName;
						changed = true;
					}
					catch { }
				}

				foreach (var viewport in viewports)
					ReleaseComObject(viewport);

				if (changed)
				{
					// The layer is turned off only when something was moved onto it.
					try { layer.LayerOn = false; } catch { }
				}

				return changed;
			}
			catch
			{
				// Any failure still reports whether a viewport had already been moved.
				return changed;
			}
			finally
			{
				ReleaseComObject(paperSpace);
				ReleaseComObject(layer);
				ReleaseComObject(layers);
			}
		}

		// Overall sheet viewport = the first viewport, when it covers (nearly) the whole
		// sheet area, or, without sheet data, when no other viewport is larger.
		// If uncertain, returns -1 so all viewports are hidden.
		private int FindOverallViewportIndex(List<dynamic> viewports, double sheetArea)
		{
			int count = viewports.Count;
			if (count == 0)
				return -1;

			// With sheetArea 420 × 297 = 124740, the first viewport counts as overall from an area
			// of 112266, which is 90% of the sheet.
			double v0Area = ViewportArea(viewports[0]);

			// sheet-area check - the first viewport must cover the sheet area
			if (sheetArea > 1.0)
			{
				if (v0Area >= sheetArea * 0.9)
					return 0;
				return -1;
			}

			// Without sheet data, a lone viewport is never treated as overall.
			if (count < 2)
				return -1;

			// no sheet data: the first viewport must not be smaller than any other
			for (int i = 1; i < count; i++)
			{
				if (ViewportArea(viewports[i]) > v0Area)
					return -1;  // ambiguous -> hide all
			}

			return 0;
		}

		/// <summary>
		/// An area of 0 when Width or Height cannot be read makes such a viewport lose every size
		/// comparison.
		/// </summary>
		private double ViewportArea(dynamic viewport)
		{
			try
			{
				double w = Convert.ToDouble(viewport.Width);
				double h = Convert.ToDouble(viewport.Height);
				return w * h;
			}
			catch { return 0.0; }
		}

		private class DwgExtents
		{
			public bool HasExtents { get; set; }
			public double MinX { get; set; }
			public double MinY { get; set; }
			public double MaxX { get; set; }
			public double MaxY { get; set; }
		}

		// Reads the EXTMIN/EXTMAX extents saved in the drawing.
		private static bool TryReadSavedExtents(dynamic document, DwgExtents result)
		{
			try
			{
				// At least X and Y are required; a failed cast lands in the catch and returns
				// false.
				double[] min = (double[])document.GetVariable("EXTMIN");
				double[] max = (double[])document.GetVariable("EXTMAX");
				if (min == null || max == null || min.Length < 2 || max.Length < 2)
					return false;

				double width = max[0] - min[0];
				double height = max[1] - min[1];
				// A near-zero width or height counts as unusable, so the caller measures the
				// entities instead.
				if (width <= 0.001 || height <= 0.001)
					return false;

				// Garbage sentinel values reported by AutoCAD for an unset extent.
				if (Math.Abs(min[0]) > 1e10 || Math.Abs(max[0]) > 1e10 || Math.Abs(min[1]) > 1e10 || Math.Abs(max[1]) > 1e10)
					return false;

				result.MinX = min[0];
				result.MinY = min[1];
				result.MaxX = max[0];
				result.MaxY = max[1];
				result.HasExtents = true;
				return true;
			}
			catch
			{
				return false;
			}
		}

		// Measures a flat DWG: the saved EXTMIN/EXTMAX first, otherwise the union of
		// the bounding boxes of all Model Space entities.
		private DwgExtents GetExtentsFromNewDocument(dynamic documents, string dwgPath, string sheetNumber)
		{
			dynamic doc = null;
			dynamic modelSpace = null;
			var ext = new DwgExtents();

			try
			{
				doc = documents.Open(dwgPath, false);

				if (doc == null)
					throw new InvalidOperationException("Ясси (flattened) DWG очилмади.\n\n" + dwgPath);

				try { doc.Activate(); } catch { }

				// Valid saved extents spare opening every entity.
				if (TryReadSavedExtents(doc, ext))
					return ext;

				modelSpace = doc.ModelSpace;

				int count = Convert.ToInt32(modelSpace.Count);

				for (int i = 0; i < count; i++)
				{
					dynamic entity = null;

					try
					{
						entity = modelSpace.Item(i);

						if (entity == null)
							continue;

						double[] minPoint = null;
						double[] maxPoint = null;

						// An entity whose bounding box call throws is skipped by the empty catch
						// and adds nothing to the union.
						entity.GetBoundingBox(ref minPoint, ref maxPoint);

						if (minPoint == null || maxPoint == null)
							continue;

						if (minPoint.Length < 2 || maxPoint.Length < 2)
							continue;

						if (!ext.HasExtents)
						{
							ext.MinX = minPoint[0];
							ext.MinY = minPoint[1];
							ext.MaxX = maxPoint[0];
							ext.MaxY = maxPoint[1];
							ext.HasExtents = true;
						}
						else
						{
							ext.MinX = Math.Min(ext.MinX, minPoint[0]);
							ext.MinY = Math.Min(ext.MinY, minPoint[1]);
							ext.MaxX = Math.Max(ext.MaxX, maxPoint[0]);
							ext.MaxY = Math.Max(ext.MaxY, maxPoint[1]);
						}
					}
					catch
					{
					}
					finally
					{
						ReleaseComObject(entity);
					}
				}

				// Throws only when no entity gave a bounding box; the finally still closes the
				// flat file without saving.
				if (!ext.HasExtents)
					throw new InvalidOperationException("DWG чегаралари (extents) аниқланмади.\n\nЛист: " + sheetNumber);

				return ext;
			}
			finally
			{
				ReleaseComObject(modelSpace);

				if (doc != null)
				{
					try
					{
						doc.Close(false);
					}
					catch { }
				}

				ReleaseComObject(doc);
			}
		}

		private void WaitForExport(dynamic sourceDocument, string outputFile, string sheetNumber)
		{
			// started bounds the whole wait; idleSince marks when the command was first seen ended
			// while no file existed.
			DateTime started = DateTime.Now;
			DateTime idleSince = DateTime.MinValue;

			while (true)
			{
				try
				{
					// Pumps this thread's window messages on every polling pass.
					Application.DoEvents();
				}
				catch { }

				bool fileExists = File.Exists(outputFile);
				bool cmdActive = true;
				bool cmdReadFailed = false;

				try
				{
					// A non-zero CMDACTIVE means a command is still running; if it cannot be read,
					// the command counts as ended but the idle timer does not advance.
					cmdActive = Convert.ToInt32(sourceDocument.GetVariable("CMDACTIVE")) != 0;
				}
				catch
				{
					cmdActive = false;
					cmdReadFailed = true;
				}

				if (fileExists && !cmdActive)
				{
					// The extra second comes after the file exists and no command runs, before the
					// caller checks the file.
					Thread.Sleep(1000);
					return;
				}

				if (!fileExists && !cmdActive && !cmdReadFailed)
				{
					if (idleSince == DateTime.MinValue)
					{
						idleSince = DateTime.Now;
					}
					else if ((DateTime.Now - idleSince).TotalMilliseconds > IdleNoFileMs)
					{
						throw new InvalidOperationException(
							"EXPORTLAYOUT файл яратмади (лист бўш ёки AutoCAD буйруқни бажармади).\n\nЛист: " + sheetNumber);
					}
				}
				else
				{
					// Any state other than "no file, command ended, read succeeded" resets the
					// idle timer, so the 20 s must be continuous.
					idleSince = DateTime.MinValue;
				}

				if ((DateTime.Now - started).TotalMilliseconds > ExportTimeoutMs)
				{
					throw new InvalidOperationException(
						"EXPORTLAYOUT вақти тугади (timeout).\n\nЛист: " + sheetNumber + "\n\nКутилган файл:\n" + outputFile);
				}

				// Polls every 250 ms.
				Thread.Sleep(250);
			}
		}

		private void WaitForFileReady(string filePath, int timeoutMilliseconds)
		{
			DateTime start = DateTime.Now;

			while (true)
			{
				if (File.Exists(filePath))
				{
					try
					{
						// Shares read and write access so other open handles do not block the
						// check; an exception or a zero length means keep polling.
						using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							if (stream.Length > 0)
								break;
						}
					}
					catch
					{
					}
				}

				if ((DateTime.Now - start).TotalMilliseconds > timeoutMilliseconds)
					throw new InvalidOperationException("DWG файли тайёр бўлмади.\n\n" + filePath);

				// Polls every 200 ms until the given number of milliseconds has passed.
				Thread.Sleep(200);
			}
		}

		// Sets an AutoCAD system variable; failures are ignored.
		private void SetSystemVariable(dynamic document, string name, object value)
		{
			try
			{
				document.SetVariable(name, value);
			}
			catch { }
		}

		/// <summary>
		/// Empty input, or a value left empty after cleaning, becomes "Sheet"; otherwise the result
		/// is trimmed and cut to 80 characters.
		/// </summary>
		private string MakeSafeName(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return "Sheet";

			foreach (char c in Path.GetInvalidFileNameChars())
				value = value.Replace(c.ToString(), "");

			value = value
				.Replace("/", "_")
				.Replace("\\", "_")
				.Replace(":", "_")
				.Trim();

			if (value.Length > 80)
				value = value.Substring(0, 80);

			return string.IsNullOrWhiteSpace(value) ? "Sheet" : value;
		}

		/// <summary>
		/// FinalReleaseComObject drops every reference the wrapper holds, so the object must not be
		/// used afterwards; null and non-COM values are ignored.
		/// </summary>
		private void ReleaseComObject(object obj)
		{
			if (obj == null)
				return;

			try
			{
				if (Marshal.IsComObject(obj))
					Marshal.FinalReleaseComObject(obj);
			}
			catch { }
		}
	}
}
