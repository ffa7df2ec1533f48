/*
 * Builds game folders with page files in various layouts and checks, through the log, which folder
 * is loaded, how many pages it holds, how the png and mp4 of one page are chosen, how the folder
 * name setting is cleaned, and when the scan stops.
 */
using System.IO;
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class PageFileTests
    {
        [Fact]
        public void PagesLoadFromThePluginsFolderSkippingABadPngAndPreferringTheVideo()
        {
            string game = Game.Create("page1.png", "page3.png", "page3.mp4", "page4.png", "page5.png", "page6.png");
            string folder = Path.Combine(game, "BepInEx", "plugins", "TutorialClipboardPages");
            File.WriteAllText(Path.Combine(folder, "page2.png"), "not a picture");

            string output = Example.Run(game, "show");

            Assert.Contains($"Failed to load image: {Path.Combine(folder, "page2.png")}", output);
            // page1, page3, page4, page5 and page6 make 5: the unreadable page2 is skipped without
            // ending the scan, and page3's png and mp4 count as one page.
            Assert.Contains($"Loaded 5 clipboard page file(s) from: {folder}", output);
            Assert.Contains("video page3.mp4", output);
        }

        [Fact]
        public void WithMp4NotPreferredThePngOfTheSamePageWins()
        {
            string game = Game.Create("page1.png", "page2.png", "page2.mp4");
            Game.Configure(game, "Images", "Prefer mp4 over png when both exist = false");

            string output = Example.Run(game, "activate", "wait 0.3", "show");

            // The newline pins the exact texture name, so a video's _RT texture would not match.
            Assert.Contains("Page2: shown TutorialClipboardPages_page2\n", output);
            Assert.DoesNotContain("video page2.mp4", output);
        }

        [Fact]
        public void WithNoPageFilesTheFolderIsCreatedAndNamed()
        {
            string game = Game.CreateIn("BepInEx");
            Game.Configure(game, "Images", "Prefer folder beside DLL = false");

            string output = Example.Run(game, "show");

            string folder = Path.Combine(game, "BepInEx", "plugins", "TutorialClipboardPages");
            // With no pages anywhere and the DLL folder not preferred, the log names the plugins
            // folder and the run creates it.
            Assert.Contains($"No page files found. Put page1.png/page1.mp4, page2.png/page2.mp4, etc. in: {folder}", output);
            Assert.True(Directory.Exists(folder));
        }

        /// <summary>
        /// Surrounding spaces are trimmed and the slash becomes an underscore; a blank name falls
        /// back to the default folder name.
        /// </summary>
        [Theory]
        [InlineData(" My/Pages ", "My_Pages")]
        [InlineData("   ", "TutorialClipboardPages")]
        public void TheFolderNameSettingIsSanitized(string setting, string folder)
        {
            string game = Game.CreateIn("BepInEx/plugins/" + folder, "page1.png");
            Game.Configure(game, "Images", "Image folder name = " + setting);

            string output = Example.Run(game, "show");

            Assert.Contains($"Loaded 1 clipboard page file(s) from: {Path.Combine(game, "BepInEx", "plugins", folder)}", output);
        }

        [Fact]
        public void AFolderWithoutPagesIsPassedOverForTheNextCandidate()
        {
            string game = Game.CreateIn("BepInEx/plugins/TutorialClipboardPages");
            Game.AddPages(game, "BepInEx/TutorialClipboardPages", "page1.png");
            Game.AddPages(game, "BepInEx/config/TutorialClipboardPages", "page1.png", "page2.png");

            string output = Example.Run(game, "show");

            // The empty plugins folder is passed over; the config folder, with two pages, is
            // loaded rather than BepInEx/TutorialClipboardPages, which has one.
            Assert.Contains($"Loaded 2 clipboard page file(s) from: {Path.Combine(game, "BepInEx", "config", "TutorialClipboardPages")}", output);
        }

        /// <summary>
        /// Rows: 1,2,4 stops at the missing page 3 for 2; 2,3,5 is not stopped by the missing page
        /// 1, loads 2 and 3 and stops at 4; with stopping off, 1,2,4 loads 3; a limit of 3 cuts
        /// four files to 3.
        /// </summary>
        [Theory]
        [InlineData("page1.png page2.png page4.png", "Stop at first missing page = true", "Loaded 2 ")]
        [InlineData("page2.png page3.png page5.png", "Stop at first missing page = true", "Loaded 2 ")]
        [InlineData("page1.png page2.png page4.png", "Stop at first missing page = false", "Loaded 3 ")]
        [InlineData("page1.png page2.png page3.png page4.png", "Max pages to scan = 3", "Loaded 3 ")]
        public void TheScanStopsAtAGapAfterTheFirstPageOrAtTheLimit(string files, string setting, string loaded)
        {
            string game = Game.Create(files.Split(' '));
            Game.Configure(game, "Images", setting);

            Assert.Contains(loaded + "clipboard page file(s)", Example.Run(game, "show"));
        }
    }
}
