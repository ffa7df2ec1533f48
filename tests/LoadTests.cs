/*
 * Runs one game start with six page files and a raw slot override, then checks both the load log
 * and the settings file written back to disk.
 */
using System.IO;
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class LoadTests
    {
        [Fact]
        public void StartBindsTheSettingsLoadsTheSixPagesAndPatchesTheTurns()
        {
            string game = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png");
            Game.Configure(game, "Pages", "Extended current raw slot = 3");

            string output = Example.Run(game, "activate", "activate", "activate", "wait 0.5", "activate", "show");

            Assert.Contains("Loaded 6 custom clipboard page file(s)", output);
            // Three activates reach page 4; the fourth moves past the game's four pages, so page 5
            // sits on raw slot 3 as configured rather than 4.
            Assert.StartsWith("page 5 (raw 3)", Example.Shows(output)[0]);
            string settings = File.ReadAllText(Game.ConfigPath(game));
            Assert.Contains("[Images]", settings);
            Assert.Contains("Image folder name = TutorialClipboardPages", settings);
            Assert.Contains("## Logs page turns, material remapping", settings);
            Assert.Contains("Extended current raw slot = 3", settings);
        }
    }
}
