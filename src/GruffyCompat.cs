using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GruffyAICompanion;

// Optional mods Gruffy cooperates with. Reflection into their types, so one build works with them or
// without them.
internal static class GruffyCompat
{
    // ExtractionPointConfirmButton adds a physical confirm button to each extraction point. Gruffy can
    // press it when he's the last one standing.
    internal const string ConfirmButtonGuid = "com.github.zehsteam.ExtractionPointConfirmButton";
    /// <summary>
    /// Set before the lookup, so it runs once per session even when it fails.
    /// </summary>
    private static bool resolved;
    private static PropertyInfo confirmButtonsProperty; // dictionary: extraction point -> its button
    private static MethodInfo onClickMethod;            // the button's own confirm handler

    /// <summary>
    /// True whenever the plugin is registered, whether or not its members resolved.
    /// </summary>
    internal static bool ConfirmButtonModLoaded => Chainloader.PluginInfos.ContainsKey(ConfirmButtonGuid);

    private static void Resolve()
    {
        if (resolved) return;
        resolved = true;
        if (!Chainloader.PluginInfos.TryGetValue(ConfirmButtonGuid, out BepInEx.PluginInfo info) ||
            info.Instance == null) return;
        try
        {
            Assembly asm = info.Instance.GetType().Assembly;
            // These names must match that mod exactly. If any is missing, the fields stay null and
            // both entry points return null or false.
            Type patch = asm.GetType("com.github.zehsteam.ExtractionPointConfirmButton.Patches.ExtractionPointPatch");
            Type button = asm.GetType("com.github.zehsteam.ExtractionPointConfirmButton.MonoBehaviours.ConfirmButton");
            confirmButtonsProperty = patch?.GetProperty("ConfirmButtons", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            onClickMethod = button?.GetMethod("OnClick", BindingFlags.Public | BindingFlags.Instance);
            if (confirmButtonsProperty == null || onClickMethod == null)
                Plugin.Log.LogWarning("ExtractionPointConfirmButton found, but its API changed; Gruffy can't press confirm buttons.");
            else Plugin.Log.LogInfo("ExtractionPointConfirmButton found: Gruffy will press confirm when he's the last one alive.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't hook ExtractionPointConfirmButton: " + e.Message);
        }
    }

    // The confirm button (per that mod's own registry) waiting on `point`, or null.
    internal static Component GetConfirmButton(ExtractionPoint point)
    {
        Resolve();
        if (point == null || confirmButtonsProperty == null) return null;
        try
        {
            // The registry is read fresh on every call, so its current contents are used.
            if (confirmButtonsProperty.GetValue(null) is not System.Collections.IDictionary buttons) return null;
            // Unity's overloaded null check also rejects destroyed buttons. Inactive buttons are
            // skipped.
            if (buttons.Contains(point) && buttons[point] is Component button && button != null && button.gameObject.activeInHierarchy)
                return button;
        }
        catch (Exception e)
        {
            Plugin.Debug("Confirm button lookup failed: " + e.Message);
        }

        return null;
    }

    // Press it - but only when Gruffy's the last one standing.
    internal static bool PressConfirmButton(Component button)
    {
        // The last-standing rule is checked here, so every caller goes through it.
        if (button == null || onClickMethod == null || !GruffyManager.GruffyIsLastStanding()) return false;
        try
        {
            // Reflection wraps errors thrown by the handler in a TargetInvocationException, so the
            // logged message is the wrapper's.
            onClickMethod.Invoke(button, null);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gruffy couldn't press the confirm button: " + e.Message);
            return false;
        }
    }
}
