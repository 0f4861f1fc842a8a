using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Belvodex.Maxim
{
    /// <summary>
    /// The models of the gun and the belt, read from Wavefront OBJ text next to the dll: v lines,
    /// f lines (polygons, fanned into triangles), usemtl SLOT starting the faces of a material slot,
    /// and box lines for the collider boxes (centre, size, then the rotation in degrees). Each
    /// file and icon is read once, until Clear.
    /// </summary>
    public static class Models
    {
        public class Model
        {
            public Mesh mesh;
            // One slot a submesh, each a key of the materials of the gun.
            public string[] slots;
            public Box[] boxes;
        }

        public class Box
        {
            public Vector3 center;
            public Vector3 size;
            public Quaternion rotation;
        }

        static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        public static Model Load(string name)
        {
            if (models.TryGetValue(name, out Model model)) return model;
            string file = "models/" + name + ".obj";
            List<Vector3> vertices = new List<Vector3>();
            List<string> slots = new List<string>();
            List<List<int>> faces = new List<List<int>>();
            List<Box> boxes = new List<Box>();
            List<int> slot = null;
            foreach (string line in Encoding.UTF8.GetString(MaximPlugin.Host.ReadAsset(file)).Split('\n'))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
                Vector3 V(int i) => new Vector3(F(i), F(i + 1), F(i + 2));
                switch (words[0])
                {
                    case "v":
                        vertices.Add(V(1));
                        break;
                    case "usemtl":
                        // A slot named again takes more faces into its submesh.
                        if (!slots.Contains(words[1])) { slots.Add(words[1]); faces.Add(new List<int>()); }
                        slot = faces[slots.IndexOf(words[1])];
                        break;
                    case "f":
                        if (slot == null) throw new InvalidDataException(file + " has a face before its first usemtl");
                        // Corners are counted from 1 and may carry /texture/normal indices.
                        int[] corners = words.Skip(1).Select(w => int.Parse(w.Split('/')[0]) - 1).ToArray();
                        for (int i = 2; i < corners.Length; i++) slot.AddRange(new[] { corners[0], corners[i - 1], corners[i] });
                        break;
                    case "box":
                        boxes.Add(new Box { center = V(1), size = V(4), rotation = Quaternion.Euler(F(7), F(8), F(9)) });
                        break;
                }
            }
            Mesh mesh = new Mesh { name = name, vertices = vertices.ToArray(), subMeshCount = faces.Count };
            for (int i = 0; i < faces.Count; i++) mesh.SetTriangles(faces[i].ToArray(), i);
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            model = new Model { mesh = mesh, slots = slots.ToArray(), boxes = boxes.ToArray() };
            models[name] = model;
            return model;
        }

        public static Sprite Icon(string name)
        {
            if (icons.TryGetValue(name, out Sprite icon)) return icon;
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(MaximPlugin.Host.ReadAsset("icons/" + name + ".png"));
            icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            icons[name] = icon;
            return icon;
        }

        /// <summary>Forgets what was read, so the next load reads the files again.</summary>
        public static void Clear()
        {
            models.Clear();
            icons.Clear();
        }
    }
}
