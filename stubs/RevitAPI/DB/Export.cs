// Stand-in for Revit's API (Autodesk.Revit.DB exports: DWG, PDF, DWF/DWFx, image, schedule text; ViewSet, export setups):
// Revit is a host program and is not rebuilt here. Exports write a plain file at the path Revit would write, naming
// what was exported (an image, a blank one of the asked size and type); the drawing content itself is not produced.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum ExportUnit { Default = 0, Inch = 1, Foot = 2, Millimeter = 3, Centimeter = 4, Meter = 5 }
    public enum TextTreatment { Exact = 0, Approximate = 1 }
    public enum ExportPaperFormat { Default = 0, ISO_A0 = 1, ISO_A1 = 2, ISO_A2 = 3, ISO_A3 = 4, ISO_A4 = 5 }
    public enum ZoomType { FitToPage = 0, Zoom = 1 }
    public enum PaperPlacementType { Center = 0, LowerLeft = 1, Margins = 2 }
    public enum RasterQualityType { Low = 0, Medium = 1, High = 2, Presentation = 3 }
    public enum ColorDepthType { BlackLine = 0, GrayScale = 1, Color = 2 }
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }
    public enum ExportRange { CurrentView = 0, VisibleRegionOfCurrentView = 1, SetOfViews = 2 }
    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }
    public enum ExportTextQualifier { None = 0, Quote = 1, DoubleQuote = 2 }
    public enum ExportColumnHeaders { None = 0, OneRow = 1, MultipleRows = 2 }

    public class BaseExportOptions
    {
        public static IList<string> GetPredefinedSetupNames(Document document) =>
            document.Elements.OfType<ExportDWGSettings>().Select(s => s.Name).ToList();
    }

    public class DWGExportOptions : BaseExportOptions
    {
        public bool MergedViews { get; set; }
        public ExportUnit TargetUnit { get; set; } = ExportUnit.Default;
        public TextTreatment TextTreatment { get; set; } = TextTreatment.Exact;

        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == setupName)?.GetDWGExportOptions();
    }

    /// <summary>A DWG export setup saved in the document.</summary>
    public class ExportDWGSettings : Element
    {
        public ExportDWGSettings() { }
        public DWGExportOptions Options { get; set; } = new DWGExportOptions();
        public DWGExportOptions GetDWGExportOptions() => new DWGExportOptions
        { MergedViews = Options.MergedViews, TargetUnit = Options.TargetUnit, TextTreatment = Options.TextTreatment };
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public PaperPlacementType PaperPlacement { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public RasterQualityType RasterQuality { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public bool MaskCoincidentLines { get; set; }
    }

    public class DWFExportOptions
    {
        public bool MergedViews { get; set; }
        public bool ExportObjectData { get; set; }
        public bool ExportTexture { get; set; }
        public bool CropBoxVisible { get; set; }
    }

    public class DWFXExportOptions : DWFExportOptions { }

    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }

    public class ImageExportOptions
    {
        private readonly List<ElementId> _views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int Zoom { get; set; } = 50;
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { _views.Clear(); _views.AddRange(viewsAndSheets); }
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();
    }

    public class ViewScheduleExportOptions
    {
        public string FieldDelimiter { get; set; } = "\t";
        public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
        public bool Title { get; set; } = true;
        public ExportColumnHeaders ColumnHeaders { get; set; } = ExportColumnHeaders.OneRow;
        public bool HeadersFootersBlanks { get; set; } = true;
    }

    public enum NavisworksExportScope { Model = 0, View = 1, SelectedElements = 2 }

    public class NavisworksExportOptions
    {
        public NavisworksExportScope ExportScope { get; set; } = NavisworksExportScope.Model;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportLinks { get; set; }
        public bool ConvertElementProperties { get; set; }
    }

    public static class OptionalFunctionalityUtils
    {
        public static bool IsNavisworksExporterAvailable() => true;
    }

    public class ViewSet : IEnumerable
    {
        private readonly List<View> _views = new List<View>();
        public int Size => _views.Count;
        public bool IsEmpty => _views.Count == 0;
        public bool Insert(View view) { if (_views.Contains(view)) return false; _views.Add(view); return true; }
        public bool Contains(View view) => _views.Contains(view);
        public IEnumerator GetEnumerator() => _views.GetEnumerator();
    }

    public partial class Document
    {
        /// <summary>DWG: writes folder\name.dwg.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) =>
            WriteExport(Path.Combine(folder, name + ".dwg"), "DWG", views);

        /// <summary>PDF: one file named by options.FileName when Combine is set, else one file a view named by the view.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (viewIds == null || viewIds.Count == 0) return false;
            if (options.Combine || viewIds.Count == 1 && !string.IsNullOrEmpty(options.FileName))
                return WriteExport(Path.Combine(folder, (string.IsNullOrEmpty(options.FileName) ? Title : options.FileName) + ".pdf"), "PDF", viewIds);
            return viewIds.All(id => WriteExport(Path.Combine(folder, ExportName(id) + ".pdf"), "PDF", new[] { id }));
        }

        /// <summary>Navisworks: writes folder\name.nwc.</summary>
        public void Export(string folder, string name, NavisworksExportOptions options) =>
            WriteExport(Path.Combine(folder, name + ".nwc"), "NWC", options.ExportScope == NavisworksExportScope.View ? new[] { options.ViewId } : Elements.OfType<View>().Select(v => v.Id).ToArray());

        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) =>
            WriteExport(Path.Combine(folder, name + (options is DWFXExportOptions ? ".dwfx" : ".dwf")), "DWF", views.Cast<View>().Select(v => v.Id).ToList());

        /// <summary>Images: FilePath plus the extension of the file type.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            string ext = options.HLRandWFViewsFileType == ImageFileType.TIFF ? ".tif"
                : options.HLRandWFViewsFileType == ImageFileType.BMP ? ".bmp"
                : options.HLRandWFViewsFileType == ImageFileType.PNG ? ".png" : ".jpg";
            var ids = options.GetViewsAndSheets();
            if (ids.Count <= 1) { if (WriteExport(options.FilePath + ext, "IMAGE", ids)) WriteImage(options.FilePath + ext, options); return; }
            foreach (ElementId id in ids)
            {
                string path = options.FilePath + " - " + ExportName(id) + ext;
                if (WriteExport(path, "IMAGE", new[] { id })) WriteImage(path, options);
            }
        }

        /// <summary>Rendering is Revit's: the file is a blank image of the asked pixel size and file type.</summary>
        private static void WriteImage(string path, ImageExportOptions options)
        {
#if NETFRAMEWORK
            using (var bmp = new System.Drawing.Bitmap(options.PixelSize, options.PixelSize))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
                ImageFileType t = options.HLRandWFViewsFileType;
                bmp.Save(path, t == ImageFileType.TIFF ? System.Drawing.Imaging.ImageFormat.Tiff : t == ImageFileType.BMP ? System.Drawing.Imaging.ImageFormat.Bmp
                    : t == ImageFileType.PNG ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
            }
#endif
        }

        private string ExportName(ElementId id)
        {
            Element e = GetElement(id);
            return e is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + s.Name : "View - " + e?.Name;
        }

        private bool WriteExport(string path, string kind, ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0 || ids.Any(id => !(GetElement(id) is View))) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new StringBuilder(kind + " export of " + Title + "\n");
            foreach (ElementId id in ids) sb.Append(ExportName(id)).Append('\n');
            File.WriteAllText(path, sb.ToString());
            return true;
        }
    }
}
