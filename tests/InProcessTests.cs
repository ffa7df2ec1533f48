using BepInEx;
using BrabeZo.TutorialClipboardPages;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TutorialClipboardPages.Tests
{
    /// <summary>
    /// Runs the host's stand-ins inside the test process. The tests of one class run one after
    /// another, so only these share the stand-ins' state, and each leaves nothing alive.
    /// </summary>
    public class InProcessTests
    {
        [Fact]
        public void UnloadRemovesThePatchesAndFreesThePageTextures()
        {
            Paths.GameRootPath = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png");
            GameObject manager = new GameObject("BepInEx_Manager");
            // AddComponent runs the plug-in's Awake at once, so it is loaded before the clipboard
            // is spawned.
            manager.AddComponent<Plugin>();
            ClipboardItem clipboard = ClipboardItem.Spawn();
            // One frame's Update runs before the first page's texture is read from the clipboard's
            // renderer.
            Engine.RunFrame();
            Texture page1 = clipboard.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0].mainTexture;
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(typeof(GrabbableObject).GetMethod("ItemActivate")).Owners);

            // Destroying the manager runs the plug-in's OnDestroy, which the next assertion
            // expects to have removed every patch under its GUID.
            Object.Destroy(manager);
            Object.Destroy(clipboard.gameObject);

            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
            Assert.Equal("TutorialClipboardPages_page1", page1.name);
            Assert.True(page1 == null);
        }

        [Fact]
        public void AHostMovesATurnRequestOnePageAtMost()
        {
            string port = Example.FreePort().ToString();
            using Example host = new Example(Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png"), "--host", port);
            Assert.True(host.ShowsPage("page 1 (raw 1)"));
            NetworkManager client = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Assert.True(client.StartClient(int.Parse(port)));

            // The request asks for page 5, yet the host is expected to show page 2, one step from
            // page 1.
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(0UL);
                writer.WriteValueSafe(5);
                client.CustomMessagingManager.SendNamedMessage("BrabeZo.TutorialClipboardPages.PageTurnRequest.v1", NetworkManager.ServerClientId, writer);
            }

            Assert.True(host.ShowsPage("page 2 (raw 2)"));
            // Leaves nothing alive for the other test in this class.
            Object.Destroy(client.gameObject);
        }
    }
}
