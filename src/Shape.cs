/*
 * Loads small multi-part meshes from embedded binary resources, caches each one by name, and
 * builds and colours copies of them in the scene. Get parses a resource once and keeps the Shape
 * in a static dictionary used by the Bag, Carrot and Haynet properties. Build adds one child per
 * part, named after it, with no material. Paint then matches renderers to parts by that name and
 * assigns a material made once per part, so it has to run after Build.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PegasusMod {
    internal class Shape {
        /// <summary>
        /// Parts keep file order, so the renderer Build returns belongs to the first part in the
        /// resource.
        /// </summary>
        private readonly List<Part> parts = new List<Part>();

        /// <summary>
        /// Each resource is parsed once per process, and every caller shares the same Shape, meshes
        /// and materials.
        /// </summary>
        private static readonly Dictionary<string, Shape> all = new Dictionary<string, Shape>();

        private class Part {
            public string Name;
            public Color Colour;
            public Mesh Mesh;
            public Material Material;
        }

        internal static Shape Bag { get { return Get("bag"); } }
        internal static Shape Carrot { get { return Get("carrot"); } }
        internal static Shape Haynet { get { return Get("haynet"); } }

        /// <summary>
        /// Reads a 4-byte ASCII header and an Int32 part count. Each part then has a name, RGBA
        /// floats, an Int32 vertex count with position and normal pairs, and an Int32 index count
        /// with Int32 indices.
        /// </summary>
        private static Shape Get(string name) {
            Shape have;
            if (all.TryGetValue(name, out have)) return have;
            Shape shape = new Shape();
            using (BinaryReader r = new BinaryReader(new MemoryStream(Model.Resource(name + ".bytes"))))
            {
                // A bad header throws before anything is cached, so a later call reads the
                // resource again.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "MSH1") throw new InvalidDataException("not a model: " + name);
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++) {
                    Part part = new Part
                    {
                        Name = Model.Text(r),
                        Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    };
                    int vertices = r.ReadInt32();
                    Vector3[] at = new Vector3[vertices];
                    Vector3[] normal = new Vector3[vertices];
                    for (int v = 0; v < vertices; v++)
                    {
                        at[v] = Model.V3(r);
                        normal[v] = Model.V3(r);
                    }
                    int[] triangle = new int[r.ReadInt32()];
                    for (int t = 0; t < triangle.Length; t++) triangle[t] = r.ReadInt32();

                    // HideAndDontSave keeps the mesh out of the hierarchy and stops scene unloads
                    // from destroying it, matching its life in the static cache.
                    part.Mesh = new Mesh
                    {
                        name = "Pegasus" + name + part.Name,
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    part.Mesh.vertices = at;
                    part.Mesh.normals = normal;
                    part.Mesh.triangles = triangle;
                    // The file stores no bounds, so they are recalculated from the vertices.
                    part.Mesh.RecalculateBounds();
                    shape.parts.Add(part);
                }
            }
            return all[name] = shape;
        }

        /// <summary>
        /// Each child is scaled evenly by height and put on the given layer. Returns the first
        /// part's renderer, or null when the shape has no parts.
        /// </summary>
        internal MeshRenderer Build(Transform parent, float height, int layer) {
            MeshRenderer first = null;
            foreach (Part part in parts)
            {
                GameObject child = new GameObject(part.Name) { layer = layer };
                child.transform.SetParent(parent, false);
                child.transform.localScale = Vector3.one * height;
                // sharedMesh points every copy at the one cached mesh.
                child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                if (first == null) first = renderer;
            }
            return first;
        }

        internal void Paint(Transform on) {
            MeshRenderer[] renderers = on.GetComponentsInChildren<MeshRenderer>(includeInactive: true);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                // Renderers are matched by GameObject name, so a child not named after a part is
                // left alone.
                Part part = parts.Find(x => x.Name == renderer.name);
                if (part == null) continue;
                // The material is made lazily and kept on the cached part, so all copies share it.
                // Gold and Hook get 0.6 as the third argument and other parts 0.15, and the colour
                // passes through gamma.
                if (part.Material == null) part.Material = Model.Lit("Pegasus" + part.Name, part.Colour.gamma, part.Name == "Gold" || part.Name == "Hook" ? 0.6f : 0.15f, null);
                renderer.sharedMaterial = part.Material;
            }
        }
    }

}
