// The host's part, not part of the plug-in: loads the plug-in as the mod loader does and plays the game from typed input.
using System;
using System.Collections.Generic;
using System.Linq;
using Empress.MicroCarts;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    // A cart with two items resting in its in-cart zone, a crate beside it, and the local player holding the cart.
    public class World
    {
        public readonly GameObject Cart, Zone, Vase, Crate, Player;
        public readonly GameObject[] Objects;
        public readonly PhysGrabber Grabber;

        public World(Vector3 at)
        {
            Cart = Item("Cart", at, 1f, 40f);
            Cart.tag = "Cart";
            Cart.AddComponent<PhotonView>();
            Cart.AddComponent<PhysGrabCart>();
            // The trigger zone is a one-unit child box raised 0.5, spanning x and z -0.5 to 0.5
            // and y 0 to 1 at scale 1; the vase and lamp lie inside it, the crate at x + 5 does
            // not.
            Zone = new GameObject("InCart");
            Zone.transform.parent = Cart.transform;
            Zone.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            Zone.AddComponent<BoxCollider>().isTrigger = true;
            Zone.AddComponent<PhysGrabInCart>();
            Vase = Item("Vase", at + new Vector3(0.2f, 0.5f, 0f), 0.5f, 2f);
            Crate = Item("Crate", at + new Vector3(5f, 0f, 0f), 1f, 8f);
            Objects = new[] { Cart, Vase, Item("Lamp", at + new Vector3(-0.2f, 0.5f, 0f), 0.25f, 5f), Crate };
            Player = new GameObject("Player");
            Player.AddComponent<PhotonView>();
            Grabber = Player.AddComponent<PhysGrabber>();
            // The player starts out holding the cart, so the first X toggles it without a grab
            // word.
            Grabber.grabbedObjectTransform = Cart.transform;
            // The stub engine runs no lifecycle, so Start is sent by hand once everything exists;
            // the tests find a MicroCartController on the cart only after it.
            Cart.SendMessage("Start");
        }

        /// <summary>
        /// Items get no layer, so they stay on layer 0, and their box collider is one unit scaled
        /// by scale.
        /// </summary>
        public static GameObject Item(string name, Vector3 position, float scale, float mass)
        {
            GameObject item = new GameObject(name);
            item.transform.localPosition = position;
            item.transform.localScale = Vector3.one * scale;
            item.AddComponent<Rigidbody>().mass = mass;
            item.AddComponent<BoxCollider>();
            item.AddComponent<PhysGrabObject>();
            return item;
        }

        // One frame: the keys go down, physics syncs, then the grabber updates.
        public void Frame(params KeyCode[] keys)
        {
            Input.SetKeysDown(keys);
            // Bounds are refreshed before Update, so any box query during the grabber's update
            // sees where objects are now, not where they were a frame ago.
            Physics.SyncTransforms();
            Player.SendMessage("Update");
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Contains("--room"))
            {
                PhotonNetwork.InRoom = true;
                PhotonNetwork.IsMasterClient = true;
            }
            // The plug-in is added before the world is built, so it is in place when the cart's
            // Start runs.
            new GameObject("BepInEx_Manager").AddComponent<VelreRen>();
            World world = new World(Vector3.zero);

            for (string line; (line = Console.ReadLine()) != null;)
            {
                List<KeyCode> keys = new List<KeyCode>();
                foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Words take effect before the frame runs, so "grab x" on one line takes hold
                    // of the cart and toggles it in the same frame.
                    if (word == "drop") world.Grabber.grabbedObjectTransform = null;
                    else if (word == "grab") world.Grabber.grabbedObjectTransform = world.Cart.transform;
                    else if (Enum.TryParse(word, true, out KeyCode key) && Enum.IsDefined(key)) keys.Add(key);
                    else Console.WriteLine($"unknown key: {word}");
                }
                world.Frame(keys.ToArray());
                foreach (GameObject item in world.Objects)
                {
                    GameObject cart = world.Cart;
                    string cartState = item == cart ? $" enabled {cart.GetComponent<PhysGrabCart>().enabled} tag {cart.tag} layer {cart.layer}" : "";
                    Console.WriteLine($"{item.name} scale {item.transform.localScale} mass {item.GetComponent<Rigidbody>().mass}{cartState}");
                }
            }
        }
    }
}
