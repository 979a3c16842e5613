using System;
using System.Collections.Generic;
using UnityEngine;
using Gltf = SharpGLTF.Schema2;

namespace FPVDrone
{
    /// <summary>
    /// Turns GLB bytes into a GameObject tree: one child per node of the default scene, with a
    /// MeshFilter and MeshRenderer per triangle primitive. glTF is right-handed and Unity is
    /// left-handed, so everything is mirrored along Z on the way in.
    /// </summary>
    internal static class GlbLoader
    {
        /// <summary>Throws on null bytes, a parse error or a file without a scene.</summary>
        internal static GameObject Load(byte[] glb, string name)
        {
            if (glb == null) throw new ArgumentNullException(nameof(glb));
            var model = Gltf.ModelRoot.ParseGLB(new ArraySegment<byte>(glb));
            var scene = model.DefaultScene ?? throw new InvalidOperationException("GLB has no scene");
            // Nodes that share a mesh or material share the Unity one too.
            var meshes = new Dictionary<Gltf.MeshPrimitive, Mesh>();
            // Keyed by material index; -1 is for primitives without a material.
            var mats = new Dictionary<int, Material>();
            var root = new GameObject(name);
            foreach (var n in scene.VisualChildren) AddNode(n, root.transform);
            return root;

            void AddNode(Gltf.Node node, Transform parent)
            {
                var go = new GameObject(node.Name ?? "Node" + node.LogicalIndex);
                go.transform.SetParent(parent, false);
                // Matrix nodes are decomposed by SharpGLTF. Mirroring Z flips the sign of the
                // rotation's x and y; scale is unchanged.
                var xf = node.LocalTransform;
                var t = xf.Translation; var r = xf.Rotation; var s = xf.Scale;
                go.transform.localPosition = new Vector3(t.X, t.Y, -t.Z);
                go.transform.localRotation = new Quaternion(-r.X, -r.Y, r.Z, r.W);
                go.transform.localScale = new Vector3(s.X, s.Y, s.Z);
                if (node.Mesh != null)
                {
                    // The first primitive goes on the node itself, any others on extra children.
                    // These are not named after the node, so a second part of a Prop_ node is
                    // not taken for another prop.
                    int count = 0;
                    foreach (var p in node.Mesh.Primitives)
                    {
                        if (!meshes.TryGetValue(p, out var mesh)) meshes[p] = mesh = BuildMesh(p);
                        if (mesh == null) continue;   // points or lines
                        int key = p.Material?.LogicalIndex ?? -1;
                        if (!mats.TryGetValue(key, out var mat)) mats[key] = mat = BuildMaterial(p.Material);
                        var target = go;
                        if (count++ > 0)
                        {
                            target = new GameObject("Primitive" + p.LogicalIndex);
                            target.transform.SetParent(go.transform, false);
                        }
                        target.AddComponent<MeshFilter>().sharedMesh = mesh;
                        target.AddComponent<MeshRenderer>().sharedMaterial = mat;
                    }
                }
                foreach (var c in node.VisualChildren) AddNode(c, go.transform);
            }
        }

        /// <summary>Returns null for a primitive with no triangles.</summary>
        static Mesh BuildMesh(Gltf.MeshPrimitive p)
        {
            var tris = new List<int>();
            // Swapping two corners reverses the winding, which the Z mirror would otherwise turn
            // inside out.
            foreach (var (a, b, c) in p.GetTriangleIndices()) { tris.Add(a); tris.Add(c); tris.Add(b); }
            if (tris.Count == 0) return null;
            var mesh = new Mesh { name = p.LogicalParent.Name ?? "Mesh", vertices = MirrorZ(p.GetVertexAccessor("POSITION")) };
            var normals = MirrorZ(p.GetVertexAccessor("NORMAL"));
            if (normals != null) mesh.normals = normals;
            var uv = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
            if (uv != null)
            {
                // glTF's V runs down the image, Unity's runs up.
                var u = new Vector2[uv.Count];
                for (int i = 0; i < u.Length; i++) u[i] = new Vector2(uv[i].X, 1f - uv[i].Y);
                mesh.uv = u;
            }
            mesh.triangles = tris.ToArray();
            if (normals == null) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Vector3[] MirrorZ(Gltf.Accessor acc)
        {
            if (acc == null) return null;
            var src = acc.AsVector3Array();
            var v = new Vector3[src.Count];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(src[i].X, src[i].Y, -src[i].Z);
            return v;
        }

        /// <summary>Maps the metallic-roughness values onto FpvAssets.MakeMaterial. A missing material is plain white.</summary>
        static Material BuildMaterial(Gltf.Material m)
        {
            var baseColor = m?.FindChannel("BaseColor");
            var mr = m?.FindChannel("MetallicRoughness");
            var c = baseColor?.Color ?? System.Numerics.Vector4.One;
            Texture2D tex = null;
            // Unity can only decode PNG and JPEG. When an extension (WebP, KTX2) supplies the
            // primary image, the fallback is the plain PNG or JPEG one.
            var t = baseColor?.Texture;
            var img = t == null ? null : t.FallbackImage ?? t.PrimaryImage;
            if (img != null)
            {
                tex = new Texture2D(2, 2);
                if (!FpvAssets.LoadImage(tex, img.Content.Content.ToArray())) tex = null;
            }
            float metallic = mr?.GetFactor("MetallicFactor") ?? 0f;
            float rough = mr?.GetFactor("RoughnessFactor") ?? 0.5f;
            bool blend = m != null && m.Alpha == Gltf.AlphaMode.BLEND;
            return FpvAssets.MakeMaterial(new Color(c.X, c.Y, c.Z, c.W), tex, metallic, 1f - rough, blend);
        }
    }
}
