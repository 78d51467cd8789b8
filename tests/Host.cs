using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using Xunit;

// Tests share the plugin's and the stand-ins' static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part in tests: starts the plugin as BepInEx and the game do, builds the IL shapes
/// that hooks look for, and builds bodies.
/// </summary>
static class Host
{
    private static readonly ModuleDefinition Module = ModuleDefinition.CreateModule("Shapes", ModuleKind.Dll);
    private static readonly TypeDefinition ShapeType = new TypeDefinition("Shapes", "Shape", Mono.Cecil.TypeAttributes.Public, Module.TypeSystem.Object);

    static Host() => Module.Types.Add(ShapeType);

    public static string ConfigFile => Path.Combine(Paths.ConfigPath, "WelteDex.VanillaItemTweaks.cfg");

    /// <summary>Starts the plugin in a new config folder whose file holds the given lines; returns the log.</summary>
    public static string Start(string config = "")
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(ConfigFile, config);
        return Restart();
    }

    /// <summary>Clears every hook and event field of the stand-ins, then starts the plugin on the current config.</summary>
    public static string Restart()
    {
        foreach (FieldInfo field in typeof(ILContext).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public)))
        {
            if (typeof(Delegate).IsAssignableFrom(field.FieldType)) field.SetValue(null, null);
        }
        return Log(() =>
        {
            new GameObject().AddComponent<VanillaItemTweaks.VanillaItemTweaks>();
            RoR2Application.onLoad?.Invoke();
        });
    }

    public static string Log(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// Runs the manipulator on a method built from the shape. Each item is an OpCode or an
    /// (OpCode, operand) pair; a branch's operand is its target's position in the shape.
    /// </summary>
    public static ILContext Run(ILContext.Manipulator hook, params object[] shape)
    {
        var method = new MethodDefinition("M" + ShapeType.Methods.Count, Mono.Cecil.MethodAttributes.Public, Module.TypeSystem.Void);
        ShapeType.Methods.Add(method);
        var instrs = method.Body.Instructions;
        foreach (object item in shape)
        {
            var pair = item as ITuple;
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = (OpCode)(pair?[0] ?? item);
            instr.Operand = pair?[1] switch
            {
                FieldInfo f => Module.ImportReference(f),
                MethodInfo m => Module.ImportReference(m),
                var operand => operand
            };
            instrs.Add(instr);
        }
        foreach (Instruction instr in instrs.Where(i => i.OpCode.OperandType is OperandType.InlineBrTarget or OperandType.ShortInlineBrTarget))
        {
            instr.Operand = instrs[(int)instr.Operand];
        }
        var il = new ILContext(method);
        Log(() => hook(il));
        return il;
    }

    /// <summary>The method's opcodes, as one line.</summary>
    public static string Ops(ILContext il) => string.Join(" ", il.Instrs.Select(i => i.OpCode));

    /// <summary>The n-th delegate that a hook emitted, for the test to call as the game's IL would.</summary>
    public static T Delegate<T>(ILContext il, int n = 0) => il.Instrs.Select(i => i.Operand).OfType<T>().ElementAt(n);

    /// <summary>A body with its master, inventory and health on one object, holding the items.</summary>
    public static CharacterBody Body(params ItemDef[] items)
    {
        var gameObject = new GameObject();
        gameObject.AddComponent<Inventory>();
        gameObject.AddComponent<CharacterMaster>();
        gameObject.AddComponent<HealthComponent>();
        CharacterBody body = gameObject.AddComponent<CharacterBody>();
        foreach (ItemDef item in items) body.inventory.GiveItemPermanent(item);
        return body;
    }
}
