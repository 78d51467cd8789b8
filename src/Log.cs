/*
 * Wraps one shared BepInEx ManualLogSource so each feature class logs through its own Log
 * instance, which puts a bracketed class-name tag in front of every message. Init must be called
 * once with the plugin's source before any instance logs.
 */
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using BepInEx.Logging;

namespace VanillaItemTweaks
{
    class Log
    {
        /// <summary>
        /// Static, so every Log instance writes to the same source set by Init.
        /// </summary>
        internal static ManualLogSource _logSource;
        string _classNameTag;


        internal Log(string className)
        {
            _classNameTag = "[" + className + "] ";
        }

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        internal void LogDebug(object data)
        {
            _logSource.LogDebug(_classNameTag + data);
        }
        internal void LogError(object data)
        {
            _logSource.LogError(_classNameTag + data);
        }
        internal void LogFatal(object data)
        {
            _logSource.LogFatal(_classNameTag + data);
        }
        internal void LogInfo(object data)
        {
            _logSource.LogInfo(_classNameTag + data);
        }
        internal void LogMessage(object data)
        {
            _logSource.LogMessage(_classNameTag + data);
        }
        internal void LogWarning(object data)
        {
            _logSource.LogWarning(_classNameTag + data);
        }

        /// <summary>
        /// Used by IL hooks when a pattern search fails, and names the method being patched.
        /// </summary>
        internal void LogInstrNotFound(ILContext il)
        {
            LogError("GoToNext instructions not found at method: " + il.Method);
        }
    }
}
