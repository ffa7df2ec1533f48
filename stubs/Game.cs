/*
 * Stand-in for the game's own classes that the plug-in finds by name, GrabbableObject and
 * ClipboardItem, and for the clipboard as the game spawns it. The vanilla page turn (one page
 * within 1..4, with the page-flip sound) happens inside the two methods that the plug-in patches,
 * so a prefix that returns false skips it. Harmony binds the patches' parameters by these names.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class GrabbableObject : MonoBehaviour
{
    public bool isPocketed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemActivate(bool used, bool buttonDown)
    {
        if (buttonDown)
            TurnPage(1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInteractLeftRight(bool right)
    {
        TurnPage(right ? 1 : -1);
    }

    /// <summary>
    /// What the item does with a page turn; only the clipboard has pages.
    /// </summary>
    protected virtual void TurnPage(int delta)
    {
    }
}

public class ClipboardItem : GrabbableObject
{
    public int currentPage = 1;

    protected override void TurnPage(int delta)
    {
        int page = Mathf.Clamp(currentPage + delta, 1, 4);
        if (page == currentPage)
            return;

        currentPage = page;
        AudioSource audio = GetComponent<AudioSource>();
        audio.PlayOneShot(audio.clip);
    }

    /// <summary>
    /// An object named ClipboardManual with an AudioSource holding a short page-flip clip, four
    /// page renderers with the materials Manual1 to Manual4, and the board's renderer. The art is
    /// blank placeholders.
    /// </summary>
    public static ClipboardItem Spawn()
    {
        GameObject clipboard = new GameObject("ClipboardManual");
        clipboard.AddComponent<AudioSource>().clip = AudioClip.Create("PageFlip", 22050, 1, 44100, false);

        for (int slot = 1; slot <= 4; slot++)
            AddRenderer(clipboard, $"Page{slot}", $"Manual{slot}");

        AddRenderer(clipboard, "Board", "ClipboardBoard");
        return clipboard.AddComponent<ClipboardItem>();
    }

    private static void AddRenderer(GameObject clipboard, string name, string material)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(clipboard.transform, false);
        Texture2D art = new Texture2D(900, 1260, TextureFormat.RGBA32, false) { name = material + "Art" };
        part.AddComponent<Renderer>().sharedMaterials = new[] { new Material(material, art) };
    }
}
