using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace PegasusMod;

/// <summary>
/// The pegasus and its jar, read from the model files built into the mod: one skinned mesh, its skeleton,
/// and the animation clips that bend it by the joint.
/// </summary>
internal static class Model
{
    /// <summary>How much bigger than the model file.</summary>
    internal const float Scale = 1.45f;

    internal const float WalkSpeed = 0.701f;

    internal static string[] Bones;
    internal static int[]    Parents;

    internal class Clip
    {
        public string Name;
        public float  Seconds;
        public bool   Loop;
        public int    Frames;
        public float[] Data; // frames × bones × {x, y, z, qx, qy, qz, qw, scale}
    }

    internal static readonly Dictionary<string, Clip> Clips = new();

    static Matrix4x4[] bind;
    static Mesh        mesh;
    static Mesh        jarGlass, jarLid;
    static Material    eyes, glass, lid;

    static Vector3[] bodyPoints;
    static int[]     bodyBones;
    internal static readonly Dictionary<int, Look> Looks = new();
    internal const int SpareLooks = 6;

    internal static Vector3 V3(BinaryReader r) => new (r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    internal static byte[] Resource(string name)
    {
        using var stream = typeof(Model).Assembly.GetManifestResourceStream("Pegasus." + name)!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// The length is one byte, so a name is at most 255 bytes of UTF-8.
    /// </summary>
    internal static string Text(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));

    internal static void Load()
    {
        using (var r = new BinaryReader(new MemoryStream(Resource("pegasus.bytes"))))
        {
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "PEG1") throw new InvalidDataException("not a pegasus file");

            int bones = r.ReadInt32();
            Bones = new string[bones];
            Parents = new int[bones];
            bind = new Matrix4x4[bones];
            for (int j = 0; j < bones; j++)
            {
                Bones[j] = Text(r);
                Parents[j] = r.ReadInt32();
                var m = new Matrix4x4();
                for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) m[row, col] = r.ReadSingle();
                bind[j] = m;
            }

            var vertices = new List<Vector3>();
            var normals  = new List<Vector3>();
            var uvs      = new List<Vector2>();
            var weights  = new List<BoneWeight>();
            int parts = r.ReadInt32();
            var triangles = new int[parts][];
            for (int p = 0; p < parts; p++)
            {
                string bodyPart = Text(r);

                int first = vertices.Count;
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    vertices.Add(V3(r));
                    normals.Add(V3(r));
                    uvs.Add(new Vector2(r.ReadSingle(), r.ReadSingle()));
                    // Bone indices are single bytes, so only the first 256 bones can move a
                    // vertex.
                    var b = r.ReadBytes(4);
                    weights.Add(new BoneWeight { boneIndex0 = b[0], boneIndex1 = b[1], boneIndex2 = b[2], boneIndex3 = b[3],
                                                 weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() });
                }
                triangles[p] = new int[r.ReadInt32()];
                // Each part's indices count from its own first vertex, and this shifts them into
                // the shared vertex list.
                for (int i = 0; i < triangles[p].Length; i++) triangles[p][i] = r.ReadInt32() + first;

                // The coat is drawn over the body and nowhere else, so remember where our vertices are.
                if (bodyPart == "body") MapFrom(vertices, uvs, weights, first, triangles[p]);
            }

