/*
 * Adds a call to PotTexPlugin.CreateMesh at the end of the game's Saviour.Start by editing the
 * game assembly it is handed. It leaves the assembly unchanged when Saviour, its Start, the PotTex
 * plugin dll beside this patcher or a ret in Start cannot be found. The plugin assembly is opened
 * only to import a reference to CreateMesh.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace GOIMod.PotTex.Patcher
{
    public static class PotTexPatcher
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
            string pluginPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "GOIMod.PotTex.Plugin.dll");
            if(!File.Exists(pluginPath))
                return;
            using (AssemblyDefinition pluginAssembly = AssemblyDefinition.ReadAssembly(pluginPath))
            {
                // First throws when the plugin has no PotTexPlugin type or no CreateMesh method,
                // and nothing here catches that.
                TypeDefinition potTexType = pluginAssembly.MainModule.Types.First(t => t.Name == "PotTexPlugin");
                MethodDefinition createMeshMethod = potTexType.Methods.First(meth => meth.Name == "CreateMesh");
                // Only the first ret is rewritten, so if Start has several returns, paths that
                // leave through a later ret skip the call.
                Instruction firstRet = startMethod.Body.Instructions.FirstOrDefault(i => i.OpCode == OpCodes.Ret);
                if (firstRet == null)
                    return;
                // As in DynamicMeshPatcher, the first ret becomes a nop that falls through into the call
                // and a new ret.
                ILProcessor ilProcessor = startMethod.Body.GetILProcessor();
                firstRet.OpCode = OpCodes.Nop;
                Instruction newRet = ilProcessor.Create(OpCodes.Ret);
                ilProcessor.InsertAfter(firstRet, newRet);
                ilProcessor.InsertBefore(newRet, ilProcessor.Create(OpCodes.Call, startMethod.Module.ImportReference(createMeshMethod)));
            }
        }
    }
}
