/*
 * Exercises Gruffy's on/off switch from the keyboard and from the menus, and checks that every
 * change reaches both Plugin.GruffyEnabled and the config file on disk. Each test starts from a
 * lobby level with the setting on and the toggle key set to F8. Menus are opened through MenuPage,
 * and the single REPOButton each one holds is read for its label and position.
 */
using System.IO;
using System.Linq;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class HotkeyMenuTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so this reset runs before every
        /// test.
        /// </summary>
        public HotkeyMenuTests() => Host.Fresh(Level.KindLobby);

        /// <summary>
        /// Reads the saved file straight from disk, so the asserts check what was written and not
        /// only the value held in memory.
        /// </summary>
        private static string ConfigText() =>
            File.ReadAllText(Path.Combine(Host.GameDir, "BepInEx", "config", "gruffy.aicompanion.cfg"));

        /// <summary>
        /// Single throws unless the page holds exactly one button, so each menu must gain one
        /// Gruffy button and no more.
        /// </summary>
        private static REPOButton OpenMenu(MenuPage.Kind kind) =>
            MenuPage.Open(kind).GetComponentsInChildren<REPOButton>().Single();

        [Fact]
        public void TheToggleKeySwitchesGruffyAndSavesIt()
        {
            Host.Press(Key.F8);
            Assert.False(Plugin.GruffyEnabled.Value);
            Assert.Contains("GruffyEnabled = false", ConfigText());
            Host.Press(Key.F8);
            Assert.True(Plugin.GruffyEnabled.Value);
            Assert.Contains("GruffyEnabled = true", ConfigText());
        }

        [Fact]
        public void TheKeyIsIgnoredWhileTheChatIsOpenAndNoneTurnsItOff()
        {
            // While the chat is open, a press of the bound key must leave the setting as it was.
            ChatManager.instance.chatActive = true;
            Host.Press(Key.F8);
            Assert.True(Plugin.GruffyEnabled.Value);
            ChatManager.instance.chatActive = false;

            // With the binding set to Key.None, neither the old key nor a press of None toggles
            // anything.
            Plugin.ToggleKey.Value = Key.None;
            Host.Press(Key.F8);
            Host.Press(Key.None);
            Assert.True(Plugin.GruffyEnabled.Value);
            // A newly bound key takes effect at once, with no reload.
            Plugin.ToggleKey.Value = Key.F6;
            Host.Press(Key.F6);
            Assert.False(Plugin.GruffyEnabled.Value);
        }

        [Fact]
        public void AMenuButtonTogglesGruffyAndRelabelsItself()
        {
            REPOButton button = OpenMenu(MenuPage.Kind.Main);
            Assert.Equal("Gruffy: <color=#7CFC00>ON</color>", button.labelTMP.text);
            Assert.Equal(new Vector3(550f, 30f, 0f), button.transform.localPosition);

            button.menuButton.OnClick();
            Assert.False(Plugin.GruffyEnabled.Value);
            Assert.Equal("Gruffy: <color=#FF5050>OFF</color>", button.labelTMP.text);
            // The button's stored text is kept in step with the label it shows.
            Assert.Equal(button.labelTMP.text, button.menuButton.buttonTextString);
            Assert.Contains("GruffyEnabled = false", ConfigText());
            // A menu built after a toggle shows the setting as it is now.
            Assert.Equal("Gruffy: <color=#FF5050>OFF</color>", OpenMenu(MenuPage.Kind.Escape).labelTMP.text);
        }

        [Fact]
        public void EachMenuPutsItsButtonWhereItsSettingSays()
        {
            // With the default settings, the pause and lobby menus each use their own position;
            // the pause position matches the config default checked in LoadTests.
            Assert.Equal(new Vector3(126f, 124f, 0f), OpenMenu(MenuPage.Kind.Escape).transform.localPosition);
            Assert.Equal(new Vector3(186f, 70f, 0f), OpenMenu(MenuPage.Kind.Lobby).transform.localPosition);
            // Changing the setting moves the button the next time that menu is built. The Vector2
            // gives x and y, and z stays 0.
            Plugin.MainMenuButtonPos.Value = new Vector2(400f, -20f);
            Assert.Equal(new Vector3(400f, -20f, 0f), OpenMenu(MenuPage.Kind.Main).transform.localPosition);
        }

        [Fact]
        public void ReEnablingAfterAFailedAreaGivesFreshSpawnAttempts()
        {
            // Host.Mark records the current log position, so LogSince returns only the lines
            // logged after it.
            int mark = Host.Mark;
            Engine.Run(10f);
            // Ten seconds of running give up on the area exactly once, not once per attempt.
            Assert.Single(Host.LogSince(mark), l => l.Contains("Gruffy is sitting this area out"));
            // Switching him off and on again resets the attempts, which is why a second give-up
            // shows up within three more seconds.
            GruffyManager.SetEnabled(false);
            GruffyManager.SetEnabled(true);
            Engine.Run(3f);
            Assert.Equal(2, Host.LogSince(mark).Count(l => l.Contains("Gruffy is sitting this area out")));
        }
    }
}
