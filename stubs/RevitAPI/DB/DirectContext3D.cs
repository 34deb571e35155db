// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D: buffers, streams, DrawContext): Revit is a host program and
// is not rebuilt here. Buffers keep what is written to them; DrawContext counts what is flushed (nothing is rendered).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool UseInTransparentPass(View view);
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    [Flags]
    public enum VertexFormatBits { Position = 1, Normal = 2, Color = 4, PositionNormal = 3, PositionColored = 5, PositionNormalColored = 7 }

    public enum PrimitiveType { TriangleList = 0, LineList = 1, PointList = 2 }

    public class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { Red = red; Green = green; Blue = blue; Transparency = transparency; }
        public uint Red { get; }
        public uint Green { get; }
        public uint Blue { get; }
        public uint Transparency { get; }
    }

    public class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color) { Position = position; Color = color; }
        public XYZ Position { get; }
        public ColorWithTransparency Color { get; }
        public static int GetSizeInFloats() => 4;
    }

    public class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2) { Index0 = index0; Index1 = index1; Index2 = index2; }
        public int Index0 { get; }
        public int Index1 { get; }
        public int Index2 { get; }
        public static int GetSizeInShortInts() => 3;
    }

    public class VertexStreamPositionColored
    {
        internal readonly List<VertexPositionColored> Vertices = new List<VertexPositionColored>();
        public void AddVertex(VertexPositionColored vertex) => Vertices.Add(vertex);
    }

    public class IndexStreamTriangle
    {
        internal readonly List<IndexTriangle> Triangles = new List<IndexTriangle>();
        public void AddTriangle(IndexTriangle triangle) => Triangles.Add(triangle);
    }

    public class VertexBuffer : IDisposable
    {
        private bool _disposed, _mapped;
        private VertexStreamPositionColored _stream;
        public VertexBuffer(int sizeInFloats) { SizeInFloats = sizeInFloats; }
        public int SizeInFloats { get; }
        public bool IsValid() => !_disposed;
        /// <summary>
        /// The requested map size is ignored, and each Map starts a new empty stream, so vertices
        /// written before an earlier Map are lost and nothing limits the vertex count to
        /// SizeInFloats.
        /// </summary>
        public void Map(int mapSizeInFloats) { _mapped = true; _stream = new VertexStreamPositionColored(); }
        public void Unmap() => _mapped = false;
        public VertexStreamPositionColored GetVertexStreamPositionColored() =>
            _mapped ? _stream : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        internal int Count => _stream?.Vertices.Count ?? 0;
        public void Dispose() => _disposed = true;
    }

    public class IndexBuffer : IDisposable
    {
        private bool _disposed, _mapped;
        private IndexStreamTriangle _stream;
        public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }
        public int SizeInShortInts { get; }
        public bool IsValid() => !_disposed;
        public void Map(int mapSizeInShortInts) { _mapped = true; _stream = new IndexStreamTriangle(); }
        public void Unmap() => _mapped = false;
        public IndexStreamTriangle GetIndexStreamTriangle() =>
            _mapped ? _stream : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        internal int Count => _stream?.Triangles.Count ?? 0;
        public void Dispose() => _disposed = true;
    }

    public class VertexFormat : IDisposable
    {
        public VertexFormat(VertexFormatBits bits) { Bits = bits; }
        public VertexFormatBits Bits { get; }
        public void Dispose() { }
    }

    public class EffectInstance : IDisposable
    {
        public EffectInstance(VertexFormatBits bits) { Bits = bits; }
        public VertexFormatBits Bits { get; }
        public void Dispose() { }
    }

    public static class DrawContext
    {
        /// <summary>Stand-in: the primitives flushed since the host last read it.</summary>
        public static int FlushedPrimitives { get; set; }

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount, VertexFormat vertexFormat,
            EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            if (!vertexBuffer.IsValid() || !indexBuffer.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("A buffer is not valid.");
            // Only primitiveCount is used here: the vertex and index counts, start offset, vertex
            // format, effect and primitive type are ignored and never checked against the buffers,
            // whereas Revit draws that range of the buffers with that format and effect.
            FlushedPrimitives += primitiveCount;
        }
    }
}
