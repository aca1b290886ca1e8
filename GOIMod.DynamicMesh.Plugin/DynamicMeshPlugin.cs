/*
 * Attaches a custom decoration to a character's head bone: a flat textured plane built from a PNG,
 * or a model loaded from an OBJ file. All files are resolved against the folder holding the
 * executing assembly. GetFileName maps a player name to a file through tab-separated lines in
 * DynamicMesh.txt. CreateMesh then tries the mapped file, model.obj and texture.png in turn, while
 * CreateMeshMP uses only the mapped file for a remote player.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GOIMod.DynamicMesh.Plugin
{
    public static class DynamicMeshPlugin
    {
        private static bool CreateMeshInternal(GameObject head, string fname)
        {
            // A null name means no mapping was found; returning false lets CreateMesh try its next
            // candidate.
            if (fname == null) {
                return false;
            }

            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fname);
            if (!File.Exists(path)) {
                return false;
            }
            
			// The extension test ignores case, so "Face.PNG" also matches; any other extension
			// falls through to return false.
			if (fname.EndsWith(".png", true, null))
			{
				try
				{
					var go = GameObject.CreatePrimitive(PrimitiveType.Plane);
					go.name = "testPrimitive";

					var goRenderer = go.GetComponent<Renderer>();
					goRenderer.material.color = Color.white;

					go.transform.parent = head.transform;
					go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
					go.transform.localPosition = new Vector3(0f, 0.1f, 0.3f);
					// The built-in plane is 10 units wide, so this makes it 0.6 units.
					go.transform.localScale *= 0.06f;

					var data = File.ReadAllBytes(path);
					// The 1x1 size is only a starting point, because LoadImage resizes the texture
					// to the decoded image.
					var tex = new Texture2D(1, 1);
					tex.LoadImage(data);

					var mat = new Material(Shader.Find("Transparent/Cutout/VertexLit"));
					mat.mainTexture = tex;

					goRenderer.material = mat;

					return true;
				}
				catch (Exception e)
				{
				}
			}
			else if (fname.EndsWith(".obj", true, null))
			{
				try
				{
					// The model gets its own object under the head, so only the model is scaled.
					var go = new GameObject("testObject");
					go.transform.SetParent(head.transform, false);
					var loader = go.AddComponent<ObjectLoader>();
					loader.Load(Path.GetDirectoryName(path), Path.GetFileName(path));
					// loader.transform is go's transform, so this scales only the model object and
					// not the head.
					loader.transform.localScale *= 0.15f;

					return true;
				}
				catch (Exception e)
				{
				}
			}

			// Also reached when either branch throws, which lets the caller move on to its next
			// file.
			return false;
        }

        private static string GetFileName(string playerName)
        {
            var fname = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DynamicMesh.txt");
            if (!File.Exists(fname))
                return null;

            var lines = File.ReadAllLines(fname);

            foreach (var line in lines)
            {
                var parts = line.Split('\t');
                // A line needs exactly one tab, as in "Bob\tcat.obj"; any other line is skipped.
                if (parts.Length != 2) continue;
                if (string.Compare(parts[0], playerName, true) == 0)
                {
                    return parts[1];
                }
            }

            // A second pass means an exact name match always wins over a "*" line, wherever that
            // line appears.
            foreach (var line in lines)
            {
                var parts = line.Split('\t');
                if (parts.Length != 2) continue;
                if (parts[0] == "*")
                {
                    return parts[1];
                }
            }

            return null;
        }

        public static void CreateMesh()
        {
            var head = GameObject.Find("mixamorig:Head");
            if (head == null)
                return;

            // Each call returns false on failure, so the nesting gives the fallback order.
            if (!CreateMeshInternal(head, GetFileName("!"))) {
                if (!CreateMeshInternal(head, "model.obj")) {
                    if (!CreateMeshInternal(head, "texture.png")) {
                    }
                }
            }
        }

        public static void CreateMeshMP(MonoBehaviour remotePlayer)
        {
            var property = remotePlayer.GetType().GetProperty("PlayerName");
            if (property == null)
                return;

            var playerName = (string)property.GetValue(remotePlayer, null);

            // "[Host] Bob" yields "Bob"; without a match, Value is an empty string.
            var name = Regex.Match(playerName, @"^\[.*?\] (?<name>.*)$").Groups["name"].Value;

            var gameObject = remotePlayer.gameObject;

            var head = gameObject.transform.Find("dude/mixamorig:Hips/mixamorig:Spine/mixamorig:Spine1/mixamorig:Spine2/mixamorig:Neck/mixamorig:Head");
            if (head == null)
                return;
            
            var fname = GetFileName(name);
            // Remote players get no default files.
            if (fname != null)
            {
                CreateMeshInternal(head.gameObject, fname);
            }
        }
    }
}
