/*
 * Exports the model elements seen in a Revit 3D view to a binary glTF 2.0 (GLB) file, with one
 * node and one mesh per element. CollectMeshes walks the view's elements and AppendGeometry
 * recurses through nested instances. AppendMesh flattens each triangle into per-material float
 * lists, converted to metres on a Y-up axis. WriteGlb then resolves each distinct material, packs
 * all floats into one binary buffer with 4-byte alignment, and builds the JSON chunk by string
 * concatenation. Finally it writes the 12-byte header, the JSON chunk and the BIN chunk, and each
 * node's extras carry the element's id, unique id, category and type name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// Active 3D View'ни вақтинча GLB'га экспорт қилади. Файл ичида scene nodes, meshes,
    /// materials ва position min/max олиб юради.
    /// </summary>
    public sealed class RevitGlbPreviewExporter
    {
        /// <summary>
        /// Converts Revit's internal feet to glTF metres. It is applied to positions only, because
        /// normals are unit vectors and stay unscaled.
        /// </summary>
        private const double FeetToMeters = 0.3048;

        /// <summary>
        /// Returns outputPath unchanged. It throws when no element yields at least one
        /// non-degenerate triangle.
        /// </summary>
        public string Export(Document document, View3D view, string outputPath)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (view == null) throw new ArgumentNullException("view");
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException("GLB output path бўш.");

            List<ElementMesh> meshes = CollectMeshes(document, view);
            if (meshes.Count == 0)
                throw new InvalidOperationException("Актив 3D View'да GLB preview учун геометрия топилмади.");

            WriteGlb(document, meshes, outputPath);
            return outputPath;
        }

        private static List<ElementMesh> CollectMeshes(Document document, View3D view)
        {
            // Setting View makes Revit return geometry as that view presents it. References are
            // not needed for a triangle dump.
            Options options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                View = view
            };

            List<ElementMesh> result = new List<ElementMesh>();
            // The collector is scoped to the view, so only elements visible in it are walked.
            // Element types are excluded.
            IEnumerator<Element> enumerator = new FilteredElementCollector(document, view.Id)
                .WhereElementIsNotElementType()
                .GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    Element element = enumerator.Current;
                    // Elements without a category are skipped, and so are view-specific elements
                    // such as annotations, which have no 3D body.
                    if (element == null || element.Category == null) continue;
                    if (element.ViewSpecific) continue;

                    GeometryElement geometry;
                    // An element whose geometry throws is skipped, so one bad element does not
                    // abort the export.
                    try { geometry = element.get_Geometry(options); }
                    catch { continue; }
                    if (geometry == null) continue;

                    ElementMesh item = new ElementMesh
                    {
                        ElementId = element.Id.Value,
                        UniqueId = element.UniqueId ?? string.Empty,
                        Name = element.Name ?? string.Empty,
                        Category = element.Category.Name ?? string.Empty,
                        TypeName = GetTypeName(document, element)
                    };

                    AppendGeometry(geometry, Transform.Identity, item);
                    // Nine floats are three vertices of three components, which is one triangle.
                    // An element that yields no triangle at all is dropped.
                    if (item.Primitives.Values.Any(x => x.Positions.Count >= 9))
                        result.Add(item);
                }
            }
            finally { enumerator.Dispose(); }

            return result;
        }

        /// <summary>
        /// Recursive. The transform starts as Identity and accumulates the transforms of nested
        /// instances, so every point ends in model coordinates.
        /// </summary>
        private static void AppendGeometry(GeometryElement geometry, Transform transform, ElementMesh target)
        {
            foreach (GeometryObject obj in geometry)
            {
                if (obj is Solid solid)
                {
                    if (solid.Faces == null || solid.Faces.Size == 0) continue;
                    foreach (Face face in solid.Faces)
                    {
                        Mesh mesh;
                        // A face that fails to triangulate is skipped on its own, and the rest of
                        // the solid is kept.
                        try { mesh = face.Triangulate(); }
                        catch { continue; }
                        // The face's material id becomes the primitive key, so faces of one
                        // element with different materials become separate glTF primitives.
                        AppendMesh(mesh, transform, target, face.MaterialElementId);
                    }
                    continue;
                }

                if (obj is Mesh directMesh)
                {
                    // A bare mesh has no face material here, so it goes to the invalid-id key and
                    // later gets the default material.
                    AppendMesh(directMesh, transform, target, ElementId.InvalidElementId);
                    continue;
                }

                if (obj is GeometryInstance instance)
                {
                    GeometryElement symbol;
                    try { symbol = instance.GetSymbolGeometry(); }
                    catch { continue; }
                    if (symbol == null) continue;

                    // Symbol geometry is in the symbol's own coordinates. The instance transform
                    // is composed inside the current one, so the instance is applied first and the
                    // outer transforms after it.
                    Transform next = transform.Multiply(instance.Transform);
                    AppendGeometry(symbol, next, target);
                }
            }
        }

        /// <summary>
        /// Triangles are written without indices. Every triangle adds three new vertices, so the
        /// vertex count is three times the number of kept triangles.
        /// </summary>
        private static void AppendMesh(Mesh mesh, Transform transform, ElementMesh target, ElementId materialId)
        {
            if (mesh == null || mesh.NumTriangles <= 0) return;

            // A null material id falls into the same invalid-id bucket as direct meshes.
            long materialKey = materialId != null ? materialId.Value : ElementId.InvalidElementId.Value;
            PrimitiveData primitive;
            if (!target.Primitives.TryGetValue(materialKey, out primitive))
            {
                primitive = new PrimitiveData { MaterialId = materialKey };
                target.Primitives[materialKey] = primitive;
            }

            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                XYZ p0 = transform.OfPoint(triangle.get_Vertex(0));
                XYZ p1 = transform.OfPoint(triangle.get_Vertex(1));
                XYZ p2 = transform.OfPoint(triangle.get_Vertex(2));

                // The flat face normal comes from the vertex winding. Triangles with a near-zero
                // cross product are degenerate and are dropped before Normalize could divide by
                // zero.
                XYZ normal = (p1 - p0).CrossProduct(p2 - p0);
                if (normal.GetLength() < 1e-9) continue;
                normal = normal.Normalize();

                AddVertex(primitive, p0, normal);
                AddVertex(primitive, p1, normal);
                AddVertex(primitive, p2, normal);
            }
        }

        /// <summary>
        /// Maps (x, y, z) to (x, z, −y), scaling positions to metres. For example, a Revit point
        /// (10, 20, 5) ft becomes (3.048, 1.524, −6.096) m. This mapping is a rotation, so triangle
        /// winding and normal direction stay consistent.
        /// </summary>
        private static void AddVertex(PrimitiveData target, XYZ point, XYZ normal)
        {
            // Revit coordinate: X east, Y north, Z up.
            // glTF coordinate: X right, Y up, Z toward viewer.
            target.Positions.Add((float)(point.X * FeetToMeters));
            target.Positions.Add((float)(point.Z * FeetToMeters));
            target.Positions.Add((float)(-point.Y * FeetToMeters));

            target.Normals.Add((float)normal.X);
            target.Normals.Add((float)normal.Z);
            target.Normals.Add((float)(-normal.Y));
        }

        /// <summary>
        /// Returns an empty string when the element has no type, when the type element is missing,
        /// or when the API throws.
        /// </summary>
        private static string GetTypeName(Document document, Element element)
        {
            try
            {
                ElementId id = element.GetTypeId();
                if (id == ElementId.InvalidElementId) return string.Empty;
                Element type = document.GetElement(id);
                return type == null ? string.Empty : (type.Name ?? string.Empty);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the fallback grey material for the invalid id, for an id that is not a Material,
        /// or when the API throws.
        /// </summary>
        private static MaterialData GetMaterial(Document document, long id)
        {
            MaterialData fallback = new MaterialData
            {
                Id = id,
                Name = "PelraRel Default",
                R = 0.72f,
                G = 0.76f,
                B = 0.80f,
                A = 1f,
                Roughness = 0.82f
            };

            if (id == ElementId.InvalidElementId.Value) return fallback;

            try
            {
                Material material = document.GetElement(new ElementId(id)) as Material;
                if (material == null) return fallback;

                Color color = material.Color;
                // Converts color channels from 0–255 to 0–1, so 128 becomes about 0.502. A null
                // color keeps the fallback channels.
                float r = color != null ? color.Red / 255f : fallback.R;
                float g = color != null ? color.Green / 255f : fallback.G;
                float b = color != null ? color.Blue / 255f : fallback.B;
                // Transparency runs from 0 to 100 and is turned into alpha, so a transparency of
                // 25 gives alpha 0.75.
                float alpha = 1f - Clamp(material.Transparency / 100f, 0f, 1f);
                float smoothness = Clamp(material.Smoothness / 100f, 0f, 1f);

                // Roughness is one minus smoothness, clamped to 0.08–0.95. Smoothness 50 gives
                // 0.5, and smoothness 100 gives 0, which clamps to 0.08.
                return new MaterialData
                {
                    Id = id,
                    Name = string.IsNullOrWhiteSpace(material.Name) ? "Revit Material " + id : material.Name,
                    R = r,
                    G = g,
                    B = b,
                    A = alpha,
                    Roughness = Clamp(1f - smoothness, 0.08f, 0.95f)
                };
            }
            catch { return fallback; }
        }

        private static void WriteGlb(Document document, List<ElementMesh> meshes, string outputPath)
        {
            // Distinct material keys in first-seen order. A key's position i in this list becomes
            // its glTF material index.
            List<long> materialIds = meshes
                .SelectMany(m => m.Primitives.Keys)
                .Distinct()
                .ToList();
            Dictionary<long, int> materialIndexById = new Dictionary<long, int>();
            List<string> materials = new List<string>();
            for (int i = 0; i < materialIds.Count; i++)
            {
                long id = materialIds[i];
                materialIndexById[id] = i;
                MaterialData m = GetMaterial(document, id);
                // BLEND is written only for alpha below 0.999. Otherwise the glTF default, opaque,
                // applies.
                string alphaMode = m.A < 0.999f ? ",\"alphaMode\":\"BLEND\"" : string.Empty;
                // Materials are double-sided so faces still render whatever their winding.
                // Metallic is fixed at zero.
                materials.Add("{\"name\":\"" + J(m.Name) + "\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[" +
                    F(m.R) + "," + F(m.G) + "," + F(m.B) + "," + F(m.A) +
                    "],\"metallicFactor\":0.0,\"roughnessFactor\":" + F(m.Roughness) +
                    "},\"doubleSided\":true" + alphaMode + "}");
            }

            // All primitives share one binary buffer. The counters below hand out glTF indices in
            // the same order that entries are appended to their lists.
            List<byte> bin = new List<byte>();
            List<string> bufferViews = new List<string>();
            List<string> accessors = new List<string>();
            List<string> glbMeshes = new List<string>();
            List<string> nodes = new List<string>();
            List<int> nodeIndexes = new List<int>();
            int accessorCount = 0;
            int bufferViewCount = 0;
            int meshCount = 0;
            int nodeCount = 0;

            foreach (ElementMesh element in meshes)
            {
                List<string> primitives = new List<string>();
                // The nine-float filter is repeated per primitive. A material bucket can end up
                // empty when all of its triangles were degenerate.
                foreach (PrimitiveData primitive in element.Primitives.Values.Where(x => x.Positions.Count >= 9))
                {
                    // Keeps each bufferView offset a multiple of 4, which glTF requires for float
                    // data.
                    Align4(bin);
                    int positionOffset = bin.Count;
                    AppendFloats(bin, primitive.Positions);
                    int positionLength = bin.Count - positionOffset;
                    Align4(bin);
                    int normalOffset = bin.Count;
                    AppendFloats(bin, primitive.Normals);
                    int normalLength = bin.Count - normalOffset;

                    int positionView = bufferViewCount++;
                    int normalView = bufferViewCount++;
                    // 34962 is the glTF ARRAY_BUFFER target for vertex attributes.
                    bufferViews.Add("{\"buffer\":0,\"byteOffset\":" + positionOffset + ",\"byteLength\":" + positionLength + ",\"target\":34962}");
                    bufferViews.Add("{\"buffer\":0,\"byteOffset\":" + normalOffset + ",\"byteLength\":" + normalLength + ",\"target\":34962}");

                    // There are three floats per vertex, so two triangles mean 18 floats and 6
                    // vertices.
                    int vertexCount = primitive.Positions.Count / 3;
                    // glTF requires min and max on POSITION accessors. Viewers use them for
                    // bounds.
                    float[] positionMin = GetMin(primitive.Positions);
                    float[] positionMax = GetMax(primitive.Positions);
                    int positionAccessor = accessorCount++;
                    int normalAccessor = accessorCount++;
                    // 5126 is the glTF FLOAT component type.
                    accessors.Add("{\"bufferView\":" + positionView + ",\"componentType\":5126,\"count\":" + vertexCount + ",\"type\":\"VEC3\",\"min\":[" + F(positionMin[0]) + "," + F(positionMin[1]) + "," + F(positionMin[2]) + "],\"max\":[" + F(positionMax[0]) + "," + F(positionMax[1]) + "," + F(positionMax[2]) + "]}");
                    accessors.Add("{\"bufferView\":" + normalView + ",\"componentType\":5126,\"count\":" + vertexCount + ",\"type\":\"VEC3\"}");
                    // This lookup always finds the key, because materialIds was built from the
                    // keys of every primitive.
                    int materialIndex = materialIndexById[primitive.MaterialId];
                    // Mode 4 is glTF TRIANGLES, and it reads the unindexed vertices three at a
                    // time.
                    primitives.Add("{\"attributes\":{\"POSITION\":" + positionAccessor + ",\"NORMAL\":" + normalAccessor + "},\"material\":" + materialIndex + ",\"mode\":4}");
                }
                // An element whose primitives were all filtered out adds neither a mesh nor a
                // node, so the mesh and node indices stay equal.
                if (primitives.Count == 0) continue;

                glbMeshes.Add("{\"name\":\"" + J(element.Category + " #" + element.ElementId) + "\",\"primitives\":[" + string.Join(",", primitives) + "]}");
                // Each node points to the mesh with the same index. Its extras keep the Revit
                // identity of the element.
                nodes.Add("{\"name\":\"" + J(element.Name) + "\",\"mesh\":" + meshCount + ",\"extras\":{\"elementId\":" + element.ElementId + ",\"uniqueId\":\"" + J(element.UniqueId) + "\",\"category\":\"" + J(element.Category) + "\",\"typeName\":\"" + J(element.TypeName) + "\"}}");
                nodeIndexes.Add(nodeCount);
                meshCount++;
                nodeCount++;
            }

            // The scene lists every node directly, with no hierarchy.
            string json = "{" +
                "\"asset\":{\"version\":\"2.0\",\"generator\":\"PelraRel PelraRel Revit GLB Preview\"}," +
                "\"scene\":0," +
                "\"scenes\":[{\"nodes\":[" + string.Join(",", nodeIndexes.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "]}]," +
                "\"nodes\":[" + string.Join(",", nodes) + "]," +
                "\"meshes\":[" + string.Join(",", glbMeshes) + "]," +
                "\"materials\":[" + string.Join(",", materials) + "]," +
                "\"buffers\":[{\"byteLength\":" + bin.Count + "}]," +
                "\"bufferViews\":[" + string.Join(",", bufferViews) + "]," +
                "\"accessors\":[" + string.Join(",", accessors) + "]" +
                "}";

            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            // Rounds up to a multiple of 4, so a JSON length of 1001 pads to 1004.
            int jsonPadded = Align4Length(jsonBytes.Length);
            int binPadded = Align4Length(bin.Count);
            // This is the 12-byte file header plus two 8-byte chunk headers. With JSON at 1004 and
            // BIN at 2400 bytes, the total is 12+8+1004+8+2400 = 3432.
            int totalLength = 12 + 8 + jsonPadded + 8 + binPadded;

            string directory = Path.GetDirectoryName(outputPath);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            using (FileStream stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes integers little-endian, so these constants land on disk as
                // the ASCII magic bytes.
                writer.Write(0x46546C67); // glTF
                // The GLB container version is 2.
                writer.Write(2);
                writer.Write(totalLength);
                writer.Write(jsonPadded);
                writer.Write(0x4E4F534A); // JSON
                writer.Write(jsonBytes);
                // JSON chunk padding uses spaces, while BIN padding uses zero bytes.
                for (int i = jsonBytes.Length; i < jsonPadded; i++) writer.Write((byte)0x20);
                writer.Write(binPadded);
                writer.Write(0x004E4942); // BIN
                writer.Write(bin.ToArray());
                for (int i = bin.Count; i < binPadded; i++) writer.Write((byte)0x00);
            }
        }

        /// <summary>
        /// On an empty list the result stays at float.MaxValue. The callers pass only lists of at
        /// least nine floats.
        /// </summary>
        private static float[] GetMin(List<float> values)
        {
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            for (int i = 0; i < values.Count; i += 3)
            {
                minX = Math.Min(minX, values[i]);
                minY = Math.Min(minY, values[i + 1]);
                minZ = Math.Min(minZ, values[i + 2]);
            }
            return new float[] { minX, minY, minZ };
        }

        private static float[] GetMax(List<float> values)
        {
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < values.Count; i += 3)
            {
                maxX = Math.Max(maxX, values[i]);
                maxY = Math.Max(maxY, values[i + 1]);
                maxZ = Math.Max(maxZ, values[i + 2]);
            }
            return new float[] { maxX, maxY, maxZ };
        }

        private static void AppendFloats(List<byte> target, List<float> values)
        {
            // Each float becomes four bytes from BitConverter, in the machine's byte order.
            foreach (float value in values) target.AddRange(BitConverter.GetBytes(value));
        }

        private static void Align4(List<byte> bytes)
        {
            while ((bytes.Count & 3) != 0) bytes.Add(0x00);
        }

        private static int Align4Length(int length)
        {
            // Rounds up to the next multiple of 4, so 5 becomes 8 and 8 stays 8.
            return (length + 3) & ~3;
        }

        private static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static string F(float value)
        {
            // Round-trip formatting with the invariant culture always uses "." as the decimal
            // point, so 0.5f becomes "0.5" whatever the locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string J(string value)
        {
            // Backslash is replaced first so that the backslashes added by later escapes are not
            // doubled. Null and empty both give "".
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Holds one glTF primitive, the triangles of one material within one element. Positions
        /// and Normals are parallel lists with three floats per vertex.
        /// </summary>
        private sealed class PrimitiveData
        {
            public long MaterialId;
            public readonly List<float> Positions = new List<float>();
            public readonly List<float> Normals = new List<float>();
        }

        /// <summary>
        /// Primitives is keyed by Revit material id, with the invalid id used for the default
        /// material.
        /// </summary>
        private sealed class ElementMesh
        {
            public long ElementId;
            public string UniqueId;
            public string Name;
            public string Category;
            public string TypeName;
            public readonly Dictionary<long, PrimitiveData> Primitives = new Dictionary<long, PrimitiveData>();
        }

        /// <summary>
        /// Color and alpha channels are in the 0–1 range.
        /// </summary>
        private sealed class MaterialData
        {
            public long Id;
            public string Name;
            public float R;
            public float G;
            public float B;
            public float A;
            public float Roughness;
        }
    }
}