            if (map == null) throw new InvalidDataException("the pegasus has no body");
            mesh = new Mesh { name = "Pegasus", subMeshCount = parts, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals); // from the file, so the joins where the parts meet stay soft
            mesh.SetUVs(0, uvs);
            // Sub-mesh p takes material p, so parts must come in the same order as Look.Materials:
            // body, wings, then eyes.
            for (int p = 0; p < parts; p++) mesh.SetTriangles(triangles[p], p);
            // Unity needs one weight per vertex, so this comes after the vertices are set.
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bind;
            // Tangents need the normals and UVs already in place.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            int howMany = r.ReadInt32();
            for (int c = 0; c < howMany; c++)
            {
                var clip = new Clip { Name = Text(r), Seconds = r.ReadSingle(), Loop = r.ReadByte() != 0, Frames = r.ReadInt32() };
                // Samples are stored frame by frame, then bone by bone, eight floats each, so a
                // clip of 30 frames on 40 bones holds 9600 floats. The bone count comes from the
                // skeleton above, so every clip must be recorded for exactly that skeleton.
                clip.Data = new float[clip.Frames * bones * 8];
                for (int i = 0; i < clip.Data.Length; i++) clip.Data[i] = r.ReadSingle();
                Clips[clip.Name] = clip;
            }
        }

        using (var r = new BinaryReader(new MemoryStream(Resource("jar.bytes"))))
        {
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "MSH1") throw new InvalidDataException("not a jar file");
            for (int p = r.ReadInt32(), i = 0; i < p; i++)
            {
                // The part's name and four floats aren't used, but they still have to be read to
                // reach the vertices.
                Text(r);
                for (int k = 0; k < 4; k++) r.ReadSingle();
                int count = r.ReadInt32();
                var v = new Vector3[count]; var n = new Vector3[count];
                for (int k = 0; k < count; k++) { v[k] = V3(r); n[k] = V3(r); }
                var t = new int[r.ReadInt32()];
                for (int k = 0; k < t.Length; k++) t[k] = r.ReadInt32();

                var piece = new Mesh { name = "PegasusJar" + i, vertices = v, normals = n, triangles = t, hideFlags = HideFlags.HideAndDontSave };
                piece.RecalculateBounds();
                // The first piece is the glass, and any later piece replaces the lid.
                if (i == 0) jarGlass = piece; else jarLid = piece;
            }
        }
    }

    // The body as the coat painter sees it: each vertex's position, UVs, bones and weights, and its own triangles.
    static Lazy<CoatMap> map;

    static void MapFrom(List<Vector3> verts, List<Vector2> uvs, List<BoneWeight> weights, int first, int[] tris)
    {
        // This runs right after the body's vertices were appended, so they are the last ones in
        // the list.
        int count = verts.Count - first;
        var pos = new float[count * 3]; var uv = new float[count * 2];
        var bone = new int[count * 4]; var share = new float[count * 4];
        for (int i = 0; i < count; i++)
        {
            var at = verts[first + i]; var coord = uvs[first + i]; var w = weights[first + i];
            pos[i * 3] = at.x; pos[i * 3 + 1] = at.y; pos[i * 3 + 2] = at.z;
            uv[i * 2] = coord.x; uv[i * 2 + 1] = coord.y;
            bone[i * 4]  = w.boneIndex0; bone[i * 4 + 1]  = w.boneIndex1; bone[i * 4 + 2]  = w.boneIndex2; bone[i * 4 + 3]  = w.boneIndex3;
            share[i * 4] = w.weight0;    share[i * 4 + 1] = w.weight1;    share[i * 4 + 2] = w.weight2;    share[i * 4 + 3] = w.weight3;
        }

        bodyPoints = new Vector3[count];
        bodyBones  = new int[count];
        for (int i = 0; i < count; i++)
        {
            bodyPoints[i] = verts[first + i];
            int main = 0;
            // Each vertex is given the bone that weighs most on it; a tie goes to the earlier
            // slot.
            for (int j = 1; j < 4; j++) if (share[i * 4 + j] > share[i * 4 + main]) main = j;
            bodyBones[i] = bone[i * 4 + main];
        }

        var ownTriangles = new int[tris.Length];
        // Back to indices counted from the body's first vertex, the way the arrays above are laid
        // out.
        for (int i = 0; i < ownTriangles.Length; i++) ownTriangles[i] = tris[i] - first;
        var names = Bones;
        // Built on first use, so starting the game doesn't wait for it.
        map = new Lazy<CoatMap>(() => new CoatMap(pos, uv, bone, share, ownTriangles, names));
    }

    /// <summary>A material the game can put in a renderer and have everything still work.</summary>
    internal static Material Lit(string name, Color c, float smooth, Texture tex = null)
    {
        var m = new Material(Shader.Find("HDRP/Lit")) { name = name, hideFlags = HideFlags.HideAndDontSave };
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Smoothness", smooth);
        m.SetFloat("_Metallic", 0);
        if (tex != null) m.SetTexture("_BaseColorMap", tex);
        return m;
    }

    static Texture2D wingTexture;

    static void Materials()
    {
        // Everything here is created together, so the eyes stand for the whole set.
        if (eyes != null) return;

        wingTexture = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = "PegasusWings", hideFlags = HideFlags.HideAndDontSave };
        ImageConversion.LoadImage(wingTexture, Resource("wings.jpg"));

        eyes  = Lit("PegasusEyes", new Color(0.03f, 0.02f, 0.02f), 0.85f);
        lid   = Lit("PegasusJarLid", new Color(0.02f, 0.30f, 0.06f), 0.6f);

        glass = Lit("PegasusJarGlass", new Color(0.75f, 0.95f, 0.9f, 0.16f), 0.92f);
        glass.SetFloat("_SurfaceType", 1f);                      // 1 = transparent in HDRP
        glass.SetFloat("_BlendMode", 0f);
        glass.SetFloat("_ZWrite", 0f);
        glass.SetFloat("_EnableBlendModePreserveSpecularLighting", 1f);
        HDMaterial.ValidateMaterial(glass);                      // and so the renderer sorts it after the things it looks through
        glass.renderQueue = 3000;
    }

    /// <summary>One pegasus's coat: its own colours, its own materials.</summary>
    internal class Look
    {
        internal readonly int Number;
        internal Material[] Materials;     // body (its texture swaps in when the picture's drawn), wings, then the eyes
        internal Texture2D  Texture;

        internal Look(int number)
        {
            Number = number;
            Model.Materials();

            var coat = new Coat(number);
            coat.Plain(out double bR, out double bG, out double bB);
            coat.Wings(out double wR, out double wG, out double wB);

            Materials = new[]
            {
                Lit("PegasusBody",  new Color((float)bR, (float)bG, (float)bB), 0.06f),
                Lit("PegasusWings", new Color((float)wR, (float)wG, (float)wB), 0.03f, wingTexture),
                eyes,
            };

            // Drawing the picture is the expensive part and the mesh is already on the screen, so it happens
            // somewhere else and arrives a frame or two later.
            job = Task.Run(() => coat.Paint(map.Value));
        }

        Task<byte[]> job;
        internal bool Ready => job == null;

        internal int Users;   // the models wearing this one right now
        internal float Left;  // when the last one let go of it: the least recently worn is the one to forget

        internal void Finish()
        {
            // Clearing the job before looking at the outcome means a failed painting isn't tried
            // again: Ready turns true and the coat keeps its plain colour.
            if (job == null || !job.IsCompleted) return;
            var work = job;
            job = null;

            if (work.IsFaulted)
            {
                Plugin.Log.LogError($"Pegasus coat {Number} couldn't be painted: {work.Exception.GetBaseException()}");
                return;
            }
            if (Materials == null) return; // let go of again while it was being drawn

            Texture = new Texture2D(CoatMap.Size, CoatMap.Size, TextureFormat.RGB24, true) { name = "PegasusCoat" + Number, hideFlags = HideFlags.HideAndDontSave };
            Texture.wrapMode = TextureWrapMode.Clamp;
            // The painted bytes must be exactly 512 × 512 × 3 = 786432 to fill the top level of an
            // RGB24 texture.
            Texture.SetPixelData(work.Result, 0);
            // Mipmaps are built from the painted level, then the CPU copy is dropped.
            Texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            Materials[0].SetTexture("_BaseColorMap", Texture);
            // White, so the picture isn't tinted by the plain colour it replaces.
            Materials[0].SetColor("_BaseColor", Color.white);
        }

        internal void Destroy()
        {
            // The eye material is shared by every coat, so only the body and wings are this coat's
            // to destroy.
            UnityEngine.Object.Destroy(Materials[0]);
            UnityEngine.Object.Destroy(Materials[1]);
            if (Texture != null) UnityEngine.Object.Destroy(Texture);
            Materials = null;
            Texture = null;
        }
    }

    /// <summary>Puts a coat on, and lets go of the least recently worn one once too many sit unused.</summary>
    internal static Look Wear(Look old, int number)
    {
        // The new coat is counted before the old one is released, so the coat being put on can
        // never be the one chosen to be forgotten.
        Look look = null;
        if (number != 0)
        {
            if (!Looks.TryGetValue(number, out look)) Looks[number] = look = new Look(number);
            look.Users++;
        }
        if (old != null && --old.Users <= 0)
        {
            // Real time, so the order of release doesn't depend on the game's time scale.
            old.Left = Time.realtimeSinceStartup;

            // Only coats nobody wears are candidates, and at most one goes per release. Six unused
            // ones stay ready, and the seventh pushes out whichever was let go of longest ago.
            Look least = null; int gone = 0;
            foreach (var other in Looks.Values)
                if (other.Users <= 0) { gone++; if (least == null || other.Left < least.Left) least = other; }

            if (gone > SpareLooks)
            {
                Looks.Remove(least.Number);
                least.Destroy();
            }
        }
        return look;
    }

    /// <summary>A pegasus ready to stand in: its skeleton and dressed in a coat (or not, and then it waits to be given one).</summary>
    internal static PegAnim Build(Transform parent, float scale, int layer, int coat)
    {
        Materials();

        var root = new GameObject("PegasusModel") { layer = layer };
        root.transform.SetParent(parent, false);
        root.transform.localScale = Vector3.one * scale;

        var bones = new Transform[Bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(Bones[i]).transform;
            // A parent must be listed before its children, and a negative parent hangs from the
            // root.
            bones[i].SetParent(Parents[i] < 0 ? root.transform : bones[Parents[i]], false);
        }

        var skinHolder = new GameObject("Skin") { layer = layer };
        skinHolder.transform.SetParent(root.transform, false);
        var skin = skinHolder.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.bones = bones;
        skin.rootBone = root.transform;
        // What it can be in without being culled, with room for the head and spread wings.
        skin.localBounds = new Bounds(new Vector3(0, 1f, 0), new Vector3(7f, 6f, 5f));
        skin.quality = SkinQuality.Bone4;

        var anim = root.AddComponent<PegAnim>();
        anim.Bones = bones;
        anim.Skin = skin;
        anim.SetCoat(coat);

        // With no fade, so it appears already standing. The model file must have an "idle" clip.
        anim.Play("idle", 1f, fadeSeconds: 0);
        return anim;
    }

    /// <summary>The bone that moves the body vertex nearest to a point the most.</summary>
    internal static int BoneNear(Vector3 at)
    {
        int best = 0; float bestDist = float.MaxValue;
        for (int i = 0; i < bodyPoints.Length; i++)
        {
            string bone = Bones[bodyBones[i]];
            // Bones numbered 19 and up are never picked.
            if (bone.StartsWith("b:Bone.") && int.TryParse(bone.Substring(7), out int part) && part >= 19) continue;

            float d = (bodyPoints[i] - at).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = bodyBones[i]; }
        }
        // Bone 0 when no body vertex qualifies.
        return best;
    }

    /// <summary>A thing that can stay on a moving pegasus: parented to a bone, placed through that bone's bind
    /// pose, so its own offsets mean the same as in the model file.</summary>
    internal static void Hang(Transform thing, Transform[] bones, int bone, Vector3 at, Quaternion turn)
    {
        // Bind poses take mesh space into a bone's space, so a point and turn measured on the
        // whole model become offsets local to the bone.
        var o = bind[bone];
        thing.SetParent(bones[bone], false);
        thing.localPosition = o.MultiplyPoint3x4(at);
        thing.localRotation = o.rotation * turn;
        thing.localScale    = o.lossyScale;
    }

    /// <summary>Two parts on a root the size of a whole jar, measured upright in their own numbers.</summary>
    internal static MeshRenderer BuildJar(Transform parent, float height, int layer)
    {
        MeshRenderer Part(string name, Mesh m)
        {
            var g = new GameObject(name) { layer = layer };
            g.transform.SetParent(parent, false);
            // The jar meshes are measured at a height of one, so scaling by the height sizes the
            // whole jar.
            g.transform.localScale = Vector3.one * height;
            g.AddComponent<MeshFilter>().sharedMesh = m;
            return g.AddComponent<MeshRenderer>();
        }

        Part("Lid",   jarLid);
        return      Part("Glass", jarGlass);
    }

    /// <summary>Puts the glass and lid materials on a jar's parts.</summary>
    internal static void PaintJar(Transform jar)
    {
        Materials();
        foreach (var r in jar.GetComponentsInChildren<MeshRenderer>(true))
        {
            // These names are the ones BuildJar gives its parts.
            if (r.name == "Glass") r.sharedMaterial = glass; else if (r.name == "Lid") r.sharedMaterial = lid;
        }
    }
}

