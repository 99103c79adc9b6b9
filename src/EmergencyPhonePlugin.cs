/*
 * Converts the game's existing phone item into the Emergency Phone and can list it in the terminal
 * store. Awake binds the settings and applies the Harmony patches in Patches. After
 * StartOfRound.Awake, EnsurePhone finds the phone Item, renames it, sets its price, tooltip and
 * HUD icon, and attaches PhoneUse to its prefab. After Terminal.Start, AddToStore appends buy and
 * info entries to the terminal. The statics phone and icon hold the modified Item asset and its
 * sprite across rounds, and two patch pairs briefly clear that shared Item's isScrap flag around a
 * slot lookup and the end-of-round despawn.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace EmergencyPhone
{
    /// <summary>
    /// Turns the game's phone item into the Emergency Phone: hold the right mouse button
    /// for HoldSeconds to call the ship's Teleporter on yourself. A call can randomly go
    /// wrong (see the Failures settings). The phone can also be bought in the terminal store.
    /// </summary>
    [BepInPlugin(Guid, ItemName, Version)]
    public class EmergencyPhonePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also serves as the Harmony instance id in Awake, and ItemName is both the rename
        /// target and the scan-node header.
        /// </summary>
        public const string Guid = "com.lanrevio.emergencyphone";
        public const string ItemName = "Emergency Phone";
        public const string Version = "1.2.1";

        /// <summary>The word typed in the terminal to buy or look up the phone.</summary>
        private const string StoreWord = "emergency-phone";

        /// <summary>
        /// Set in Awake and kept static so the patches and PhoneNet can reach them; PhoneNet
        /// imports them with a using static directive.
        /// </summary>
        internal static EmergencyPhonePlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Every entry is bound once in Awake and read through Value when it is used, so
        /// EnsurePhone and AddToStore apply the current Price each time they run.
        /// </summary>
        internal static ConfigEntry<int> Price;
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<bool> SellInStore;
        internal static ConfigEntry<int> SellValueMin;
        internal static ConfigEntry<int> SellValueMax;
        internal static ConfigEntry<bool> UseRenderedIcon;

        // --- How often the phone misbehaves. Off entirely if FailuresEnabled is false ---
        internal static ConfigEntry<bool> FailuresEnabled;
        /// <summary>
        /// The AcceptableValueRange given to each of these entries limits its value to the stated
        /// range, for example 0 to 100 for a chance.
        /// </summary>
        internal static ConfigEntry<float> LongerChance;
        internal static ConfigEntry<float> LongerExtraSeconds;
        internal static ConfigEntry<float> BreakChance;
        internal static ConfigEntry<float> WrongButtonChance;
        internal static ConfigEntry<float> ExplodeChance;
        internal static ConfigEntry<float> EveryoneChance;

        /// <summary>
        /// phone is the game's own Item asset, edited in place, so every spawned copy that points
        /// at it sees the new name, price and icon; icon caches the sprite so that rendering or
        /// loading happens only once.
        /// </summary>
        private static Item phone;
        private static Sprite icon;

        /// <summary>
        /// The settings are bound before PatchAll, because the patch methods read SellInStore and
        /// Price.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Bind returns the value already in the config file, or creates the entry with the
            // default shown when it is missing.
            Price = Config.Bind("Shop", "Price", 250, "Store price of the Emergency Phone (credits). Every player should use the same value.");
            SellInStore = Config.Bind("Shop", "SellInStore", true,
                "Sell the Emergency Phone in the terminal store. It always spawns as loot on moons like the vanilla Old Phone.");
            SellValueMin = Config.Bind("Shop", "SellValueMin", 40,
                "Lowest scrap value of a phone bought from the store (what the Company pays for it). Found phones keep their normal loot value.");
            SellValueMax = Config.Bind("Shop", "SellValueMax", 70,
                "Highest scrap value of a phone bought from the store.");

            FailuresEnabled = Config.Bind("Failures", "Enabled", true,
                "Master switch. When on, a call can randomly go wrong. Chances below are in percent and are rolled once per call.");
            LongerChance = Config.Bind("Failures", "CallTakesLongerChance", 5f,
                new ConfigDescription("Chance (%) that the call takes extra time to connect. The phone still works afterwards.", new AcceptableValueRange<float>(0f, 100f)));
            LongerExtraSeconds = Config.Bind("Failures", "CallTakesLongerSeconds", 5f,
                new ConfigDescription("How many extra seconds a slow call takes.", new AcceptableValueRange<float>(1f, 30f)));
            BreakChance = Config.Bind("Failures", "PhoneBreaksChance", 3f,
                new ConfigDescription("Chance (%) that the phone breaks: nothing happens and the phone is gone.", new AcceptableValueRange<float>(0f, 100f)));
            WrongButtonChance = Config.Bind("Failures", "WrongButtonChance", 3f,
                new ConfigDescription("Chance (%) that the wrong button is pressed and you land at a random spot inside the facility instead of the ship (needs a facility on the moon).", new AcceptableValueRange<float>(0f, 100f)));
            ExplodeChance = Config.Bind("Failures", "PhoneExplodesChance", 1f,
                new ConfigDescription("Chance (%) that the phone overheats and explodes after a short beeping fuse, like a landmine. Hurts everyone nearby, you included, unless you drop it and run.", new AcceptableValueRange<float>(0f, 100f)));
            EveryoneChance = Config.Bind("Failures", "EveryoneTeleportsChance", 2f,
                new ConfigDescription("Chance (%) that the call beams every living player on the moon up to the ship, not just you.", new AcceptableValueRange<float>(0f, 100f)));

            UseRenderedIcon = Config.Bind("Use", "UseRenderedIcon", false,
                "Experimental: photograph the phone's model for the HUD icon instead of using the mod logo. It looked like a red cube in game.");
            HoldSeconds = Config.Bind("Use", "HoldSeconds", 2f,
                "How long (seconds) the right mouse button must be held to make the call.");

            // Passing typeof(Patches) applies only the patch methods declared in the nested
            // Patches class.
            new Harmony(Guid).PatchAll(typeof(Patches));
            Log.LogInfo(ItemName + " " + Version + " loaded.");
        }

        /// <summary>
        /// Turns the vanilla Old Phone into the Emergency Phone. Returns false until the
        /// game's item list is up.
        /// </summary>
        private static bool EnsurePhone()
        {
            // Until the round object and its item list exist, the method returns false and changes
            // nothing; callers treat false as "not ready yet".
            var start = StartOfRound.Instance;
            if (start == null || start.allItemsList == null)
            {
                return false;
            }

            var items = start.allItemsList.itemsList;
            // The cached reference is looked up again when it is no longer in the current item
            // list, so a rebuilt list never keeps a stale Item.
            if (phone == null || !items.Contains(phone))
            {
                // Takes the first item whose name contains "phone", ignoring case. After the
                // rename the name still contains "phone", so a repeated lookup finds the same Item
                // again.
                phone = items.FirstOrDefault(i => i != null && i.itemName.IndexOf("phone", StringComparison.OrdinalIgnoreCase) >= 0);
                if (phone == null)
                {
                    Log.LogWarning("Couldn't find the vanilla phone item.");
                    return false;
                }
                Log.LogInfo("Turning vanilla item '" + phone.itemName + "' into the Emergency Phone.");
            }

            // These assignments run on every call, so a changed Price or a new tooltip array
            // reaches the shared Item each time.
            phone.itemName = ItemName;
            phone.creditsWorth = Price.Value;
            phone.toolTips = new string[] { "Call the ship : Hold [RMB]" };

            // Rendering is tried only while no icon is cached; if it yields null the embedded logo
            // is loaded, and if that also fails the item keeps its original icon.
            if (icon == null && UseRenderedIcon.Value && phone.spawnPrefab != null)
            {
                icon = RenderIcon(phone.spawnPrefab);
            }
            if (icon == null)
            {
                icon = LoadIcon();
            }
            if (icon != null)
            {
                phone.itemIcon = icon;
            }

            // Adding PhoneUse to the prefab means copies spawned afterwards carry it;
            // GrabbableStart adds it to any instance that still lacks it.
            if (phone.spawnPrefab != null)
            {
                RenameScanNode(phone.spawnPrefab);
                if (phone.spawnPrefab.GetComponent<PhoneUse>() == null)
                {
                    phone.spawnPrefab.AddComponent<PhoneUse>();
                }
            }
            return true;
        }

        /// <summary>
        /// Photographs a copy of the model from the front into a sprite for the HUD icon.
        /// Returns null if nothing usable came out.
        /// </summary>
        private static Sprite RenderIcon(GameObject prefab)
        {
            // Declared outside the try so the finally block can release them after an early return
            // or an exception.
            GameObject root = null;
            GameObject camObject = null;
            GameObject lightObject = null;
            RenderTexture rt = null;
            RenderTexture previousTarget = RenderTexture.active;
            try
            {
                // Parent the copy under a scratch root far away from the scene.
                root = new GameObject("EmergencyPhoneIconRoot");
                // Built far below the scene, and on layer 31 further down, so neither the scene
                // camera nor the scene lights interact with the copy.
                root.transform.position = new Vector3(0f, -5000f, 0f);

                // Model only: never touch the grab/sound components the game uses.
                var rebuilt = new List<Renderer>();
                // Includes inactive children. Only MeshRenderers with a mesh are copied; any other
                // renderer type is skipped.
                foreach (var source in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var sourceFilter = source.GetComponent<MeshFilter>();
                    if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;

                    // Pose of the part relative to the prefab's root.
                    var toRoot = prefab.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
                    var piece = new GameObject("part");
                    piece.layer = 31; // isolated layer the camera renders and the light lights
                    piece.transform.SetParent(root.transform, false);
                    // Column 3 of the matrix holds the translation.
                    piece.transform.localPosition = toRoot.GetColumn(3);
                    piece.transform.localRotation = toRoot.rotation;
                    piece.transform.localScale = toRoot.lossyScale;
                    var meshFilter = piece.AddComponent<MeshFilter>();
                    meshFilter.sharedMesh = sourceFilter.sharedMesh;
                    var meshRenderer = piece.AddComponent<MeshRenderer>();
                    meshRenderer.sharedMaterials = source.sharedMaterials;
                    rebuilt.Add(meshRenderer);
                }
                if (rebuilt.Count == 0)
                {
                    return null;
                }

                // World-space bounds grown to cover every copied part, which gives the camera its
                // aim point and framing size.
                var bounds = rebuilt[0].bounds;
                foreach (var renderer in rebuilt)
                {
                    bounds.Encapsulate(renderer.bounds);
                }

                camObject = new GameObject("EmergencyPhoneIconCamera");
                var cam = camObject.AddComponent<Camera>();
                cam.enabled = false;
                cam.orthographic = true;
                // orthographicSize is half the visible height; the bounds' half-diagonal fits the
                // whole box from any angle. Example: extents (0.1, 0.05, 0.02) give about 0.114,
                // so the view is about 0.23 units tall. The 0.01 floor avoids a zero size.
                cam.orthographicSize = Mathf.Max(bounds.extents.magnitude, 0.01f);
                cam.clearFlags = CameraClearFlags.SolidColor;
                // A fully transparent background gives the sprite real alpha around the model.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << 31; // only our copy; nothing from the scene sneaks in
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = 50f;
                // Direction from the model's center to the camera: up, to the side and on the
                // negative z side. At 10 units away the model lies well inside the 0.01 to 50 clip
                // range.
                var direction = new Vector3(0.5f, 0.6f, -1f).normalized;
                cam.transform.position = bounds.center + direction * 10f;
                cam.transform.LookAt(bounds.center);

                // Give the copy its own light from the camera's side.
                lightObject = new GameObject("EmergencyPhoneIconLight");
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.2f;
                light.cullingMask = 1 << 31;
                // A directional light depends only on its rotation, so copying the camera's
                // rotation lights the faces the camera sees.
                lightObject.transform.rotation = cam.transform.rotation; // shines where the camera looks

                // The 24-bit depth buffer lets nearer parts hide farther ones.
                rt = RenderTexture.GetTemporary(128, 128, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();

                // ReadPixels copies from whichever render texture is active, so rt is made active
                // first and the previous target is restored in finally.
                RenderTexture.active = rt;
                var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
                texture.Apply();

                // Nothing but background means the camera looked past the phone.
                bool anything = false;
                foreach (var px in texture.GetPixels32())
                {
                    // A pixel counts only if its alpha is over 128 and its RGB sum is over 60, so
                    // near-black pixels are ignored; for example (20,20,20,255) sums to exactly 60
                    // and does not count.
                    if (px.a > 128 && px.r + px.g + px.b > 60) { anything = true; break; }
                }
                if (!anything)
                {
                    Log.LogWarning("Rendered phone icon came out empty; using the logo instead.");
                    Destroy(texture);
                    return null;
                }
                // The texture is not destroyed on this path because the returned sprite uses it.
                return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't render the phone icon: " + e.Message);
                return null;
            }
            finally
            {
                // Runs on every exit path. Destroy is deferred by the engine, so the scratch
                // objects disappear at the end of the frame.
                RenderTexture.active = previousTarget;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (camObject != null) Destroy(camObject);
                if (lightObject != null) Destroy(lightObject);
                if (root != null) Destroy(root);
            }
        }

        /// <summary>HUD icon from the logo embedded in the assembly.</summary>
        private static Sprite LoadIcon()
        {
            try
            {
                // The embedded resource is looked up by namespace plus file name; a missing
                // resource yields a null stream and a null sprite.
                using (var stream = typeof(EmergencyPhonePlugin).Assembly.GetManifestResourceStream("EmergencyPhone.icon.png"))
                {
                    if (stream == null) return null;
                    // The buffer is sized to the stream length and filled with one Read call.
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2x2 size is only a placeholder, because LoadImage resizes the texture to
                    // the image's dimensions.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, bytes))
                    {
                        return null;
                    }
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't load the HUD icon: " + e.Message);
                return null;
            }
        }

        /// <summary>Makes the phone's scan nodes read Emergency Phone.</summary>
        internal static void RenameScanNode(GameObject phoneObject)
        {
            // Inactive children are included, so every scan node under the object gets the new
            // header.
            foreach (var scan in phoneObject.GetComponentsInChildren<ScanNodeProperties>(true))
            {
                scan.headerText = ItemName;
            }
        }

        /// <summary>
        /// Adds the phone to the store with its own buy/confirm chain and info entry.
        /// </summary>
        private static void AddToStore(Terminal terminal)
        {
            // buyableItemsList and itemSalesPercentages are parallel arrays. The 100 entry is
            // inserted at the index the phone is about to take; for example, with 10 buyables both
            // land at index 10.
            var buyables = terminal.buyableItemsList.ToList();
            var sales = terminal.itemSalesPercentages.ToList();
            if (!buyables.Contains(phone))
            {
                sales.Insert(buyables.Count, 100);
                buyables.Add(phone);
            }
            // Looked up again after the branch so the index is also correct when the phone was
            // already listed.
            int index = buyables.IndexOf(phone);
            terminal.buyableItemsList = buyables.ToArray();
            terminal.itemSalesPercentages = sales.ToArray();

            var keywords = terminal.terminalNodes.allKeywords.ToList();
            // First throws when a word is absent, so the terminal must already contain the buy,
            // info, confirm and deny keywords.
            TerminalKeyword buy = keywords.First(k => k.word == "buy");
            TerminalKeyword info = keywords.First(k => k.word == "info");

            // Reuse our own keyword if it's already in the list; just update index and price.
            var existing = buy.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == StoreWord);
            if (existing != null)
            {
                existing.result.buyItemIndex = index;
                existing.result.itemCost = Price.Value;
                var yes = existing.result.terminalOptions[0].result;
                yes.buyItemIndex = index;
                yes.itemCost = Price.Value;
                return;
            }

            // The confirmed-purchase node is built first, because buyNode1's confirm option points
            // to it.
            var buyNode2 = ScriptableObject.CreateInstance<TerminalNode>();
            buyNode2.name = "EmergencyPhoneBuyNode2";
            // The bracketed placeholders are filled in by the terminal when it displays the text.
            buyNode2.displayText = "Ordered [variableAmount] Emergency Phone. Your new balance is [playerCredits].\n\nOur contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\r\n\r\n";
            buyNode2.clearPreviousText = true;
            buyNode2.maxCharactersToType = 15;
            buyNode2.buyItemIndex = index;
            buyNode2.isConfirmationNode = false;
            buyNode2.itemCost = Price.Value;
            buyNode2.playSyncedClip = 0;

            var buyNode1 = ScriptableObject.CreateInstance<TerminalNode>();
            buyNode1.name = "EmergencyPhoneBuyNode1";
            buyNode1.displayText = "You have requested to order Emergency Phone. Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\r\n\r\n";
            buyNode1.clearPreviousText = true;
            buyNode1.maxCharactersToType = 35;
            buyNode1.buyItemIndex = index;
            buyNode1.isConfirmationNode = true;
            buyNode1.overrideOptions = true;
            buyNode1.itemCost = Price.Value;
            // Confirm leads to buyNode2. Deny reuses the second option's result of the first
            // existing buy entry, so cancelling shows the game's own cancel node.
            buyNode1.terminalOptions = new[]
            {
                new CompatibleNoun(keywords.First(k => k.word == "confirm"), buyNode2),
                new CompatibleNoun(keywords.First(k => k.word == "deny"), buy.compatibleNouns[0].result.terminalOptions[1].result),
            };

            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = "EmergencyPhone";
            keyword.word = StoreWord;
            keyword.isVerb = false;
            // defaultVerb makes typing the word alone act as a purchase.
            keyword.defaultVerb = buy;
            var infoNode = ScriptableObject.CreateInstance<TerminalNode>();
            infoNode.name = "EmergencyPhoneInfoNode";
            infoNode.displayText = "EMERGENCY PHONE\n\nHold it and hold the right mouse button to call the ship's Teleporter on yourself. Needs a regular Teleporter on the ship. Single use.\n\n";
            infoNode.clearPreviousText = true;
            infoNode.maxCharactersToType = 25;

            // The keyword goes into allKeywords so the parser recognises it, then is linked to buy
            // and to info; all three arrays are replaced rather than edited in place.
            keywords.Add(keyword);
            terminal.terminalNodes.allKeywords = keywords.ToArray();
            buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(keyword, buyNode1)).ToArray();
            info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(keyword, infoNode)).ToArray();

            Log.LogInfo($"Added {ItemName} to the store (index {index}, ${Price.Value}).");
        }

        private static class Patches
        {
            /// <summary>
            /// Runs on every StartOfRound.Awake, so the item is converted and the network handler
            /// registered again for each new round object.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(StartOfRound), "Awake")]
            private static void StartOfRoundAwake()
            {
                EnsurePhone();
                PhoneNet.Register();
            }

            // Makes sure every spawned phone carries the PhoneUse script.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(GrabbableObject), "Start")]
            private static void GrabbableStart(GrabbableObject __instance)
            {
                // Attaches the script to any spawned instance of the phone Item that lacks it,
                // whatever the state of the prefab when it spawned.
                if (phone != null && __instance.itemProperties == phone && __instance.GetComponent<PhoneUse>() == null)
                {
                    __instance.gameObject.AddComponent<PhoneUse>();
                }
            }

            // While a free slot is looked up for the phone, it is not treated as scrap.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot")]
            private static void FirstEmptySlotPrefix(GrabbableObject attemptingGrab, out bool __state)
            {
                // __state records whether isScrap was switched off, so the finalizer restores it
                // only in that case. Because phone is one shared asset, every phone is treated as
                // non-scrap while the lookup runs.
                __state = attemptingGrab != null && phone != null && attemptingGrab.itemProperties == phone && phone.isScrap;
                if (__state)
                {
                    phone.isScrap = false;
                }
            }

            /// <summary>
            /// A finalizer runs even when the original method throws, so isScrap is always switched
            /// back on.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot")]
            private static void FirstEmptySlotFinalizer(bool __state)
            {
                if (__state && phone != null)
                {
                    phone.isScrap = true;
                }
            }

            // While props are despawned at the end of a round, the phone is not treated as scrap.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
            private static void DespawnPrefix(out bool __state)
            {
                // Same pattern as the slot lookup: the shared Item is non-scrap only for the
                // duration of the despawn.
                __state = phone != null && phone.isScrap;
                if (__state)
                {
                    phone.isScrap = false;
                }
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
            private static void DespawnFinalizer(bool __state)
            {
                if (__state && phone != null)
                {
                    phone.isScrap = true;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Terminal), "Start")]
            private static void TerminalStart(Terminal __instance)
            {
                // EnsurePhone runs here as well, so the store gets the current Item and Price; if
                // the item list isn't ready, nothing is added.
                if (SellInStore.Value && EnsurePhone())
                {
                    AddToStore(__instance);
                }
            }
        }
    }
}
