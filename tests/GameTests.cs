/*
 * End-to-end tests that copy the built dlls and exes into a fresh temp folder per test, write
 * list, model and image files into its GOIMod folder, run Game.exe under mono and check either the
 * printed scene or the patched assembly's instructions read back with Cecil. Patched only works
 * after Run, because the copy never includes a Patched folder and the game run writes it. Dispose
 * removes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Xunit;

// Each test starts Game.exe, as the README does, in its own copy of the built bin/.
public class GameTests : IDisposable
{
    /// <summary>
    /// Two levels up from the test's output folder.
    /// </summary>
    private static readonly string Built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
    // The header of a 3x2 PNG, all that the texture's size is read from.
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 3, 0, 0, 0, 2 };
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public GameTests()
    {
        // Files under any Patched path are left out so that each run has to produce its own
        // patched assembly, and only .dll and .exe files are copied, so any list, model or image
        // file comes only from Write.
        foreach (var file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories).Where(f => !f.Contains("Patched") && (f.EndsWith(".dll") || f.EndsWith(".exe"))))
        {
            // Built has no trailing separator, so the substring keeps the leading separator and
            // the relative path.
            var copy = bin + file.Substring(Built.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public void Dispose()
    {
        Directory.Delete(bin, true);
    }

    private void Write(string name, string text)
    {
        File.WriteAllText(Path.Combine(bin, "GOIMod", name), text);
    }

    private void Write(string name, byte[] data)
    {
        File.WriteAllBytes(Path.Combine(bin, "GOIMod", name), data);
    }

    private string Run(string args)
    {
        var start = new ProcessStartInfo("mono", "Game.exe " + args) { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var game = Process.Start(start))
        {
            // Reading all output before WaitForExit keeps a full output pipe from blocking the
            // game.
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            Assert.Equal(0, game.ExitCode);
            return output;
        }
    }

    // The instructions of a method of the patched game scripts, a line each.
    private string Patched(string type, string method)
    {
        using (var scripts = AssemblyDefinition.ReadAssembly(Path.Combine(bin, "GOIMod", "Patched", "Assembly-CSharp.dll")))
            return string.Join("\n", scripts.MainModule.GetType(type).Methods.First(m => m.Name == method).Body.Instructions);
    }

    [Fact]
    public void PatchingWritesTheEditedScriptsApartAndSkipsAFileThatIsNoAssembly()
    {
        // Not a valid assembly, yet the run must still exit with 0.
        Write("Broken.patcher.dll", "no assembly");
        Run("0");

        // -1 and mul must come directly after the GetAxis call, which follows the "mouseX" load.
        Assert.Matches(@"call .*Input::GetAxis.*\n.*ldc.r4 -1\n.*mul\n", Patched("PlayerControl", "FixedUpdate"));
        Assert.Contains("call System.Void GOIMod.Mirror.Plugin.MirrorPlugin::Attach()", Patched("CameraControl", "Start"));
        string original = Path.Combine("Game_Data", "Managed", "Assembly-CSharp.dll");
        // The game's own assembly is byte-for-byte unchanged, so the edits went only to Patched.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Built, original)), File.ReadAllBytes(Path.Combine(bin, original)));
    }

    [Fact]
    public void APatcherThatThrowsIsSkippedAndTheOthersStillRun()
    {
        // MirrorPatcher throws when it reads its plugin.
        Write("GOIMod.Mirror.Plugin.dll", "no assembly");
        Run("0");

        string start = Patched("Saviour", "Start");
        Assert.Contains("DynamicMeshPlugin::CreateMesh()", start);
        Assert.Contains("PotTexPlugin::CreateMesh()", start);
    }

    [Fact]
    public void MirrorModeNegatesTheMouseFlipsTheProjectionAndInvertsCullingOnlyWhileRendering()
    {
        string output = Run("0.5");

        // The mouse axis is set to 0.5, and the field shows it negated.
        Assert.Contains("PlayerControl mouseX=-0.5\n", output);
        // 1/tan(30°) = 1.73205, and 1.73205 × 9/16 = 0.97428, so only the first row's scale is
        // negated and x is mirrored while the second row keeps its sign.
        Assert.Contains("Camera projection=\n-0.97428\t0.00000\t0.00000\t0.00000\n0.00000\t1.73205", output);
        Assert.Contains("invertCulling while rendering: True\ninvertCulling after rendering: False\n", output);
        // The name MirrorPlugin appears exactly once in the whole printed scene.
        Assert.Single(Regex.Matches(output, "MirrorPlugin"));
    }

    [Fact]
    public void LocalHeadTakesTheListedObjElseTheDefaultTexture()
    {
        // The "!" line wins although "*" comes first, because exact names are searched across the
        // file before "*".
        Write("DynamicMesh.txt", "*\tnone.obj\n!\thead.obj\n");
        // The vt line is ignored and only the number before the first "/" counts, so the quad fans
        // into 2 triangles and the last face adds 1: 5 vertices and 3 triangles.
        Write("head.obj", "# a quad and a triangle\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0.5 2 0\nvt 0 0\nf 1/1/1 2/1/1 3/1/1 4/1/1\nf 4//1 3//1 5//1\n");
        Write("texture.png", Png);

        // The head itself keeps scale 1, and only testObject gets 0.15.
        Assert.Matches(@"mixamorig:Head parent=Player .* scale=\(1.00, 1.00, 1.00\)\n(.*\n)*?testObject parent=mixamorig:Head .* scale=\(0.15, 0.15, 0.15\)\n  ObjectLoader\n  MeshFilter vertices=5 triangles=3\n", Run("0"));
        Assert.Contains("call System.Void GOIMod.DynamicMesh.Plugin.DynamicMeshPlugin::CreateMesh()", Patched("Saviour", "Start"));

        // With head.obj gone, the "!" entry fails, model.obj is absent and texture.png is used,
        // giving its 3x2 size.
        File.Delete(Path.Combine(bin, "GOIMod", "head.obj"));
        Assert.Matches(@"testPrimitive parent=mixamorig:Head .*\n.*\n  MeshRenderer shader=Transparent/Cutout/VertexLit texture=3x2\n", Run("0"));
    }

    [Fact]
    public void RemoteHeadTakesTheTaggedNamesEntryInAnyCaseAndAnUntaggedNameOnlyTheStarEntry()
    {
        Write("DynamicMesh.txt", "*\tanyone.png\nbob\thead.obj\nAlice\thead.obj\n");
        Write("head.obj", "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        Write("anyone.png", Png);

        // "[tag] BOB" strips to "BOB", which matches "bob" in any case. Untagged "Alice" becomes
        // an empty name, so only "*" applies despite its own line.
        string output = Run("0 \"[tag] BOB\" Alice");

        Assert.Matches(@"\[tag\] BOB parent=- (.*\n)*?mixamorig:Head parent=mixamorig:Neck .*\ntestObject parent=mixamorig:Head .*\n  ObjectLoader\n  MeshFilter vertices=3 triangles=1\n", output);
        Assert.Matches(@"\nAlice parent=- (.*\n)*mixamorig:Head parent=mixamorig:Neck .*scale=\(1.00, 1.00, 1.00\)\ntestPrimitive parent=mixamorig:Head ", output);
    }

    [Fact]
    public void PotTakesPotPngOnAHalvedPotAndIsLeftAloneWithoutIt()
    {
        // Without pot.png, Pot keeps its default transform and gets no child.
        string untouched = Run("0");
        Assert.Contains("Pot parent=- position=(0.00, 0.00, 0.00) rotation=(0.00, 0.00, 0.00, 1.00) scale=(1.00, 1.00, 1.00)\nPlayer", untouched);
        Assert.DoesNotContain("testPrimitive2", untouched);

        Write("pot.png", Png);
        string output = Run("0");

        Assert.Contains("Pot parent=- position=(0.00, 0.00, 0.00) rotation=(0.00, 0.00, 0.00, 1.00) scale=(0.50, 0.50, 0.50)\n", output);
        // The plane's 4 vertices and 2 triangles come from CreatePrimitive, and the 3x2 size comes
        // from the written PNG header.
        Assert.Matches(@"testPrimitive2 parent=Pot .*\n  MeshFilter vertices=4 triangles=2\n  MeshRenderer shader=Transparent/Cutout/VertexLit texture=3x2\n", output);
    }
}
