// Stand-in for the optional menu library mod's button component: a label and the game's menu button it drives.
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public class REPOButton : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public MenuButton menuButton;
    }
}
