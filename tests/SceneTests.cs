/*
 * Adds a page file while an instance runs and checks that a scene load picks it up.
 */
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class SceneTests
    {
        [Fact]
        public void ASceneLoadReadsThePageFilesAgain()
        {
            string game = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png");
            using Example example = new Example(game);
            example.Send("activate", "activate", "activate", "wait 0.3", "activate", "activate", "activate");
            Assert.True(example.ShowsPage("page 6 (raw 4)"));

            Game.AddPages(game, "BepInEx/plugins/TutorialClipboardPages", "page7.png");
            string[] shows = Example.Shows(example.Finish("scene", "wait 0.3", "activate", "wait 0.3", "show"));

            // One activate from page 6 reaches page 7, so the page position survived the scene
            // load and the new file was read.
            Assert.StartsWith("page 7 (raw 4)", shows[^1]);
            Assert.Contains("Page4: shown TutorialClipboardPages_page7", shows[^1]);
        }
    }
}