/// <summary>The pegasus on screen: its skeleton, fading from one clip to the next.</summary>
internal class PegAnim : MonoBehaviour
{
    internal Transform[] Bones;
    internal SkinnedMeshRenderer Skin;
    internal string Current => now?.Name;

    internal Model.Look Look { get; private set; }
    internal void SetCoat(int number)
    {
        // Setting the same coat again mustn't count it as worn twice.
        if (Look != null && Look.Number == number) return;

        Look = Model.Wear(Look, number);
        if (Look != null) { Skin.sharedMaterials = Look.Materials; }
        // With no coat it stays hidden until it's given one.
        Skin.forceRenderingOff = Look == null;
    }

    // The saddlebags hung on this one, two to a place.
    readonly List<GameObject> bags = new();
    internal IReadOnlyList<GameObject> Bags => bags;

    /// <summary>Fits as many saddlebags as asked for, up to eight, in pairs on either side.</summary>
    internal void SetBags(int count)
    {
        count = Mathf.Clamp(count, 0, 8);

        // Bags come off from the end, so lowering to an even count removes whole pairs.
        while (bags.Count > count) { Destroy(bags[bags.Count - 1]); bags.RemoveAt(bags.Count - 1); }
        while (bags.Count < count)
        {
            // Two bags share each place: even counts hang on the +1 side and odd ones are
            // mirrored. Cargo.BagPlaces therefore needs at least four places for eight bags.
            var p = Cargo.BagPlaces[bags.Count / 2]; float side = bags.Count % 2 == 0 ? 1 : -1;

            var holder = new GameObject("Saddlebag") { layer = gameObject.layer };
            // The places are divided by Model.Scale, because BoneNear and Hang work in the model
            // file's own units.
            var at = new Vector3(p.Out * side, p.Up, p.Forward) / Model.Scale;
            var turn = Quaternion.AngleAxis(p.Tip * side, Vector3.forward) *
                       Quaternion.AngleAxis(p.Turn * side, Vector3.up);
            Model.Hang(holder.transform, Bones, Model.BoneNear(at), at, turn);

            // The bag mesh goes on a child that lowers it under where it hangs.
            var middle = new GameObject("Middle").transform;
            middle.SetParent(holder.transform, false);
            middle.localPosition = Vector3.down * 0.08620689f;
            Shape.Bag.Build(middle, 0.17241378f, gameObject.layer);
            Shape.Bag.Paint(middle);

            bags.Add(holder);
        }
    }

