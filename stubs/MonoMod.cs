// Stand-in for MonoMod.Cil (a working replacement on Mono.Cecil): an ILContext over a Cecil method,
// a cursor that finds, edits, inserts and removes instructions, and the Match* patterns.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public Collection<Instruction> Instrs => Method.Body.Instructions;
        public ModuleDefinition Module => Method.Module;

        /// <summary>Branch targets are read as ILLabels.</summary>
        public ILContext(MethodDefinition method)
        {
            Method = method;
            foreach (Instruction instr in Instrs)
            {
                // Labels are made here and never turned back into instructions. MonoMod converts
                // them in ILContext.Invoke around the manipulator and afterwards writes each
                // label's target back as the operand.
                if (instr.Operand is Instruction target) instr.Operand = new ILLabel { Target = target };
                else if (instr.Operand is Instruction[] targets) instr.Operand = targets.Select(t => new ILLabel { Target = t }).ToArray();
            }
        }
    }

    public class ILLabel
    {
        public Instruction Target { get; set; }
    }

    /// <summary>
    /// Stands between two instructions: before Next. Emits insert before Next and keep the cursor
    /// before it.
    /// </summary>
    public class ILCursor
    {
        private int _index;
        // Set by a successful search, so that the same search run again finds the next match.
        private bool _atMatch;

        public ILContext Context { get; }

        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public int Index
        {
            get => _index;
            set
            {
                _index = value;
                _atMatch = false;
            }
        }

        public Instruction Next => _index < Context.Instrs.Count ? Context.Instrs[_index] : null;

        /// <summary>Moves before the first run of instructions that the predicates match in turn; stays on failure.</summary>
        public bool TryGotoNext(params Func<Instruction, bool>[] predicates)
        {
            Collection<Instruction> instrs = Context.Instrs;
            for (int i = _index + (_atMatch ? 1 : 0); i + predicates.Length <= instrs.Count; i++)
            {
                int at = i;
                if (predicates.Select((match, j) => (match, j)).All(p => p.match(instrs[at + p.j])))
                {
                    Index = i;
                    _atMatch = true;
                    return true;
                }
            }
            return false;
        }

        public ILLabel DefineLabel() => new ILLabel();

        public ILCursor Emit(OpCode opcode) => Insert(opcode, null);
        public ILCursor Emit(OpCode opcode, int value) => Insert(opcode, value);
        public ILCursor Emit(OpCode opcode, ILLabel label) => Insert(opcode, label);
        public ILCursor Emit(OpCode opcode, Type type) => Insert(opcode, Context.Module.ImportReference(type));

        /// <summary>Inserts one call whose operand is the delegate itself, for the host to invoke.</summary>
        public ILCursor EmitDelegate<T>(T cb) where T : Delegate => Insert(OpCodes.Call, cb);

        public ILCursor Remove() => RemoveRange(1);

        /// <summary>
        /// Removes by position only. MonoMod moves labels that pointed at removed instructions on
        /// to the instruction after them, while here such labels keep their removed targets.
        /// </summary>
        public ILCursor RemoveRange(int count)
        {
            for (int i = 0; i < count; i++) Context.Instrs.RemoveAt(_index);
            Index = _index;
            return this;
        }

        private ILCursor Insert(OpCode opcode, object operand)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            Context.Instrs.Insert(_index, instr);
            Index = _index + 1;
            return this;
        }
    }

    /// <summary>Each Match* accepts every form of its opcode (short, long and the numbered ones).</summary>
    public static class ILPatternMatchingExt
    {
        private static bool Is(Instruction instr, params Code[] codes) => codes.Contains(instr.OpCode.Code);

        public static bool MatchLdcR4(this Instruction instr, float value) => instr.MatchLdcR4(out float v) && v == value;

        public static bool MatchLdcR4(this Instruction instr, out float value)
        {
            bool match = Is(instr, Code.Ldc_R4);
            value = match ? Convert.ToSingle(instr.Operand) : 0f;
            return match;
        }

        public static bool MatchLdcI4(this Instruction instr, int value) => instr.MatchLdcI4(out int v) && v == value;

        public static bool MatchLdcI4(this Instruction instr, out int value)
        {
            Code code = instr.OpCode.Code;
            bool numbered = code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4_8;
            bool withOperand = code == Code.Ldc_I4_S || code == Code.Ldc_I4;
            value = numbered ? code - Code.Ldc_I4_0 : withOperand ? Convert.ToInt32(instr.Operand) : 0;
            return numbered || withOperand;
        }

        public static bool MatchLdloc(this Instruction instr, out int index) =>
            Numbered(instr, Code.Ldloc_0, Code.Ldloc_3, out index, Code.Ldloc_S, Code.Ldloc);

        public static bool MatchStloc(this Instruction instr, out int index) =>
            Numbered(instr, Code.Stloc_0, Code.Stloc_3, out index, Code.Stloc_S, Code.Stloc);

        public static bool MatchLdarg(this Instruction instr, int index) => instr.MatchLdarg(out int i) && i == index;

        public static bool MatchLdarg(this Instruction instr, out int index) =>
            Numbered(instr, Code.Ldarg_0, Code.Ldarg_3, out index, Code.Ldarg_S, Code.Ldarg);

        private static bool Numbered(Instruction instr, Code first, Code last, out int index, params Code[] withOperand)
        {
            Code code = instr.OpCode.Code;
            index = -1;
            if (code >= first && code <= last) index = code - first;
            else if (withOperand.Contains(code))
            {
                index = instr.Operand switch
                {
                    VariableDefinition v => v.Index,
                    ParameterDefinition p => p.Sequence,
                    _ => Convert.ToInt32(instr.Operand)
                };
            }
            return index >= 0;
        }

        public static bool MatchBrtrue(this Instruction instr, out ILLabel label) => Branch(instr, out label, Code.Brtrue, Code.Brtrue_S);
        public static bool MatchBrfalse(this Instruction instr, out ILLabel label) => Branch(instr, out label, Code.Brfalse, Code.Brfalse_S);
        public static bool MatchBge(this Instruction instr, out ILLabel label) => Branch(instr, out label, Code.Bge, Code.Bge_S);
        public static bool MatchBlt(this Instruction instr, out ILLabel label) => Branch(instr, out label, Code.Blt, Code.Blt_S);
        public static bool MatchBle(this Instruction instr, out ILLabel label) => Branch(instr, out label, Code.Ble, Code.Ble_S);
        public static bool MatchBltUn(this Instruction instr, out ILLabel label) => Branch(instr, out label, Code.Blt_Un, Code.Blt_Un_S);

        private static bool Branch(Instruction instr, out ILLabel label, params Code[] codes)
        {
            label = !Is(instr, codes) ? null : instr.Operand as ILLabel ?? new ILLabel { Target = instr.Operand as Instruction };
            return label != null;
        }

        public static bool MatchStfld(this Instruction instr, out FieldReference field)
        {
            field = Is(instr, Code.Stfld) ? instr.Operand as FieldReference : null;
            return field != null;
        }

        public static bool MatchLdsfld(this Instruction instr, string typeFullName, string name) =>
            Is(instr, Code.Ldsfld) && instr.Operand is FieldReference f && f.DeclaringType.FullName == typeFullName && f.Name == name;

        public static bool MatchLdstr(this Instruction instr, out string value)
        {
            value = Is(instr, Code.Ldstr) ? instr.Operand as string : null;
            return value != null;
        }

        public static bool MatchCallOrCallvirt(this Instruction instr, out MethodReference method)
        {
            method = Is(instr, Code.Call, Code.Callvirt) ? instr.Operand as MethodReference : null;
            return method != null;
        }

        public static bool MatchCallOrCallvirt(this Instruction instr, string typeFullName, string name) =>
            instr.MatchCallOrCallvirt(out MethodReference m) && m.DeclaringType.FullName == typeFullName && m.Name == name;

        /// <summary>Cecil writes a nested type's name with '/', where reflection writes '+'.</summary>
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            instr.MatchCallOrCallvirt(typeof(T).FullName.Replace('+', '/'), name);

        public static bool MatchMul(this Instruction instr) => Is(instr, Code.Mul);
        public static bool MatchSub(this Instruction instr) => Is(instr, Code.Sub);
        public static bool MatchAnd(this Instruction instr) => Is(instr, Code.And);
        public static bool MatchConvR4(this Instruction instr) => Is(instr, Code.Conv_R4);
    }
}
