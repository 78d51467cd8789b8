// The host's part: what BepInEx and the game do to start this plugin, and no more. Usage:
// dotnet run --project example [config folder], by default ./config.
using System;
using System.IO;
using BepInEx;
using RoR2;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
// BepInEx creates the plugin's component, which runs its Awake.
new GameObject().AddComponent<VanillaItemTweaks.VanillaItemTweaks>();
// The game raises this once every plugin has loaded.
RoR2Application.onLoad?.Invoke();
Console.WriteLine("Config file: " + Path.Combine(Paths.ConfigPath, VanillaItemTweaks.VanillaItemTweaks.PluginGUID + ".cfg"));
