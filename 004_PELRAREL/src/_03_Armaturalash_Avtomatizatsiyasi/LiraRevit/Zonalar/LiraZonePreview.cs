/*
 * Draws a colour map of rectangular cells as a temporary overlay in Revit views through
 * DirectContext3D, without creating or changing any model elements. The static Show call registers
 * a single server instance on first use, stores a copy of the cells, their drawing height and a
 * bounding box, and marks the geometry dirty. Revit later calls CanExecute, GetBoundingBox and
 * RenderScene, and RenderScene rebuilds the GPU vertex and index buffers only when they are dirty,
 * absent or no longer valid. Clear empties the cell list and releases the buffers but leaves the
 * server registered and active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ExternalService.ExternalServices;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>
    /// ЛИРА ҳисоб ранг картасини Revit кўринишига <b>вақтинча</b> чизади
    /// (Direct Context 3D). Бу <b>модель элементларини яратмайди ва ўзгартирмайди</b>.
    /// </summary>
    public sealed class LiraZonePreview : IDirectContext3DServer
    {
        private static readonly Guid ServerGuid = new Guid("B3E1A7C4-5D2F-4E8A-9C61-7F0D2B4A9E13");

        /// <summary>
        /// Cell coordinates arrive in millimetres and Revit works in feet; this is 1/304.8, so 1000
        /// mm becomes about 3.281 ft.
        /// </summary>
        private const double FtPerMm = 0.0032808398950131233;
        /// <summary>
        /// Caps cells per buffer pair, so the largest vertex index inside a batch is 15000 × 4 − 1
        /// = 59999.
        /// </summary>
        private const int MaxCellsPerPrimitive = 15000;

        /// <summary>
        /// Single shared instance created by Ensure and reused by Show, Clear and Active.
        /// </summary>
        private static LiraZonePreview _server;

        /// <summary>
        /// One vertex and index buffer pair, plus the vertex and triangle counts that FlushBuffer
        /// needs.
        /// </summary>
        private sealed class Batch
        {
            public VertexBuffer Vb;
            public IndexBuffer Ib;
            public int Verts;
            public int Tris;
        }

        private Document _doc;
        private List<PreviewCell> _cells = new List<PreviewCell>();
        /// <summary>Чизиш баландлиги (фут).</summary>
        private double _zFt;
        private Outline _box;
        private readonly List<Batch> _batches = new List<Batch>();
        /// <summary>
        /// Starts true so the first RenderScene builds buffers.
        /// </summary>
        private bool _dirty = true;

        /// <summary>Кўринишни янгилайди ёки биринчи марта яратади.</summary>
        public static void Show(Document doc, IList<PreviewCell> cells, double zFt)
        {
            var s = Ensure();
            s._doc = doc;
            // The list is copied, so later changes to the caller's collection do not reach the
            // drawn cells.
            s._cells = cells != null ? cells.ToList() : new List<PreviewCell>();
            s._zFt = zFt;
            s._dirty = true;

            // With no cells the previous box is left unchanged, and RenderScene draws nothing
            // anyway.
            if (s._cells.Count > 0)
            {
                double minX = s._cells.Min(c => c.X0) * FtPerMm;
                double minY = s._cells.Min(c => c.Y0) * FtPerMm;
                double maxX = s._cells.Max(c => c.X1) * FtPerMm;
                double maxY = s._cells.Max(c => c.Y1) * FtPerMm;
                // The box is padded 0.1 ft above and below the drawing height so that it is not
                // flat.
                s._box = new Outline(
                    new XYZ(minX, minY, zFt - 0.1),
                    new XYZ(maxX, maxY, zFt + 0.1));
            }
        }

        /// <summary>Кўринишни тозалайди ва буферларни бўшатади.</summary>
        public static void Clear()
        {
            if (_server == null) return;
            _server._cells = new List<PreviewCell>();
            _server._doc = null;
            _server._dirty = true;
            // Only the buffers are released; the server stays registered, so a later Show reuses
            // it.
            _server.Dispose();
        }

        /// <summary>Кўриниш ҳозир фаолми?</summary>
        public static bool Active => _server != null && _server._doc != null && _server._cells.Count > 0;

        private static LiraZonePreview Ensure()
        {
            if (_server != null) return _server;

            var multi = ExternalServiceRegistry.GetService(
                BuiltInExternalServices.DirectContext3DService) as MultiServerService;
            if (multi == null)
                throw new InvalidOperationException("DirectContext3D хизмати топилмади.");

            var server = new LiraZonePreview();
            // The server is added only when no server with this GUID is registered yet, and it is
            // then made active so Revit calls it.
            if (multi.GetServer(ServerGuid) == null)
                multi.AddServer(server);
            var active = multi.GetActiveServerIds();
            if (!active.Contains(ServerGuid))
            {
                active.Add(ServerGuid);
                multi.SetActiveServers(active);
            }

            _server = server;
            return server;
        }

        private void Dispose()
        {
            foreach (var b in _batches)
            {
                // Each release is wrapped separately so that one failing buffer does not stop the
                // others from being released.
                try { b.Vb?.Dispose(); } catch { }
                try { b.Ib?.Dispose(); } catch { }
            }
            _batches.Clear();
        }

        // ---- IDirectContext3DServer -----
        public Guid GetServerId() => ServerGuid;
        public string GetVendorId() => "PelraRel";
        public ExternalServiceId GetServiceId() => BuiltInExternalServices.DirectContext3DService;
        public string GetName() => "PelraRel LIRA Preview";
        public string GetDescription() => "ЛИРА ҳисоб натижалари ранг картаси (вақтинча, моделни ўзгартирмайди)";
        public string GetApplicationId() => string.Empty;
        public string GetSourceId() => string.Empty;
        public bool UsesHandles() => false;
        public bool UseInTransparentPass(View view) => false;

        public bool CanExecute(View view)
        {
            try
            {
                // Draws only in views of the document passed to Show, and only in 3D, plan and
                // section views; any exception counts as no.
                return _doc != null && _cells.Count > 0 && view != null
                       && view.Document != null && view.Document.Equals(_doc)
                       && (view is View3D || view is ViewPlan || view is ViewSection);
            }
            catch { return false; }
        }

        public Outline GetBoundingBox(View view) => _box;

        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            try
            {
                if (_cells.Count == 0) return;
                // Buffers are rebuilt after Show or Clear, on first use, or when Revit has
                // invalidated any of them.
                if (_dirty || _batches.Count == 0 || _batches.Any(b => !b.Vb.IsValid() || !b.Ib.IsValid()))
                    Build();

                var vf = new VertexFormat(VertexFormatBits.PositionColored);
                var ef = new EffectInstance(VertexFormatBits.PositionColored);
                foreach (var b in _batches)
                {
                    DrawContext.FlushBuffer(
                        b.Vb, b.Verts, b.Ib,
                        b.Tris * 3, vf, ef,
                        PrimitiveType.TriangleList, 0, b.Tris);
                }
            }
            catch { }
        }

        private void Build()
        {
            Dispose();
            foreach (var batch in BuildBatches())
                _batches.Add(batch);
            _dirty = false;
        }

        private List<Batch> BuildBatches()
        {
            var result = new List<Batch>();
            for (int i = 0; i < _cells.Count; i += MaxCellsPerPrimitive)
            {
                // With 32000 cells the batches hold 15000, 15000 and 2000 cells, and the last has
                // 8000 vertices and 4000 triangles.
                int n = Math.Min(MaxCellsPerPrimitive, _cells.Count - i);
                int vCount = n * 4;
                // Holds the triangle count, two per cell, and is used as Tris below.
                int iCount = n * 2;

                var vb = new VertexBuffer(vCount * VertexPositionColored.GetSizeInFloats());
                vb.Map(vCount * VertexPositionColored.GetSizeInFloats());
                VertexStreamPositionColored vs = vb.GetVertexStreamPositionColored();
                for (int k = 0; k < n; k++)
                {
                    PreviewCell c = _cells[i + k];
                    // Transparency 0 makes the cells opaque, which matches UseInTransparentPass
                    // returning false.
                    var color = new ColorWithTransparency((uint)c.R, (uint)c.G, (uint)c.B, 0);
                    // The four corners go counter-clockwise from (X0, Y0), all at height _zFt.
                    vs.AddVertex(new VertexPositionColored(
                        new XYZ(c.X0 * FtPerMm, c.Y0 * FtPerMm, _zFt), color));
                    vs.AddVertex(new VertexPositionColored(
                        new XYZ(c.X1 * FtPerMm, c.Y0 * FtPerMm, _zFt), color));
                    vs.AddVertex(new VertexPositionColored(
                        new XYZ(c.X1 * FtPerMm, c.Y1 * FtPerMm, _zFt), color));
                    vs.AddVertex(new VertexPositionColored(
                        new XYZ(c.X0 * FtPerMm, c.Y1 * FtPerMm, _zFt), color));
                }
                // The buffer must be unmapped before the GPU can use it in FlushBuffer.
                vb.Unmap();

                var ib = new IndexBuffer(iCount * IndexTriangle.GetSizeInShortInts());
                ib.Map(iCount * IndexTriangle.GetSizeInShortInts());
                IndexStreamTriangle its = ib.GetIndexStreamTriangle();
                for (int k = 0; k < n; k++)
                {
                    // Indices are relative to this batch's own vertex buffer, so they restart at 0
                    // for each batch.
                    int b = k * 4;
                    // The two triangles split each quad along the diagonal from corner 0 to corner
                    // 2.
                    its.AddTriangle(new IndexTriangle(b, b + 1, b + 2));
                    its.AddTriangle(new IndexTriangle(b, b + 2, b + 3));
                }
                ib.Unmap();

                result.Add(new Batch { Vb = vb, Ib = ib, Verts = vCount, Tris = iCount });
            }
            return result;
        }
    }
}