    void Update()
    {
        // The picture comes back a frame or two late from wherever it was made; until it lands the coat
        // shows its plain colour.
        if (Look != null && !Look.Ready) Look.Finish();
    }

    /// <summary>
    /// Releasing the coat here is what lets it count as unused.
    /// </summary>
    void OnDestroy() => Look = Model.Wear(Look, 0);

    /// <summary>How far through the current clip it is, 0..1.</summary>
    internal float Phase => t;

    /// <summary>A one-shot that has reached its end starts over.</summary>
    internal void Again()
    {
        // Looping clips wrap before 1, so this only restarts a finished one-shot.
        if (now != null && !now.Loop && t >= 1) t = 0;
    }

    Model.Clip now;
    float t, tBefore, rate = 1f, rateBefore;

    /// <summary>Blends away from the clip it was playing, which keeps running while it fades out.</summary>
    float fade = 1f, fadeTime;
    Model.Clip before;
    static float Step(Model.Clip c, float at, float by)
    {
        // Time goes by in fractions of the clip. A one-shot stops at 1, which is what Again looks
        // for.
        at += by / c.Seconds;
        return c.Loop ? Mathf.Repeat(at, 1f) : Mathf.Clamp01(at);
    }

    // A clip's pose at some fraction of the way through it, blended between the two nearest frames.
    static void Sample(Model.Clip c, float at, int bone, int bones, out Vector3 p, out Quaternion q, out float s)
    {
        // A looping clip spreads its frames over the whole 0..1 and blends the last frame back
        // into the first; a one-shot uses one interval fewer, so 1 lands on its last frame. With
        // 10 frames, 0.95 looping gives frames 9 and 0 half and half, and 1 as a one-shot gives
        // frame 9 alone.
        float f = at * (c.Loop ? c.Frames : c.Frames - 1);
        // Keeps rounding from reading past the last frame.
        int a = Mathf.Min((int)f, c.Frames - 1);
        int b = c.Loop ? (a + 1) % c.Frames : Mathf.Min(a + 1, c.Frames - 1);
        float frac = Mathf.Clamp01(f - a);

        int i = (a * bones + bone) * 8, j = (b * bones + bone) * 8;
        var d = c.Data;
        p = Vector3.Lerp(new Vector3(d[i], d[i + 1], d[i + 2]), new Vector3(d[j], d[j + 1], d[j + 2]), frac);
        q = Quaternion.Slerp(new Quaternion(d[i + 3], d[i + 4], d[i + 5], d[i + 6]), new Quaternion(d[j + 3], d[j + 4], d[j + 5], d[j + 6]), frac);
        s = Mathf.Lerp(d[i + 7], d[j + 7], frac);
    }

