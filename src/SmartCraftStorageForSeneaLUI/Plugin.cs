/*
 * Replaces four Stock methods for the local player so that crafting and building counts add items
 * in containers near the crafting source to the player's own, while checks and removals stay on
 * the player's inventory. Chest totals go through a shared cache keyed by item name, quality and
 * bag merging, which is filled on a miss by a radius search. Alongside this, the plugin component
 * applies all patches at load and starts a one-shot web version check as a coroutine. It also
 * polls a notice object every frame, which shows its message once, a set delay after the local
 * player exists.
 */
using BepInEx;
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SeneaLUI.Core;
using SmartCraftStorage.CraftingChestAccess;
using SmartCraftStorage.Config;
using SmartCraftStorage.Shared;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace SmartCraftStorageForSeneaLUI
{
    /// <summary>
    /// Each prefix returns true for any player other than the local one, which lets the original
    /// method run. It returns false after setting the result, which skips the original.
    /// </summary>
    [HarmonyPatch(typeof(Stock))]
    internal static class StockPatches
    {
        [HarmonyPrefix, HarmonyPatch(nameof(Stock.Count))]
        private static bool Count(Player p, string name, int quality, ref int __result)
        {
            if (!IsLocal(p))
            {
                return true;
            }

            // The total is own inventory plus chests, and the chest part is zero outside a
            // crafting or building context, so the count then equals the player's own stock.
            __result = Stock.Own(p.GetInventory(), name, quality) + ChestTotal(p, name, quality);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Stock.FromChests))]
        private static bool FromChests(Player p, string name, ref int __result)
        {
            if (!IsLocal(p))
            {
                return true;
            }

            __result = ChestTotal(p, name, -1);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Stock.Have))]
        private static bool Have(Player p, string name, ref bool __result)
        {
            if (!IsLocal(p))
            {
                return true;
            }

            // Only the player's inventory is checked, so an item that exists only in nearby chests
            // makes this false.
            __result = p.GetInventory().HaveItem(name, true);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Stock.Remove))]
        private static bool Remove(Player p, string name, int amount, int quality)
        {
            if (!IsLocal(p))
            {
                return true;
            }

            // Removal touches only the player's inventory, so chests counted by Count are never
            // drawn from here.
            p.GetInventory().RemoveItem(name, amount, quality, true);
            return false;
        }

        private static bool IsLocal(Player p)
        {
            // Null is rejected first, so a missing player never matches, even before a local
            // player exists.
            return p != null && p == Player.m_localPlayer;
        }

        private static int ChestTotal(Player p, string name, int quality)
        {
            if (!InventoryChestPatches.IsCraftingOrBuildingContext(p.GetInventory(), out var source))
            {
                return 0;
            }

            // A cached total skips the container search. The key includes the quality, so
            // FromChests (quality -1) and Count with a specific quality keep separate entries.
            if (ChestCountCache.TryGet(name, quality, mergeBags: true, out var total))
            {
                return total;
            }

            int chests = 0;
            // The source object's position is the search centre, and the object is also passed to
            // Find. The radius is read from config on every miss.
            foreach (Container c in NearbyContainers.Find(source.transform.position, ModConfig.CraftingChestRadius.Value, source))
            {
                chests += UnlockedInventory.CountItems(c.GetInventory(), name, quality, true);
            }

            // Zero is stored too, so an empty result is cached like any other.
            ChestCountCache.Store(name, quality, mergeBags: true, chests);
            return chests;
        }
    }

    internal sealed class UpdateNotice
    {
        private static string Url = "https://updates.example/smartcraftstorage-for-seneal-ui.json";

        private readonly ConfigEntry<bool> _enabled;
        private readonly ConfigEntry<float> _delay;
        private readonly ConfigEntry<string> _text;
        private readonly ManualLogSource _log;

        private string _newest;
        private string _page;
        private bool _done;
        private float _shownAt = -1f;

        public UpdateNotice(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            // Values are read live rather than copied, so turning Update Notice off also stops a
            // pending message, because Tick checks it.
            _enabled = cfg.Bind("General", "Update Notice", true,
                "Once per game start, ask updates.example which version of this mod is newest, and show a " +
                "message in the top left corner after you spawn when it is newer than the one installed. " +
                "Off = no request is made.");
            _delay = cfg.Bind("General", "Update Notice Delay Seconds", 10f,
                new ConfigDescription("How long after you first spawn in a world the update message appears.",
                    new AcceptableValueRange<float>(0f, 120f)));
            _text = cfg.Bind("General", "Update Notice Text",
                "SmartCraftStorage for SeneaL UI {newest} is out (you have {installed})\n{page}",
                "The update message. {newest} is the newest version, {installed} the one you have, {page} the " +
                "mod's page; \\n starts a new message.");
        }

        public IEnumerator Check()
        {
            if (!_enabled.Value)
            {
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequest.Get(Url))
            {
                request.timeout = 15;
                // Yielding the send operation suspends the coroutine until the request completes
                // or reaches the 15-second timeout.
                yield return request.SendWebRequest();
                if (UnityWebRequest.Result.Success != request.result)
                {
                    _log.LogDebug("Update check: no answer from " + Url + ": " + request.error);
                    // On failure _newest stays null, so Tick shows nothing for this start.
                    yield break;
                }

                string json = request.downloadHandler.text;
                // Every "version" string value in the body is collected, unparseable ones are
                // dropped, and the highest wins. For example, values 1.0.9 and 1.2 give 1.2, which
                // is newer than 1.1.0.
                Version newest = Regex.Matches(json, @"""version""\s*:\s*""([^""]*)""")
                    .Select(match => Parse(match.Groups[1].Value))
                    .Where(version => version != null)
                    .OrderByDescending(version => version)
                    .FirstOrDefault();
                // With no page field, the failed match yields an empty string, which then fills
                // {page}.
                string page = Regex.Match(json, @"""page""\s*:\s*""([^""]*)""").Groups[1].Value;
                Version installed = Parse(PluginVersion.Value);
                _log.LogDebug($"Update check: newest {newest}, installed {installed}");
                if (newest != null && installed != null && newest > installed)
                {
                    _newest = newest.ToString();
                    _page = page.Replace("https://", "").TrimEnd('/');
                    _log.LogInfo(Plugin.Name + " " + _newest + " is out (installed " + PluginVersion.Value + "): " + page);
                }
            }
        }

        public void Tick(float now)
        {
            if (_done || _newest == null || !_enabled.Value ||
                Player.m_localPlayer == null || MessageHud.instance == null)
            {
                return;
            }

            // The delay starts at the first frame where a local player and the message HUD both
            // exist, not at game start. With a 10-second delay and that frame at time 50, the
            // message appears at 60.
            if (_shownAt < 0f)
            {
                _shownAt = now + _delay.Value;
            }

            if (now < _shownAt)
            {
                return;
            }

            // This is set before showing, so the message appears at most once per run.
            _done = true;
            // Each newline-separated part of the filled template becomes its own top-left message,
            // so the default text gives two.
            foreach (string line in _text.Value.Replace("{newest}", _newest)
                         .Replace("{installed}", PluginVersion.Value).Replace("{page}", _page).Split('\n'))
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, line);
            }
        }

        private static Version Parse(string text)
        {
            // Null or malformed text yields null, which both callers treat as having no usable
            // version.
            return Version.TryParse(text ?? "", out Version version) ? version : null;
        }
    }

    [BepInPlugin(Guid, Name, PluginVersion.Value)]
    [BepInProcess("valheim.exe")]
    [BepInDependency(SmartCraftStorageGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(SeneaLUiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "cybedex.valheim.smartcraftstorageforsenealui";
        public const string Name = "SmartCraftStorage for SeneaL UI";
        private const string SmartCraftStorageGuid = "com.zellds.smartcraftstorage";
        private const string SeneaLUiGuid = "seneaL.valheim.ui";

        private Harmony _harmony;
        private UpdateNotice _updateNotice;

        private void Awake()
        {
            // Patches every Harmony-annotated class in this assembly under the plugin GUID, so
            // UnpatchSelf in OnDestroy removes the patches made under that ID.
            _harmony = Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Guid);
            _updateNotice = new UpdateNotice(Config, Logger);
            // The check runs as a coroutine on this component, so Unity stops it if the component
            // is destroyed.
            StartCoroutine(_updateNotice.Check());
            Logger.LogInfo(Name + " " + PluginVersion.Value + " loaded");
        }

        private void Update()
        {
            // Tick is called every frame but returns at once until a newer version is known and
            // the player has spawned.
            _updateNotice.Tick(Time.time);
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }
    }
}
