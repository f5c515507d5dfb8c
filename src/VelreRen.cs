/*
 * Adds a key-driven toggle that shrinks a grabbed cart and the objects inside it, then restores
 * them. Harmony patches attach a MicroCartController to each cart when it starts. On the local
 * player's grabber, a press of the configured key while holding a cart becomes a call to
 * RequestToggle. Outside a Photon room the toggle applies at once. In a room it goes as an RPC,
 * either through the master client or straight to every client, depending on HostOnlyAuthority.
 * ApplyToggle does the work, using the scale, tag, layer and item scales each controller recorded
 * to undo the shrink.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Empress.MicroCarts
{
    [BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
    public class VelreRen : BaseUnityPlugin
    {
        /// <summary>
        /// These settings are read each time they are used, not cached, so edits take effect at the
        /// next key press or toggle. They are bound in Awake and stay null until it runs.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<float> MicroScale;
        internal static ConfigEntry<float> MicroMass;
        internal static ConfigEntry<float> MicroMassDuration;
        internal static ConfigEntry<float> MicroMinGrabStrength;
        internal static ConfigEntry<float> MicroGrabStrength;
        internal static ConfigEntry<float> MicroDrag;
        internal static ConfigEntry<float> MicroAngularDrag;
        internal static ConfigEntry<bool> HostOnlyAuthority;

        internal static VelreRen Instance { get; private set; }
        /// <summary>
        /// The static logger goes through Instance, so it only works after Awake has set Instance,
        /// and every log call in this file depends on that.
        /// </summary>
        internal static new ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;

        internal Harmony Harmony { get; set; }

        private void Awake()
        {
            Instance = this;
            // Detaches the plugin object and hides it from the hierarchy and from scene saving.
            this.gameObject.transform.parent = null;
            this.gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Each Bind creates the entry with its default on first run or loads the saved value.
            // The usable ranges come from the clamps in ApplyToggle, not from these defaults.
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.X,
                "Key to toggle monster cart to micro cart when grabing and pressing the key");

            MicroScale = Config.Bind("General", "MicroScale", 0.15f,
                "Scale for micro cart contents (like 0.15 = 15% size)");

            MicroMass = Config.Bind("General", "MicroMass", 1f,
                "Mass to set for micro cart and its contents (lighter to reduce forces)");

            MicroMassDuration = Config.Bind("General", "MicroMassDuration", 9999f,
                "How long mass override lasts (in seconds)");

            MicroMinGrabStrength = Config.Bind("General", "MicroMinGrabStrength", 14f,
                "Minimum grab strength multiplier when micro (high = harder to yeet)");

            MicroGrabStrength = Config.Bind("General", "MicroGrabStrength", 0f,
                "Extra grab strength override (0 = disabled)");

            MicroDrag = Config.Bind("General", "MicroDrag", 0f,
                "Drag override to resist throw force (0 = disabled)");

            MicroAngularDrag = Config.Bind("General", "MicroAngularDrag", 0f,
                "Angular drag override to resist spin/tumble (0 = disabled)");

            HostOnlyAuthority = Config.Bind("General", "HostOnlyAuthority", true,
                "If true, only the Master Client's owner must approve the toggle (recommended pattern)");

            // Patching comes after the config is bound, because the patched methods read these
            // entries.
            Patch();
            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded");
        }

        internal void Patch()
        {
            // Reuses one Harmony instance keyed to the plugin GUID, so Unpatch removes what
            // PatchAll applied. PatchAll picks up every HarmonyPatch class in this assembly.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(PhysGrabCart), "Start")]
    public static class Patch_PhysGrabCart_Start
    {
        private static void Postfix(PhysGrabCart __instance)
        {
            // Runs after each cart's Start. The check keeps a cart from getting a second
            // controller if one is already attached.
            if (!__instance.gameObject.GetComponent<MicroCartController>())
            {
                __instance.gameObject.AddComponent<MicroCartController>();
                VelreRen.Logger.LogInfo("MicroCartController attached to " + __instance.gameObject.name);
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    public static class Patch_PhysGrabber_Update
    {
        private static void Postfix(PhysGrabber __instance)
        {
            if (__instance == null) return;
            // Only the local player's grabber reacts; a grabber with no PhotonView is treated as
            // local.
            if (__instance.photonView != null && !__instance.photonView.IsMine) return;

            // GetKeyDown is true only on the frame the key goes down, so holding the key produces
            // a single toggle.
            if (!Input.GetKeyDown(VelreRen.ToggleKey.Value)) return;

            Transform grabbedT = __instance.grabbedObjectTransform;
            if (grabbedT == null) return;

            // The grabbed transform may be a child of the cart, so the search walks up through its
            // parents.
            PhysGrabCart cart = grabbedT.GetComponentInParent<PhysGrabCart>();
            if (cart == null) return;

            MicroCartController mcc = cart.GetComponent<MicroCartController>();
            if (mcc == null) return;

            mcc.RequestToggle();
            VelreRen.Logger.LogInfo("Toggle requested on cart " + cart.gameObject.name);
        }
    }

    /// <summary>
    /// Holds the per-cart state for the micro toggle. The fields set in Awake keep the cart's
    /// untouched scale, tag and layer. itemOriginalScale remembers each item's first-seen scale by
    /// instance ID and is never cleared, while scaledItems lists only the items shrunk by the
    /// latest toggle.
    /// </summary>
    public class MicroCartController : MonoBehaviourPun
    {
        private PhysGrabCart cart;
        private PhysGrabObject pgo;
        private Rigidbody rb;
        private Vector3 originalScale;
        private bool cartEnabled;
        public bool IsMicro { get; private set; }
        private string originalTag;
        private int originalLayer;
        private readonly Dictionary<int, Vector3> itemOriginalScale = new Dictionary<int, Vector3>();
        private readonly List<PhysGrabObject> scaledItems = new List<PhysGrabObject>();

        private void Awake()
        {
            cart = GetComponent<PhysGrabCart>();
            pgo = GetComponent<PhysGrabObject>();
            rb = GetComponent<Rigidbody>();
            // Captured before any toggle, so the restore path can return to these exact values.
            originalScale = transform.localScale;
            originalTag = gameObject.tag;
            originalLayer = gameObject.layer;
        }

        public void RequestToggle()
        {
            // When offline, the state flips locally with no RPC.
            if (!PhotonNetwork.InRoom)
            {
                ApplyToggle(!IsMicro);
                return;
            }

            if (VelreRen.HostOnlyAuthority.Value)
            {
                // The master client decides, flipping from its own IsMicro rather than this
                // client's, so clients whose states differ all receive the master's state.
                photonView.RPC("Empress_ToggleRequest", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
            else
            {
                // Without host authority, the requester computes the new state from its own
                // IsMicro and sends it to every client, itself included.
                photonView.RPC("Empress_ToggleExecute", RpcTarget.All, !IsMicro);
            }
        }

        [PunRPC]
        private void Empress_ToggleRequest(int actorNumber)
        {
            // Does nothing on any client but the master; the actor number is only logged.
            if (!PhotonNetwork.IsMasterClient) return;
            photonView.RPC("Empress_ToggleExecute", RpcTarget.All, !IsMicro);
            VelreRen.Logger.LogInfo($"Master accepted toggle request from {actorNumber} for {gameObject.name}");
        }

        [PunRPC]
        private void Empress_ToggleExecute(bool newState)
        {
            ApplyToggle(newState);
            VelreRen.Logger.LogInfo("Applied state " + (newState ? "MICRO" : "NORMAL") + " on " + gameObject.name);
        }

        private List<PhysGrabObject> FindItemsInCart()
        {
            List<PhysGrabObject> result = new List<PhysGrabObject>();
            PhysGrabInCart inCart = GetComponentInChildren<PhysGrabInCart>();
            if (!inCart) return result;

            BoxCollider zone = inCart.GetComponent<BoxCollider>();
            if (!zone) return result;

            // Builds the world-space box of the in-cart zone: the center goes through the zone's
            // transform, and the half-extents are size times lossyScale halved. For example, size
            // (2, 1, 3) at scale 1 gives (1, 0.5, 1.5).
            Vector3 center = zone.transform.TransformPoint(zone.center);
            Vector3 extents = Vector3.Scale(zone.size, zone.transform.lossyScale) * 0.5f;
            Quaternion rot = zone.transform.rotation;
            // Queries all layers and includes triggers, so any collider in the zone counts.
            Collider[] hits = Physics.OverlapBox(center, extents, rot, ~0, QueryTriggerInteraction.Collide);

            for (int i = 0; i < hits.Length; i++)
            {
                // An object with several colliders is hit several times, so the Contains check
                // keeps one entry, and the cart's own colliders are dropped.
                PhysGrabObject obj = hits[i].GetComponentInParent<PhysGrabObject>();
                if (!obj) continue;
                if (obj == pgo) continue;
                if (!result.Contains(obj)) result.Add(obj);
            }
            return result;
        }

        private void ApplyToggle(bool micro)
        {
            // Needs the cart's PhysGrabObject and Rigidbody, and a second shrink while already
            // micro is ignored.
            if (!pgo || !rb || (micro && IsMicro)) return;

            if (micro)
            {
                IsMicro = true;
                // Records whether the cart component was on, so the restore path can put it back
                // to that state instead of always enabling it.
                cartEnabled = cart != null && cart.enabled;
                if (cart) cart.enabled = false;

                // The contents are found before the cart shrinks, while its in-cart zone still has
                // its full size.
                List<PhysGrabObject> itemsInCart = FindItemsInCart();

                // The configured scale is clamped to 0.02..1 of the original. For example, 0.15
                // gives 15%, zero or a negative value gives 2%, and anything above 1 gives full
                // size.
                transform.localScale = originalScale * Mathf.Clamp(VelreRen.MicroScale.Value, 0.02f, 1f);

                // The shrunk cart takes the tag and, if that layer exists, the layer of ordinary
                // grabbable objects; the values saved in Awake undo this.
                if (gameObject.tag != "Phys Grab Object") gameObject.tag = "Phys Grab Object";
                int pgLayer = LayerMask.NameToLayer("PhysGrabObject");
                if (pgLayer >= 0) gameObject.layer = pgLayer;

                // Mass is at least 0.05 and every override lasts at least 0.5 seconds. The default
                // duration of 9999 seconds is about 2.8 hours.
                pgo.OverrideMass(Mathf.Max(0.05f, VelreRen.MicroMass.Value), Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));
                // Each optional override applies only when its setting is above zero, so a value
                // of 0 leaves the object's own value in place.
                if (VelreRen.MicroMinGrabStrength.Value > 0f)
                    pgo.OverrideMinGrabStrength(VelreRen.MicroMinGrabStrength.Value, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));
                if (VelreRen.MicroGrabStrength.Value > 0f)
                    pgo.OverrideGrabStrength(VelreRen.MicroGrabStrength.Value, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));
                if (VelreRen.MicroDrag.Value > 0f)
                    pgo.OverrideDrag(VelreRen.MicroDrag.Value, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));
                if (VelreRen.MicroAngularDrag.Value > 0f)
                    pgo.OverrideAngularDrag(VelreRen.MicroAngularDrag.Value, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));

                scaledItems.Clear();
                for (int i = 0; i < itemsInCart.Count; i++)
                {
                    PhysGrabObject item = itemsInCart[i];
                    if (!item) continue;
                    Transform t = item.transform;
                    int id = item.GetInstanceID();
                    // An item's scale is stored only the first time it is seen, so shrinking it
                    // again scales from that stored size rather than from a reduced one.
                    if (!itemOriginalScale.ContainsKey(id)) itemOriginalScale[id] = t.localScale;
                    t.localScale = itemOriginalScale[id] * Mathf.Clamp(VelreRen.MicroScale.Value, 0.02f, 1f);
                    // Contents get a fixed mass of 0.5, independent of MicroMass.
                    item.OverrideMass(0.5f, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));
                    if (VelreRen.MicroDrag.Value > 0f)
                        item.OverrideDrag(VelreRen.MicroDrag.Value, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));

                    if (VelreRen.MicroAngularDrag.Value > 0f)
                        item.OverrideAngularDrag(VelreRen.MicroAngularDrag.Value, Mathf.Max(0.5f, VelreRen.MicroMassDuration.Value));

                    Rigidbody itRb = item.GetComponent<Rigidbody>();
                    // Velocities are zeroed here and on the cart below, so no motion carries over
                    // into the new size.
                    if (itRb) { itRb.velocity = Vector3.zero; itRb.angularVelocity = Vector3.zero; }
                    scaledItems.Add(item);
                }

                if (rb)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }

                VelreRen.Logger.LogInfo($"Scaled {scaledItems.Count} cart contents to micro");
            }
            else
            {
                IsMicro = false;
                transform.localScale = originalScale;

                pgo.ResetMass();
                // Restoring re-issues each optional override that the micro branch set, using a
                // 0.01-second duration in place of the long one.
                if (VelreRen.MicroDrag.Value > 0f)
                    pgo.OverrideDrag(0f, 0.01f);
                if (VelreRen.MicroAngularDrag.Value > 0f)
                    pgo.OverrideAngularDrag(0f, 0.01f);
                if (VelreRen.MicroMinGrabStrength.Value > 0f)
                    pgo.OverrideMinGrabStrength(0.01f, 0.01f);
                if (VelreRen.MicroGrabStrength.Value > 0f)
                    pgo.OverrideGrabStrength(1.0f, 0.01f);

                // Only items recorded at shrink time are restored. Objects put in the cart
                // afterwards keep their scale, and destroyed items fail the Unity null check and
                // are skipped.
                for (int i = 0; i < scaledItems.Count; i++)
                {
                    PhysGrabObject item = scaledItems[i];
                    if (!item) continue;
                    int id = item.GetInstanceID();
                    if (itemOriginalScale.TryGetValue(id, out Vector3 s)) item.transform.localScale = s;
                    item.ResetMass();
                    if (VelreRen.MicroDrag.Value > 0f)
                        item.OverrideDrag(0f, 0.01f);
                    if (VelreRen.MicroAngularDrag.Value > 0f)
                        item.OverrideAngularDrag(0f, 0.01f);
                }
                VelreRen.Logger.LogInfo("Restored cart contents from micro");
                scaledItems.Clear();

                // An empty saved tag is skipped rather than assigned.
                if (!string.IsNullOrEmpty(originalTag)) gameObject.tag = originalTag;
                gameObject.layer = originalLayer;
                // Puts the cart component back to the on/off state captured when it was shrunk.
                if (cart) cart.enabled = cartEnabled;
            }
        }
    }
}
