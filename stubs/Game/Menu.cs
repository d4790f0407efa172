// Stand-in for the host game's menus: a menu page of a kind (main, lobby, pause) that the game builds afresh each
// time it opens (MenuPage.Open, a host entry; MenuPage.Opened is what a menu mod hooks), and the game's menu
// button, which keeps its label and runs its action when clicked.
using System;
using UnityEngine;

public class MenuPage : MonoBehaviour
{
    public enum Kind { Main, Lobby, Escape }

    public Kind kind;
    public static MenuPage Current { get; private set; }
    public static event Action<MenuPage> Opened;

    /// <summary>Host entry: closes the open page and opens a fresh one of the kind.</summary>
    public static MenuPage Open(Kind kind)
    {
        Close();
        var go = new GameObject("Menu Page " + kind);
        go.AddComponent(typeof(RectTransform));
        DontDestroyOnLoad(go);
        Current = go.AddComponent<MenuPage>();
        Current.kind = kind;
        Opened?.Invoke(Current);
        return Current;
    }

    /// <summary>Host entry: closes the open page.</summary>
    public static void Close()
    {
        if (Current != null) DestroyImmediate(Current.gameObject);
        Current = null;
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public Action onClick;

    public void OnClick() => onClick?.Invoke();
}
