/*
 * Finds patcher assemblies next to the running assembly and uses Mono.Cecil to rewrite game
 * assemblies with them. The static constructor runs first: it installs the dependency resolver,
 * scans the folder for "*.patcher.dll" files, and registers each qualifying Patch method under the
 * target file names its class declares. PatchAll and Patch then read each registered target once
 * from the game's Managed folder. They run its patches in registration order against that one
 * in-memory definition and write the result to a Patched folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Mono.Cecil;

namespace GOIMod
{
    public class PatchManager
    {
        /// <summary>
        /// Keyed by target file name exactly as listed. A class that names the same target twice is
        /// invoked twice for it.
        /// </summary>
        private static Dictionary<string, List<MethodInfo>> _patches = new Dictionary<string, List<MethodInfo>>();

        static PatchManager()
        {
            // This must happen before the scan, so that references from patcher assemblies to DLLs
            // in this folder can resolve while GetTypes runs.
            AddAssemblyPath();

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string[] files = Directory.GetFiles(path, "*.patcher.dll", SearchOption.TopDirectoryOnly);

            foreach (string file in files)
            {
                try
                {
                    // If GetTypes or the registration of a type throws, the rest of that file's
                    // types are skipped and the scan moves on to the next file.
                    foreach (Type type in Assembly.LoadFile(file).GetTypes())
                    {
                        AddPatcher(type);
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Types that are not public top-level classes, or that lack the public static string[]
        /// field or the Patch(AssemblyDefinition) method, are ignored. The return type of Patch is
        /// not checked.
        /// </summary>
        private static void AddPatcher(Type type)
        {
            if (!type.IsClass) return;
            if (!type.IsPublic) return;
            if (type.IsNested) return;

            FieldInfo targetFieldInfo = type.GetField("TargetAssemblyNames", BindingFlags.Static | BindingFlags.Public);
            if (targetFieldInfo == null) return;
            if (targetFieldInfo.FieldType != typeof(string[])) return;

            MethodInfo patchMethodInfo = type.GetMethod(
                "Patch",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(AssemblyDefinition) },
                null
            );
            if (patchMethodInfo == null) return;

            // If the field holds null, the loop below throws, and the constructor's catch then
            // abandons that file.
            string[] targets = targetFieldInfo.GetValue(null) as string[];
            foreach (string target in targets)
            {
                List<MethodInfo> patches;
                if (!_patches.TryGetValue(target, out patches))
                {
                    patches = new List<MethodInfo>();
                    _patches.Add(target, patches);
                }
                patches.Add(patchMethodInfo);
            }
        }

        /// <summary>
        /// Each call adds another subscription, and the static constructor already makes one.
        /// </summary>
        public static void AddAssemblyPath()
        {
            AppDomain.CurrentDomain.AssemblyResolve += LoadFromSameFolder;
        }

        public static void PatchAll()
        {
            foreach (string assemblyName in _patches.Keys)
            {
                Patch(assemblyName);
            }
        }

        public static void Patch(string assemblyName)
        {
            // A name with no registered patches does nothing.
            if (!_patches.TryGetValue(assemblyName, out List<MethodInfo> patches))
            {
                return;
            }

            try
            {
                // Path to the game executable.
                string gameEXE = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
                // Path to the UnityEngine Assemblies.
                string managedPath = Path.GetDirectoryName(gameEXE) + @"\" + Path.GetFileNameWithoutExtension(gameEXE) + @"_Data\Managed\";
                // For example, a game at C:\G\Game.exe gives C:\G\Game_Data\Managed\. The resolver
                // lets Cecil find the game's other assemblies when a patch inspects referenced
                // types.
                DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
                resolver.AddSearchDirectory(managedPath);
                ReaderParameters rp = new ReaderParameters { AssemblyResolver = resolver };

                using (AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(managedPath + assemblyName, rp))
                {
                    foreach (MethodInfo patch in patches)
                    {
                        try
                        {
                            // All patches change the same definition in turn. When one throws,
                            // whatever it had already changed is kept and the later patches still
                            // run.
                            patch.Invoke(null, new object[] { asm });
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    string exportPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Patched\";
                    if (!Directory.Exists(exportPath)) Directory.CreateDirectory(exportPath);
                    // The game's own file is left untouched; the patched copy keeps the same file
                    // name and replaces any earlier copy.
                    asm.Write(exportPath + assemblyName);
                }
            }
            catch (Exception e)
            {
                // A copy that could not be read or written reaches the caller.
                throw;
            }
        }

        private static Assembly LoadFromSameFolder(object sender, ResolveEventArgs args)
        {
            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Only the simple name is used, so the version and public key in the request are
            // ignored.
            string assemblyPath = Path.Combine(folderPath, new AssemblyName(args.Name).Name + ".dll");

            // Returning null lets the runtime report the load failure as usual.
            if (!File.Exists(assemblyPath)) return null;

            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
