using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace GruffyAICompanion
{
    // Buttons for the pause, main and lobby menus. Each creation re-reads the
    // setting instead of caching it.
    internal static class GruffyMenu
    {
        internal static void Register()
        {
            // The position is read each time the menu builds the button, not once at registration.
            MenuAPI.AddElementToMainMenu(parent => CreateToggleButton(parent, Plugin.MainMenuButtonPos.Value));
            MenuAPI.AddElementToLobbyMenu(parent => CreateToggleButton(parent, Plugin.LobbyButtonPos.Value));
            MenuAPI.AddElementToEscapeMenu(parent => CreateToggleButton(parent, Plugin.EscapeButtonPos.Value));
        }

        private static void CreateToggleButton(Transform parent, Vector2 position)
        {
            // Declared first so the click callback can capture the button it belongs to.
            REPOButton button = null;
            button = MenuAPI.CreateREPOButton(Label(), () =>
            {
                GruffyManager.SetEnabled(!Plugin.GruffyEnabled.Value);
                // Only this button's label changes here. Buttons in other menus, and toggles made
                // with the hotkey, show up when a menu is rebuilt.
                SetLabel(button, Label());
            }, parent, position);

            SetLabel(button, Label());
        }

        private static string Label()
        {
            return Plugin.GruffyEnabled.Value
                ? "Gruffy: <color=#7CFC00>ON</color>"
                : "Gruffy: <color=#FF5050>OFF</color>";
        }

        // Updates both the visible text and the stored button label, so a
        // redraw shows the current state.
        private static void SetLabel(REPOButton button, string text)
        {
            if (button == null) return;

            if (button.labelTMP != null)
                button.labelTMP.text = text;

            if (button.menuButton != null)
                button.menuButton.buttonTextString = text;
        }
    }
}
