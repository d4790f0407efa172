// Stand-in for the optional extraction-point confirm button mod, which the mod reaches only by reflection: its
// plugin entry, the patch class holding a button per extraction point, and the button component; plain and
// inert for now.
using System.Collections.Generic;
using BepInEx;
using com.github.zehsteam.ExtractionPointConfirmButton.MonoBehaviours;
using UnityEngine;

namespace com.github.zehsteam.ExtractionPointConfirmButton
{
    [BepInPlugin("com.github.zehsteam.ExtractionPointConfirmButton", "ExtractionPointConfirmButton", "1.0.0")]
    public class ConfirmButtonPlugin : BaseUnityPlugin
    {
    }
}

namespace com.github.zehsteam.ExtractionPointConfirmButton.Patches
{
    public static class ExtractionPointPatch
    {
        public static Dictionary<ExtractionPoint, ConfirmButton> ConfirmButtons { get; } =
            new Dictionary<ExtractionPoint, ConfirmButton>();
    }
}

namespace com.github.zehsteam.ExtractionPointConfirmButton.MonoBehaviours
{
    public class ConfirmButton : MonoBehaviour
    {
        public void OnClick() { }
    }
}
