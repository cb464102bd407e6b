// Stand-in for MonoMod's IL hooks and HookGen events, on a Harmony transpiler.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        After
    }

    public record ILLabel(Label Label);

    public record ILContext(List<CodeInstruction> Instrs, ILGenerator Generator, IList<LocalVariableInfo> Variables)
    {
        public delegate void Manipulator(ILContext il);

        /// <summary>
        /// In MonoMod, Body is Cecil's method body and its Variables are Cecil variable
        /// definitions; here, Body is the context itself, so the variables are reflection
        /// LocalVariableInfo.
        /// </summary>
        public ILContext Body => this;

        public override string ToString() => string.Join("\n", Instrs);
    }

    public class ILCursor(ILContext context)
    {
        int index;

        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            int found = Enumerable.Range(index, context.Instrs.Count - index)
                .FirstOrDefault(i => predicates.Select((match, j) => i + j < context.Instrs.Count && match(context.Instrs[i + j])).All(matched => matched), -1);
            index = found < 0 ? index : found + predicates.Length;
            return found >= 0;
        }

        public void Remove() => context.Instrs.RemoveAt(index);

        // Cecil's opcode becomes Reflection.Emit's by value.
        public void Emit(Mono.Cecil.Cil.OpCode opcode, object operand = null) => Emit(new CodeInstruction(
            typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).First(o => o.Value == opcode.Value),
            operand is ILLabel label ? label.Label : operand is LocalVariableInfo local ? local.LocalIndex : operand));

        public void EmitDelegate<T>(T action) where T : Delegate => Emit(CodeInstruction.CallClosure(action));

        void Emit(CodeInstruction instruction) => context.Instrs.Insert(index++, instruction);

        public ILLabel DefineLabel() => new(context.Generator.DefineLabel());

        public void MarkLabel(ILLabel label) => context.Instrs[index].labels.Add(label.Label);
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdarg(this CodeInstruction instr, int index) => instr.IsLdarg(index);

        public static bool MatchLdloc(this CodeInstruction instr, int index) => IsForm(instr, "ldloc") && instr.LocalIndex() == index;

        public static bool MatchStloc(this CodeInstruction instr, int index) => IsForm(instr, "stloc") && instr.LocalIndex() == index;

        public static bool MatchBrfalse(this CodeInstruction instr, out ILLabel label) => MatchBranch(instr, "brfalse", out label);

        public static bool MatchBgeUn(this CodeInstruction instr, out ILLabel label) => MatchBranch(instr, "bge.un", out label);

        public static bool MatchLdcR4(this CodeInstruction instr, float value) => instr.Is(OpCodes.Ldc_R4, value);

        // Cecil names a nested type with '/'.
        public static bool MatchLdfld(this CodeInstruction instr, string typeFullName, string name) =>
            instr.Is(OpCodes.Ldfld, AccessTools.Field(AccessTools.TypeByName(typeFullName.Replace('/', '+')), name));

        public static bool MatchCallOrCallvirt<T>(this CodeInstruction instr, string name) => instr.Calls(AccessTools.Method(typeof(T), name));

        // Any form but the address's.
        static bool IsForm(CodeInstruction instr, string opcodeName) => instr.opcode.Name == opcodeName || instr.opcode.Name.StartsWith(opcodeName + ".");

        static bool MatchBranch(CodeInstruction instr, string opcodeName, out ILLabel label)
        {
            label = IsForm(instr, opcodeName) ? new((Label)instr.operand) : null;
            return label != null;
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class ILHook
    {
        static readonly Dictionary<MethodBase, ILContext.Manipulator> Manipulators = new();

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            Manipulators[method] = manipulator;
            new Harmony("ILHook").Patch(method, transpiler: new(typeof(ILHook), nameof(Transpiler)));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            var il = new ILContext(instructions.ToList(), generator, original.GetMethodBody().LocalVariables);
            Manipulators[original](il);
            return il.Instrs;
        }
    }
}

namespace IL.RoR2
{
    public static class HealthComponent
    {
        public static event ILContext.Manipulator TakeDamage
        {
            add => new ILHook(AccessTools.Method("RoR2.HealthComponent:TakeDamage"), value);
            // Removing a handler does nothing here, unlike HookGen, where -= takes the IL hook off
            // again.
            remove { }
        }
    }
}

namespace IL.RoR2.UI
{
    public static class HealthBar
    {
        public static event ILContext.Manipulator UpdateBarInfos
        {
            add => new ILHook(AccessTools.Method("RoR2.UI.HealthBar:UpdateBarInfos"), value);
            // As with TakeDamage, removing a handler here leaves the hook in place, unlike
            // HookGen.
            remove { }
        }
    }
}