    void LateUpdate()
    {
        if (now == null || Bones == null) return;
        float dt = Time.deltaTime;
        // Time keeps moving while unseen, so the clip is in step when it comes back into view.
        t = Step(now, t, dt * rate);

        if (fade < 1f)
        {
            // fadeTime is above zero here, because Play only starts a fade for a positive length.
            fade = Mathf.Min(1f, fade + dt / fadeTime);
            tBefore = Step(before, tBefore, dt * rateBefore);
        }
        // Pose only what could be seen, unless it's still fading.
        if (Skin != null && !Skin.isVisible && fade >= 1f) return;

        float w = Mathf.SmoothStep(0, 1, fade);
        for (int i = 0; i < Bones.Length; i++)
        {
            Sample(now, t, i, Bones.Length, out var p, out var q, out float s);
            if (fade < 1f)
            {
                Sample(before, tBefore, i, Bones.Length, out var p0, out var q0, out float s0);
                p = Vector3.Lerp(p0, p, w);
                q = Quaternion.Slerp(q0, q, w);
                s = Mathf.Lerp(s0, s, w);
            }
            Bones[i].localPosition = p;
            Bones[i].localRotation = q;
            Bones[i].localScale    = new Vector3(s, s, s);
        }
    }

    internal void Play(string clip, float speed, float fadeSeconds = 0.3f)
    {
        // Asking for the clip already playing only changes its speed and doesn't restart it.
        if (now != null && now.Name == clip) { rate = speed; return; }

        before = now;
        tBefore = t;
        rateBefore = rate;
        // The name must be a clip loaded from the model file, or the dictionary throws.
        now = Model.Clips[clip];
        t = 0;
        rate = speed;
        // No earlier clip, or no fade time, means switching at once instead of dividing by zero.
        fade = before == null || fadeSeconds <= 0 ? 1 : 0;
        fadeTime = fadeSeconds;
    }
}

