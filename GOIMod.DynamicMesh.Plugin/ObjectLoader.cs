using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GOIMod.DynamicMesh.Plugin
{
    public class ObjectLoader : MonoBehaviour
    {
        // Reads the Wavefront OBJ file path/filename and puts its mesh on this object. Only "v x y z"
        // vertices and "f" faces are read; a face of more than three corners becomes a fan of
        // triangles, and other lines are ignored.
        public void Load(string path, string filename)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var line in File.ReadAllLines(Path.Combine(path, filename)))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (parts.FirstOrDefault())
                {
                    case "v":
                        vertices.Add(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case "f":
                        // Corners are 1-based vertex indices, written i, i/t, i/t/n or i//n.
                        var corners = parts.Skip(1).Select(corner => int.Parse(corner.Split('/')[0], CultureInfo.InvariantCulture) - 1).ToList();
                        for (int i = 1; i + 1 < corners.Count; i++)
                            triangles.AddRange(new[] { corners[0], corners[i], corners[i + 1] });
                        break;
                }
            }

            gameObject.AddComponent<MeshFilter>().mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            gameObject.AddComponent<MeshRenderer>();
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
