// Stand-in for the host game's menu button component (the type of a menu library button's menuButton), written
// from how the mod uses it; plain data for now.
using UnityEngine;

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
}