/// <summary>What a real pegasus is made of: what the save file knows about one.</summary>
internal class PegData
{
    public int Id;
    public string Name;
    public int Coat;    // the pattern it's wearing
    public int Bags;    // the saddlebags on its back
    public bool Wild;
    public int Tries;
    public bool Stays;
    public bool Kept;

    public float X, Y, Z, Yaw;      // where it was left standing
    /// <summary>
    /// Fields missing from the saved text keep these defaults.
    /// </summary>
    public float Stamina = 1, Food = 1, Health = 1;   // all full, unless saved otherwise
}

/// <summary>
/// The pegasi there are, kept in the current save file.
/// </summary>
internal static class Store
{
    internal static readonly Dictionary<int, PegData> All = new();

    const string Key = "Pegasus_Pegasi";
    const string NextKey = "Pegasus_NextId";
    static int next = 1;

    internal static PegData New(int id = 0)
    {
        // Skips ids already taken, so an id given on purpose is never reused.
        if (id <= 0) { while (All.ContainsKey(next)) next++; id = next++; }

        // None with the same name as another that's here, as long as there's one to call it that.
        var unused = names.Where(n => All.Values.All(d => d.Name != n)).ToArray();
        var pool = unused.Length > 0 ? unused : names;

        // The upper bound is exclusive and 0 means no coat, so a new pegasus always wears a real
        // one.
        return All[id] = new PegData { Id = id, Name = pool[UnityEngine.Random.Range(0, pool.Length)], Coat = UnityEngine.Random.Range(1, int.MaxValue) };
    }

