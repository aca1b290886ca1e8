// Stand-in for the game and for the loader that starts the mod in it. As the loader it loads
// GOIMod/GOIMod.dll and calls PatchManager.PatchAll(); as the game it runs the patched scripts in a
// small scene for one frame; as the multiplayer side it hands each remote player named on the
// command line to DynamicMeshPlugin.CreateMeshMP. Then it prints the scene.
// Start it in bin/: MONO_IOMAP=all mono Game.exe <mouseX> ["[tag] name" ...]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class RemotePlayer : MonoBehaviour
{
    public string PlayerName { get; set; }
}

public static class Game
{
    public static void Main(string[] args)
    {
        string mod = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GOIMod");
        Assembly.LoadFrom(Path.Combine(mod, "GOIMod.dll")).GetType("GOIMod.PatchManager").GetMethod("PatchAll").Invoke(null, null);

        Assembly scripts = Assembly.LoadFrom(Path.Combine(mod, "Patched", "Assembly-CSharp.dll"));
        new GameObject("Pot");
        var player = new GameObject("Player");
        player.AddComponent(scripts.GetType("Saviour"));
        player.AddComponent(scripts.GetType("PlayerControl"));
        new GameObject("mixamorig:Head").transform.parent = player.transform;
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent(scripts.GetType("CameraControl"));

        // Unity calls Start itself before a script's first update; here it is sent by hand, once,
        // to each object in creation order. ToList takes a snapshot first because objects made
        // during Start join GameObject.All.
        foreach (var go in GameObject.All.ToList())
            go.SendMessage("Start");
        Input.Axes["mouseX"] = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0;
        player.SendMessage("FixedUpdate");
        // Unity sends these three messages to a rendering camera's scripts every frame; here they
        // come once, in order, by hand.
        camera.SendMessage("OnPreCull");
        camera.SendMessage("OnPreRender");
        Console.WriteLine("invertCulling while rendering: " + GL.invertCulling);
        camera.SendMessage("OnPostRender");
        Console.WriteLine("invertCulling after rendering: " + GL.invertCulling);

        // The plugin resolves through PatchManager's handler, from GOIMod/.
        Type plugin = Type.GetType("GOIMod.DynamicMesh.Plugin.DynamicMeshPlugin, GOIMod.DynamicMesh.Plugin");
        foreach (string name in args.Skip(1))
        {
            var remote = new GameObject(name);
            var remotePlayer = remote.AddComponent<RemotePlayer>();
            remotePlayer.PlayerName = name;
            Transform bone = remote.transform;
            foreach (string boneName in "dude/mixamorig:Hips/mixamorig:Spine/mixamorig:Spine1/mixamorig:Spine2/mixamorig:Neck/mixamorig:Head".Split('/'))
            {
                var child = new GameObject(boneName).transform;
                child.parent = bone;
                bone = child;
            }
            plugin.GetMethod("CreateMeshMP").Invoke(null, new object[] { remotePlayer });
        }

        foreach (var go in GameObject.All)
        {
            var t = go.transform;
            Console.WriteLine(go.name + " parent=" + (t.parent == null ? "-" : t.parent.gameObject.name)
                + " position=" + t.localPosition + " rotation=" + t.localRotation + " scale=" + t.localScale);
            foreach (var component in go.Components.Where(c => c != t))
            {
                string text = component.GetType().Name;
                switch (component)
                {
                    case Renderer renderer:
                        var texture = renderer.material?.mainTexture;
                        text += " shader=" + renderer.material?.shader.name + (texture == null ? "" : " texture=" + texture.width + "x" + texture.height);
                        break;
                    case MeshFilter filter:
                        text += " vertices=" + filter.mesh.vertices.Length + " triangles=" + filter.mesh.triangles.Length / 3;
                        break;
                    case Camera cam:
                        text += " projection=\n" + cam.projectionMatrix;
                        break;
                    default:
                        foreach (var field in component.GetType().GetFields())
                            text += " " + field.Name + "=" + Convert.ToString(field.GetValue(component), CultureInfo.InvariantCulture);
                        break;
                }
                Console.WriteLine("  " + text);
            }
        }
    }
}
