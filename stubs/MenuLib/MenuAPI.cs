// Stand-in for the optional menu library mod: its plugin (GUID nickklmao.menulib) and its API. Builders registered
// for the main, lobby and pause (escape) menus run each time the game opens that menu (MenuPage.Opened), with the
// page's transform; CreateREPOButton makes a clickable button under the parent at the given position.
using System;
using System.Collections.Generic;
using BepInEx;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        private static readonly Dictionary<MenuPage.Kind, List<Action<Transform>>> builders =
            new Dictionary<MenuPage.Kind, List<Action<Transform>>>
            {
                [MenuPage.Kind.Main] = new List<Action<Transform>>(),
                [MenuPage.Kind.Lobby] = new List<Action<Transform>>(),
                [MenuPage.Kind.Escape] = new List<Action<Transform>>(),
            };

        public static void AddElementToMainMenu(Action<Transform> builder) => builders[MenuPage.Kind.Main].Add(builder);

        public static void AddElementToLobbyMenu(Action<Transform> builder) => builders[MenuPage.Kind.Lobby].Add(builder);

        public static void AddElementToEscapeMenu(Action<Transform> builder) => builders[MenuPage.Kind.Escape].Add(builder);

        internal static void Build(MenuPage page)
        {
            foreach (Action<Transform> builder in builders[page.kind]) builder(page.transform);
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            var go = new GameObject("Menu Button - " + text);
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.AddComponent(typeof(RectTransform));
            rect.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            rect.anchoredPosition = localPosition;
            var button = go.AddComponent<REPOButton>();
            button.menuButton = go.AddComponent<MenuButton>();
            button.menuButton.buttonTextString = text;
            button.menuButton.onClick = onClick;
            var label = new GameObject("Label");
            label.transform.SetParent(go.transform, false);
            button.labelTMP = label.AddComponent<TextMeshProUGUI>();
            button.labelTMP.text = text;
            return button;
        }
    }

    [BepInPlugin("nickklmao.menulib", "MenuLib", "1.0.0")]
    public class MenuLibPlugin : BaseUnityPlugin
    {
        private void Awake() => MenuPage.Opened += MenuAPI.Build;
    }
}
