/*
 * Rewrites the game assembly with Mono.Cecil so the "mouseX" input value is negated and a plugin's
 * Attach method runs at the end of CameraControl.Start. It first edits PlayerControl.FixedUpdate.
 * It then reads the plugin DLL, imports MirrorPlugin.Attach and calls it before Start's first
 * return. Exceptions in either rewrite are swallowed, and a missing FixedUpdate or plugin file
 * ends Patch early.
 */
using System;

using System.IO;
using System.Linq;
using System.Reflection;

using Mono.Cecil;
using Mono.Cecil.Cil;

namespace GOIMod.Mirror.Patcher {
    public static class MirrorPatcher {
        public static readonly string[] TargetAssemblyNames = new string[] {
            "Assembly-CSharp.dll"
        };

        public static void Patch(AssemblyDefinition assembly) {
            TypeDefinition PlayerControl = assembly.MainModule.GetType("PlayerControl");
            if (PlayerControl != null) {
                MethodDefinition FixedUpdate = PlayerControl.Methods.FirstOrDefault(meth => meth.Name == "FixedUpdate");
                if (FixedUpdate == null)
                    return;
                ILProcessor proc = FixedUpdate.Body.GetILProcessor();
                try {
                    // ToList snapshots the matches first, because inserting instructions changes
                    // the collection being scanned.
                    foreach (Instruction instr in FixedUpdate.Body.Instructions.Where(i => i.OpCode == OpCodes.Ldstr && (string) i.Operand == "mouseX").ToList()) {
                        Instruction next = instr.Next;
                        // The value left by the instruction after the string load is multiplied by
                        // -1, so 0.5 becomes -0.5.
                        Instruction neg = proc.Create(OpCodes.Ldc_R4, -1f);
                        Instruction mul = proc.Create(OpCodes.Mul);
                        // Both go right after next, so inserting mul first and then neg yields
                        // next, neg, mul, which pushes -1 before multiplying.
                        proc.InsertAfter(next, mul);
                        proc.InsertAfter(next, neg);
                    }
                } catch (Exception e) {
                }

                TypeDefinition CameraControl = assembly.MainModule.GetType("CameraControl");
                if (CameraControl != null) {
                    MethodDefinition Start = CameraControl.Methods.FirstOrDefault(meth => meth.Name == "Start");
                    if (Start != null) {
                        // The plugin DLL is looked up in the same directory as the running patcher
                        // assembly.
                        string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "GOIMod.Mirror.Plugin.dll");
                        if (!File.Exists(path))
                            return;
                        using (AssemblyDefinition pluginAssembly = AssemblyDefinition.ReadAssembly(path)) {
                            TypeDefinition mirrorPlugin = pluginAssembly.MainModule.Types.First(t => t.Name == "MirrorPlugin");
                            proc = Start.Body.GetILProcessor();
                            try {
                                MethodDefinition attach = mirrorPlugin.Methods.First(meth => meth.Name == "Attach");
                                Instruction call = proc.Create(OpCodes.Call, Start.Module.ImportReference(attach));

                                Instruction ret = Start.Body.Instructions.FirstOrDefault(i => i.OpCode == OpCodes.Ret);
                                if (ret == null)
                                    return;
                                // The original ret becomes a nop instead of being removed, so any
                                // branch that targets it falls through to the call and the new
                                // ret.
                                ret.OpCode = OpCodes.Nop;
                                Instruction ret2 = proc.Create(OpCodes.Ret);
                                proc.InsertAfter(ret, ret2);
                                // No arguments are pushed before this call, so Attach must take
                                // none.
                                proc.InsertBefore(ret2, call);
                            } catch (Exception e) {
                            }
                        }
                    }
                }
            }
        }
    }
}
