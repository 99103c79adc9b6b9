using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using static EmergencyPhone.EmergencyPhonePlugin;

namespace EmergencyPhone
{
    /// <summary>
    /// Sits on every Emergency Phone: held by the local player with the right mouse button
    /// down for HoldSeconds, it calls the ship's Teleporter on them, once. Calls can go wrong.
    /// </summary>
    internal class PhoneUse : MonoBehaviour
    {
        /// <summary>Seconds an overheating phone beeps before it explodes.</summary>
        private const float FuseSeconds = 3f;

        private GrabbableObject item;
        private float held;

        // A step of the call that waits: the fuse, or a call that takes longer.
        private Action pending;
        private float pendingSeconds;

        private void Start()
        {
            item = GetComponent<GrabbableObject>();
            RenameScanNode(gameObject);
            // Bought phones come without a scrap value; found ones keep their loot value.
            if (item.scrapValue <= 0)
            {
                item.SetScrapValue(UnityEngine.Random.Range(SellValueMin.Value, SellValueMax.Value + 1));
            }
        }

        private void Update()
        {
            if (pending != null)
            {
                pendingSeconds -= Time.deltaTime;
                if (pendingSeconds <= 0f)
                {
                    var step = pending;
                    pending = null;
                    step();
                }
                return;
            }

            var player = item.playerHeldBy;
            if (player == null || player != StartOfRound.Instance.localPlayerController || !Mouse.current.rightButton.isPressed)
            {
                held = 0f;
                return;
            }
            held += Time.deltaTime;
            // Once per hold: only when the held time crosses HoldSeconds.
            if (held >= HoldSeconds.Value && held - Time.deltaTime < HoldSeconds.Value)
            {
                Call(player);
            }
        }

        /// <summary>
        /// Rolls each failure once. The first that hits wins, in this order: breaks, explodes,
        /// wrong button, everyone. Taking longer delays whichever call connects.
        /// </summary>
        private void Call(PlayerControllerB caller)
        {
            var teleporter = FindObjectsOfType<ShipTeleporter>().FirstOrDefault(t => !t.isInverseTeleporter);
            if (teleporter == null)
            {
                Log.LogWarning("No call: the ship needs a regular Teleporter.");
                return;
            }

            var spots = RoundManager.Instance.insideAINodes;
            bool longer = Roll(LongerChance), breaks = Roll(BreakChance), explodes = Roll(ExplodeChance);
            bool wrongButton = Roll(WrongButtonChance) && spots.Length > 0, everyone = Roll(EveryoneChance);

            if (breaks)
            {
                Log.LogInfo("The phone broke.");
                UseUp();
            }
            else if (explodes)
            {
                Log.LogInfo("The phone overheats: beep, beep, beep...");
                pendingSeconds = FuseSeconds;
                pending = () =>
                {
                    PhoneNet.Broadcast(PhoneNet.Kind.Explode, transform.position);
                    UseUp();
                };
            }
            else
            {
                pendingSeconds = longer ? LongerExtraSeconds.Value : 0f;
                pending = () =>
                {
                    if (wrongButton)
                    {
                        caller.TeleportPlayer(spots[UnityEngine.Random.Range(0, spots.Length)].transform.position);
                        caller.isInHangarShipRoom = false;
                    }
                    else if (everyone)
                    {
                        foreach (var player in StartOfRound.Instance.allPlayerScripts.Where(p => !p.isPlayerDead))
                        {
                            teleporter.BeamUpPlayer(player);
                        }
                    }
                    else
                    {
                        teleporter.BeamUpPlayer(caller);
                    }
                    UseUp();
                };
            }
        }

        private static bool Roll(ConfigEntry<float> chance) => FailuresEnabled.Value && UnityEngine.Random.Range(0f, 100f) < chance.Value;

        /// <summary>Single use: the phone leaves its holder's hand and is gone.</summary>
        private void UseUp()
        {
            if (item.playerHeldBy != null)
            {
                item.playerHeldBy.DespawnHeldObject();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
