// Stand-in for the optional menu library mod's button component, written from how the mod uses it; plain data
// for now.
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
