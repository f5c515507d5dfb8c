/*
 * Runs xUnit tests of the plug-in against the stub host: loading and config defaults, which grabs
 * the toggle key acts on, shrinking and restoring a cart and what rests in its zone, and the
 * approval path in a room. The plug-in is loaded once, in the static constructor, with its console
 * output kept for the load test. Each test builds its own World 100 units further along x than the
 * last, so its colliders lie clear of other tests' worlds. Tests share static state (Console.Out,
 * config entries, Photon flags, the stub's list of every collider), so parallel runs are turned
 * off, and tests that change a value put it back in a finally block.
 */
using System;
using System.IO;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Empress.MicroCarts.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The loader is put under a scene object before the plug-in is added, so the load test can
        /// see that loading detaches it.
        /// </summary>
        private static readonly GameObject Loader = new GameObject("BepInEx_Manager");
        private static readonly string LoadLog;
        private static float nextPlace;
        // Each test plays in a world of its own, at its own place, built and started as the example host does.
        private readonly World world = new World(new Vector3(nextPlace += 100f, 0f, 0f));

        static JobTests()
        {
            Loader.transform.parent = new GameObject("Scene").transform;
            LoadLog = Log(() => Loader.AddComponent<VelreRen>());
        }

        private GameObject Cart => world.Cart;
        private GameObject Vase => world.Vase;
        private bool IsMicro => Cart.GetComponent<MicroCartController>().IsMicro;

        private static string Log(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        [Fact]
        public void Load_BindsConfigHidesObjectAndPatches()
        {
            Assert.Contains("[Info   :VelreRen] Empress.VelreRen v1.1.3 loaded", LoadLog);
            Assert.Null(Loader.transform.parent);
            Assert.Equal(HideFlags.HideAndDontSave, Loader.hideFlags);
            Assert.Equal(KeyCode.X, VelreRen.ToggleKey.Value);
            Assert.Equal(0.15f, VelreRen.MicroScale.Value);
            Assert.True(VelreRen.HostOnlyAuthority.Value);

            // Unpatching leaves a newly built cart with no controller, and patching again reuses
            // the same Harmony instance.
            HarmonyLib.Harmony harmony = VelreRen.Instance.Harmony;
            VelreRen.Instance.Unpatch();
            try
            {
                Assert.Null(new World(Vector3.zero).Cart.GetComponent<MicroCartController>());
            }
            finally
            {
                VelreRen.Instance.Patch();
            }
            Assert.Same(harmony, VelreRen.Instance.Harmony);
            Assert.NotNull(new World(Vector3.zero).Cart.GetComponent<MicroCartController>());
        }

        [Fact]
        public void Attach_RepeatedStartAddsNoSecondController()
        {
            Assert.NotNull(Cart.GetComponent<MicroCartController>());
            Assert.Equal("", Log(() => Cart.SendMessage("Start")));
        }

        [Fact]
        public void ToggleKey_OnlyTheLocalGrabberHoldingACartWithTheKeyToggles()
        {
            // Holding the in-cart zone, a child of the cart, counts as holding the cart: X shrinks
            // it, and X while holding the cart itself restores it.
            world.Grabber.grabbedObjectTransform = world.Zone.transform;
            world.Frame(KeyCode.X);
            Assert.True(IsMicro);
            world.Grabber.grabbedObjectTransform = Cart.transform;
            world.Frame(KeyCode.X);
            Assert.False(IsMicro);

            // The final assert expects the cart still full size after a Y key, a held vase, an
            // empty hand and a view that is not mine.
            world.Frame(KeyCode.Y);
            world.Grabber.grabbedObjectTransform = Vase.transform;
            world.Frame(KeyCode.X);
            world.Grabber.grabbedObjectTransform = null;
            world.Frame(KeyCode.X);
            world.Grabber.grabbedObjectTransform = Cart.transform;
            world.Grabber.photonView.IsMine = false;
            world.Frame(KeyCode.X);
            Assert.False(IsMicro);
        }

        [Fact]
        public void Shrink_ScalesLightensAndStillsCartAndContents()
        {
            // MicroDrag is 3 only across the shrinking frame. The expected values trace scale 1 to
            // 0.15 for the cart and 0.5 to 0.075 for the vase, and mass 40 to 1 and 2 to 0.5,
            // while the crate outside the zone keeps scale 1.
            VelreRen.MicroDrag.Value = 3f;
            try
            {
                Vase.GetComponent<Rigidbody>().velocity = Vector3.one;
                Cart.GetComponent<Rigidbody>().angularVelocity = Vector3.one;
                world.Frame(KeyCode.X);
            }
            finally
            {
                VelreRen.MicroDrag.Value = 0f;
            }

            PhysGrabObject cartObject = Cart.GetComponent<PhysGrabObject>();
            Assert.Equal(Vector3.one * 0.15f, Cart.transform.localScale);
            Assert.False(Cart.GetComponent<PhysGrabCart>().enabled);
            Assert.Equal("Phys Grab Object", Cart.tag);
            Assert.Equal(LayerMask.NameToLayer("PhysGrabObject"), Cart.layer);
            Assert.Equal(1f, Cart.GetComponent<Rigidbody>().mass);
            // The stub only records each override's last value and duration, so these tuples are
            // exactly what was passed, and a grabStrength left at default means it was never
            // overridden.
            Assert.Equal((14f, 9999f), cartObject.minGrabStrength);
            Assert.Equal((3f, 9999f), cartObject.drag);
            Assert.Equal(default, cartObject.grabStrength);
            Assert.Equal(Vector3.zero, Cart.GetComponent<Rigidbody>().angularVelocity);
            Assert.Equal(Vector3.one * 0.5f * 0.15f, Vase.transform.localScale);
            Assert.Equal(0.5f, Vase.GetComponent<Rigidbody>().mass);
            Assert.Equal((3f, 9999f), Vase.GetComponent<PhysGrabObject>().drag);
            Assert.Equal(Vector3.zero, Vase.GetComponent<Rigidbody>().velocity);
            Assert.Equal(Vector3.one, world.Crate.transform.localScale);
        }

        [Fact]
        public void Shrink_ClampsTheScaleBetween0_02And1()
        {
            try
            {
                // A MicroScale of 5 is clamped to 1, so the cart toggles but keeps its size; the
                // second X restores it before 0.001 is tried and clamped to 0.02.
                VelreRen.MicroScale.Value = 5f;
                world.Frame(KeyCode.X);
                Assert.Equal(Vector3.one, Cart.transform.localScale);
                world.Frame(KeyCode.X);
                VelreRen.MicroScale.Value = 0.001f;
                world.Frame(KeyCode.X);
                Assert.Equal(Vector3.one * 0.02f, Cart.transform.localScale);
            }
            finally
            {
                VelreRen.MicroScale.Value = 0.15f;
            }
        }

        [Fact]
        public void Shrink_AgainWithoutRestoreDoesNotCompound()
        {
            PhotonView view = Cart.GetComponent<PhotonView>();
            // Calling the RPC directly skips Frame, so bounds are synced by hand first; the vase
            // expected at 0.075 rather than 0.01125 shows the second shrink did not scale it
            // again.
            Physics.SyncTransforms();
            view.RPC("Empress_ToggleExecute", RpcTarget.All, true);
            view.RPC("Empress_ToggleExecute", RpcTarget.All, true);
            Assert.Equal(Vector3.one * 0.5f * 0.15f, Vase.transform.localScale);
        }

        [Fact]
        public void Restore_PutsBackAllButItemsAddedWhileMicro()
        {
            // The cart's PhysGrabCart is off before the shrink and must still be off after the
            // restore; Late is made inside the zone while the cart is micro and must keep its 0.3
            // scale.
            Cart.GetComponent<PhysGrabCart>().enabled = false;
            world.Frame(KeyCode.X);
            GameObject late = World.Item("Late", Vase.transform.position, 0.3f, 6f);
            world.Frame(KeyCode.X);

            Assert.False(IsMicro);
            Assert.Equal(Vector3.one, Cart.transform.localScale);
            Assert.Equal(40f, Cart.GetComponent<Rigidbody>().mass);
            Assert.Equal("Cart", Cart.tag);
            Assert.Equal(0, Cart.layer);
            Assert.False(Cart.GetComponent<PhysGrabCart>().enabled);
            Assert.Equal(Vector3.one * 0.5f, Vase.transform.localScale);
            Assert.Equal(2f, Vase.GetComponent<Rigidbody>().mass);
            Assert.Equal(Vector3.one * 0.3f, late.transform.localScale);
        }

        [Fact]
        public void Multiplayer_TheMasterApprovesUnlessEveryClientMayExecute()
        {
            PhotonNetwork.InRoom = true;
            try
            {
                PhotonNetwork.IsMasterClient = true;
                Assert.Contains("Master accepted toggle request from 1 for Cart", Log(() => world.Frame(KeyCode.X)));
                Assert.True(IsMicro);

                // As a plain client with host-only authority, X must leave the cart shrunk; once
                // any client may execute, X restores it.
                PhotonNetwork.IsMasterClient = false;
                world.Frame(KeyCode.X);
                Assert.True(IsMicro);

                VelreRen.HostOnlyAuthority.Value = false;
                world.Frame(KeyCode.X);
                Assert.False(IsMicro);
            }
            finally
            {
                PhotonNetwork.InRoom = false;
                PhotonNetwork.IsMasterClient = false;
                VelreRen.HostOnlyAuthority.Value = true;
            }
        }
    }
}
