/*
 * BepInEx plugin entry point. On Awake it hands its log source to Log, then creates one config
 * file and passes it to each feature's TryInit in turn, grouped by item tier. Each TryInit binds
 * its own settings and installs its hooks only when enabled. An exception escaping Init is logged,
 * and any TryInit calls after the failing one are skipped.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using On;
using UnityEngine.Networking;
using VanillaItemTweaks.Boss;
using VanillaItemTweaks.Legendary;
using VanillaItemTweaks.Lunar;
using VanillaItemTweaks.Uncommon;
using VanillaItemTweaks.Void;

namespace VanillaItemTweaks
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class VanillaItemTweaks : BaseUnityPlugin
    {
        /// <summary>
        /// Forms the GUID as author and plugin name joined by a dot, which is also the config file
        /// name.
        /// </summary>
        public const string PluginGUID = PluginAuthor + "." + PluginName;
        public const string PluginAuthor = "WelteDex";
        public const string PluginName = "VanillaItemTweaks";
        public const string PluginVersion = "1.3.0";

        public static ManualLogSource logger;
        public void Awake()
        {
            logger = Logger;
            // Must come before Init, because feature classes log through Log instances that write
            // to this shared source.
            Log.Init(logger);
            try
            {
                Init();
            }
            catch (System.Exception e)
            {
                Logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private void Init()
        {
            // The second argument asks BepInEx to save the file as soon as it is created.
            ConfigFile configFile = new ConfigFile(Paths.ConfigPath + "\\" + PluginGUID + ".cfg", true);

            Common.BustlingFungusBuff.TryInit(configFile);
            Common.WarbannerBuff.TryInit(configFile);
            Common.MochaRework.TryInit(configFile);
            Common.StickyBombBuff.TryInit(configFile);
            Common.TritipRework.TryInit(configFile);

            Uncommon.BoxOfDynamiteBuff.TryInit(configFile);
            Uncommon.DeathMarkChoice.TryInit(configFile);
            Uncommon.HuntersHarpoonChoice.TryInit(configFile);
            Uncommon.IgnitionTankBuff.TryInit(configFile);
            Uncommon.LeechingSeedBuff.TryInit(configFile);
            Uncommon.LeptonDaisyChoice.TryInit(configFile);
            Uncommon.RedWhipBuff.TryInit(configFile);
            Uncommon.OldGuillotineBuff.TryInit(configFile);
            Uncommon.PredatoryInstinctsBuff.TryInit(configFile);
            Uncommon.RegeneratingScrapBuff.TryInit(configFile);
            Uncommon.SquidPolypBuff.TryInit(configFile);

            Legendary.HappiestMaskRework.TryInit(configFile);
            Legendary.LaserScopeBuff.TryInit(configFile);

            Boss.KnurlBuff.TryInit(configFile);

            Void.PolyluteNerf.TryInit(configFile);

            Lunar.GestureNerf.TryInit(configFile);
            Lunar.TranscendenceNerf.TryInit(configFile);
        }


    }
}
