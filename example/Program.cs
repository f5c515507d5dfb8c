// The host's part, not part of the plug-in: loads the plug-in as the mod loader does and plays the game from typed input.
using System;
using System.Collections.Generic;
using System.Linq;
using Empress.MicroCarts;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Contains("--room"))
            {
                PhotonNetwork.InRoom = true;
                PhotonNetwork.IsMasterClient = true;
            }
            new GameObject("BepInEx_Manager").AddComponent<VelreRen>();

            GameObject cart = Item("Cart", new Vector3(0f, 0f, 0f), 1f, 40f);
            cart.tag = "Cart";
            cart.AddComponent<PhotonView>();
            cart.AddComponent<PhysGrabCart>();
            GameObject zone = new GameObject("InCart");
            zone.transform.parent = cart.transform;
            zone.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            zone.AddComponent<BoxCollider>().isTrigger = true;
            zone.AddComponent<PhysGrabInCart>();
            GameObject[] items = { cart, Item("Vase", new Vector3(0.2f, 0.5f, 0f), 0.4f, 2f), Item("Lamp", new Vector3(-0.2f, 0.5f, 0f), 0.6f, 5f), Item("Crate", new Vector3(5f, 0f, 0f), 1f, 8f) };

            GameObject player = new GameObject("Player");
            player.AddComponent<PhotonView>();
            PhysGrabber grabber = player.AddComponent<PhysGrabber>();
            grabber.grabbedObjectTransform = cart.transform;
            cart.SendMessage("Start");

            for (string line; (line = Console.ReadLine()) != null;)
            {
                List<KeyCode> keys = new List<KeyCode>();
                foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (word == "drop") grabber.grabbedObjectTransform = null;
                    else if (word == "grab") grabber.grabbedObjectTransform = cart.transform;
                    else if (Enum.TryParse(word, true, out KeyCode key) && Enum.IsDefined(key)) keys.Add(key);
                    else Console.WriteLine($"unknown key: {word}");
                }
                Input.SetKeysDown(keys.ToArray());
                Physics.SyncTransforms();
                player.SendMessage("Update");
                foreach (GameObject item in items)
                {
                    string cartState = item == cart ? $" enabled {cart.GetComponent<PhysGrabCart>().enabled} tag {cart.tag} layer {cart.layer}" : "";
                    Console.WriteLine($"{item.name} scale {item.transform.localScale} mass {item.GetComponent<Rigidbody>().mass}{cartState}");
                }
            }
        }

        private static GameObject Item(string name, Vector3 position, float scale, float mass)
        {
            GameObject item = new GameObject(name);
            item.transform.localPosition = position;
            item.transform.localScale = Vector3.one * scale;
            item.AddComponent<Rigidbody>().mass = mass;
            item.AddComponent<BoxCollider>();
            item.AddComponent<PhysGrabObject>();
            return item;
        }
    }
}
