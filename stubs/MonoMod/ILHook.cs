// Stand-in for MonoMod's IL hooks (MonoMod.RuntimeDetour.ILHook, MonoMod.Cil): no IL rewriter here.
// The ILHook constructor throws, so the manipulators and the members below are never reached.
using System;
using System.Reflection;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public partial class ILHook
    {
        public ILHook(MethodBase from, ILContext.Manipulator manipulator) => throw NotAvailable();

        internal static NotSupportedException NotAvailable() => new("IL hooks are not available in this stand-in");
    }
}

namespace MonoMod.Cil
{
    public partial class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public Collection<Instruction> Instrs => throw RuntimeDetour.ILHook.NotAvailable();
    }

    public class ILLabel
    {
        public Instruction Target { get; set; }
    }

    public partial class ILCursor
    {
        public ILCursor(ILContext context) => throw RuntimeDetour.ILHook.NotAvailable();
        /// <summary>
        /// Index only stores the number it is given, while in MonoMod setting it moves the cursor
        /// to the instruction at that index.
        /// </summary>
        public int Index { get; set; }
        public Instruction Prev => throw RuntimeDetour.ILHook.NotAvailable();
        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => throw RuntimeDetour.ILHook.NotAvailable();
        public ILCursor RemoveRange(int num) => throw RuntimeDetour.ILHook.NotAvailable();
        public ILCursor Emit(OpCode opcode, object operand = null) => throw RuntimeDetour.ILHook.NotAvailable();
        public int EmitDelegate<T>(T cb) where T : Delegate => throw RuntimeDetour.ILHook.NotAvailable();
        public ILLabel DefineLabel() => throw RuntimeDetour.ILHook.NotAvailable();
        public ILCursor MarkLabel(ILLabel label) => throw RuntimeDetour.ILHook.NotAvailable();
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchBrfalse(this Instruction instr, out ILLabel value) => throw RuntimeDetour.ILHook.NotAvailable();
        public static bool MatchLdarg(this Instruction instr, int value) => throw RuntimeDetour.ILHook.NotAvailable();
        public static bool MatchStloc(this Instruction instr, out int value) => throw RuntimeDetour.ILHook.NotAvailable();
        public static bool MatchCall(this Instruction instr, Type type, string name) => throw RuntimeDetour.ILHook.NotAvailable();
        public static bool MatchCall<T>(this Instruction instr, string name) => throw RuntimeDetour.ILHook.NotAvailable();
        public static bool MatchLdfld<T>(this Instruction instr, string name) => throw RuntimeDetour.ILHook.NotAvailable();
    }
}
