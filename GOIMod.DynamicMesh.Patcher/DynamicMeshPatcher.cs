/*
 * Rewrites the IL of Saviour.Start in Assembly-CSharp.dll, the one name TargetAssemblyNames lists,
 * so that Start calls DynamicMeshPlugin.CreateMesh from a plugin DLL stored beside this patcher.
 * Patch returns without changes when the type, Start, the plugin file or any ret instruction is
 * missing, and ignores exceptions raised while editing the method.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace GOIMod.DynamicMesh.Patcher
{
    public static class DynamicMeshPatcher
    {
        public static readonly string[] TargetAssemblyNames = new string[]
        {
            "Assembly-CSharp.dll"
        };

        public static void Patch(AssemblyDefinition assembly)
        {
            TypeDefinition saviourType = assembly.MainModule.GetType("Saviour");
            if(saviourType == null)
                return;
            MethodDefinition startMethod = saviourType.Methods.FirstOrDefault(meth => meth.Name == "Start");
            if(startMethod == null)
                return;
            // The plugin is located relative to this patcher's own location, not the game's
            // directory.
            string pluginPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "GOIMod.DynamicMesh.Plugin.dll");
            if(!File.Exists(pluginPath))
                return;
            using (AssemblyDefinition pluginAssembly = AssemblyDefinition.ReadAssembly(pluginPath))
            {
                TypeDefinition dynamicMeshType = pluginAssembly.MainModule.Types.First(t => t.Name == "DynamicMeshPlugin");
                ILProcessor ilProcessor = startMethod.Body.GetILProcessor();
                try
                {
                    MethodDefinition createMeshMethod = dynamicMeshType.Methods.First(meth => meth.Name == "CreateMesh");
                    Instruction callInstruction = ilProcessor.Create(OpCodes.Call, startMethod.Module.ImportReference(createMeshMethod));
                    // Only the first ret is handled, so any later return paths skip the call.
                    Instruction firstRet = startMethod.Body.Instructions.FirstOrDefault(i => i.OpCode == OpCodes.Ret);
                    if (firstRet == null)
                        return;
                    // Turning the ret into a nop keeps any branch that targets it valid, and such
                    // branches now fall through to the call.
                    firstRet.OpCode = OpCodes.Nop;
                    Instruction newRet = ilProcessor.Create(OpCodes.Ret);
                    ilProcessor.InsertAfter(firstRet, newRet);
                    // Inserting after and then before newRet yields nop, call, ret.
                    ilProcessor.InsertBefore(newRet, callInstruction);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