    internal static PegData Get(int id) => All.TryGetValue(id, out var d) ? d : New(id);

    /// <summary>The pegasi as they stand in the current save file, or nothing.</summary>
    internal static string OnDisk()
    {
        var file = GameNetworkManager.Instance.currentSaveFileName;
        // An empty string when this save file has no pegasi.
        return ES3.KeyExists(Key, file) ? ES3.Load<string>(Key, file) : "";
    }

    static readonly string[] names = { "Nimbus", "Clover", "Juniper", "Thistle", "Comet", "Marzipan", "Biscuit", "Zephyr",
                                       "Pudding", "Cirrus", "Bramble", "Moth", "Figgy", "Halo", "Sorrel", "Dandelion",
                                       "Mistral", "Waffles", "Aster", "Teacup" };

    internal static void Load()
    {
        // Cleared first, so a failed read leaves no pegasi rather than the last file's.
        All.Clear();
        next = 1;
        try
        {
            var file = GameNetworkManager.Instance.currentSaveFileName;
            // The stored next id is never allowed below 1, and New still skips any id in use.
            next = Mathf.Max(1, ES3.Load(NextKey, file, 1));
            if (ES3.KeyExists(Key, file))
                foreach (var d in JsonConvert.DeserializeObject<List<PegData>>(ES3.Load<string>(Key, file)) ?? new List<PegData>())
                    All[d.Id] = d;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't load the saved pegasi: " + e.Message); }
    }

    internal static void Save()
    {
        try
        {
            var file = GameNetworkManager.Instance.currentSaveFileName;
            ES3.Save(Key, JsonConvert.SerializeObject(All.Values.ToList()), file);
            ES3.Save(NextKey, next, file);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't save the pegasi: " + e.Message); }
    }
}
