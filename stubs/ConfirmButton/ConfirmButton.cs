// Stand-in for the optional extraction-point confirm button mod, which the mod reaches only by reflection: its
// plugin (same GUID), the patch class holding a button per extraction point, and the button component. While it
// is loaded, an extraction point whose goal is met waits for its button to be pressed before it cashes out.
using System.Collections.Generic;
using BepInEx;
using com.github.zehsteam.ExtractionPointConfirmButton.MonoBehaviours;
using com.github.zehsteam.ExtractionPointConfirmButton.Patches;
using UnityEngine;

namespace com.github.zehsteam.ExtractionPointConfirmButton
{
    [BepInPlugin("com.github.zehsteam.ExtractionPointConfirmButton", "ExtractionPointConfirmButton", "1.0.0")]
    public class ConfirmButtonPlugin : BaseUnityPlugin
    {
        private void Awake() => ExtractionPoint.HoldCashOut = ExtractionPointPatch.Hold;
    }
}

namespace com.github.zehsteam.ExtractionPointConfirmButton.Patches
{
    public static class ExtractionPointPatch
    {
        public static Dictionary<ExtractionPoint, ConfirmButton> ConfirmButtons { get; } =
            new Dictionary<ExtractionPoint, ConfirmButton>();

        // A met goal waits for the point's button, which appears beside the point until it is pressed.
        public static bool Hold(ExtractionPoint point)
        {
            if (!ConfirmButtons.TryGetValue(point, out ConfirmButton button) || button == null)
            {
                var go = new GameObject("Confirm Button " + point.name);
                go.transform.SetParent(point.transform, false);
                go.transform.position = point.transform.position + new Vector3(1.8f, 1f, 0f);
                button = go.AddComponent<ConfirmButton>();
                ConfirmButtons[point] = button;
                Debug.Log($"Confirm button ready at {point.name}.");
            }
            if (!button.pressed) return true;
            ConfirmButtons.Remove(point);
            Object.Destroy(button.gameObject);
            return false;
        }
    }
}

namespace com.github.zehsteam.ExtractionPointConfirmButton.MonoBehaviours
{
    public class ConfirmButton : MonoBehaviour
    {
        public bool pressed;

        public void OnClick()
        {
            pressed = true;
            Debug.Log("Confirm button pressed.");
        }
    }
}
