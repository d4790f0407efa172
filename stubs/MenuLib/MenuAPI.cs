// Stand-in for the optional menu library mod (its API for adding elements to the game's menus and its plugin
// entry), written from how the mod calls it; plain and inert for now.
using System;
using BepInEx;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public static void AddElementToMainMenu(Action<Transform> builder) { }

        public static void AddElementToLobbyMenu(Action<Transform> builder) { }

        public static void AddElementToEscapeMenu(Action<Transform> builder) { }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            return null;
        }
    }

    [BepInPlugin("nickklmao.menulib", "MenuLib", "1.0.0")]
    public class MenuLibPlugin : BaseUnityPlugin
    {
    }
}
