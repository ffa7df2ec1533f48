/*
 * Drives page turns with activate and left/right input and checks the shown page, the game's raw
 * page and the flip sound count.
 */
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class PageTurnTests
    {
        [Fact]
        public void TurnsGoPastFourAndBackWithTheRawPagePinned()
        {
            string game = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png");

            string[] shows = Example.Shows(Example.Run(game, "activate", "activate", "activate", "wait 0.3", "show",
                "right", "show", "activate", "activate", "show", "left", "show"));

            Assert.StartsWith("page 4 (raw 4)", shows[0]);
            Assert.EndsWith("flip sounds: 3", shows[0]);
            // Past page 4 the raw page stays pinned at 4 while right moves forward to page 5.
            Assert.StartsWith("page 5 (raw 4)", shows[1]);
            Assert.EndsWith("flip sounds: 4", shows[1]);
            // From page 5 two activates only reach page 6, the last file, and add just one flip
            // sound; the extra activate is silent.
            Assert.StartsWith("page 6 (raw 4)", shows[2]);
            Assert.EndsWith("flip sounds: 5", shows[2]);
            Assert.StartsWith("page 5 (raw 4)", shows[3]);
        }

        [Fact]
        public void WithRightNotForwardLeftAndRightSwap()
        {
            string game = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png", "page7.png");
            Game.Configure(game, "Pages", "QE right is forward = false");

            string[] shows = Example.Shows(Example.Run(game, "activate", "activate", "activate", "wait 0.3", "activate",
                "left", "left", "show", "right", "show"));

            // Three activates and one more reach page 5; with right not forward, two lefts go
            // forward to page 7 and right goes back to 6.
            Assert.StartsWith("page 7 (raw 4)", shows[0]);
            Assert.StartsWith("page 6 (raw 4)", shows[1]);
        }

        [Fact]
        public void WithinTheFourPagesThePageFollowsTheGameCappedByThePageCount()
        {
            string game = Game.Create("page1.png", "page2.png");

            string[] shows = Example.Shows(Example.Run(game, "activate", "wait 0.3", "show", "activate", "wait 0.3", "show"));

            Assert.StartsWith("page 2 (raw 2)", shows[0]);
            // The second activate moves the game's raw page to 3, but only two files exist, so the
            // shown page stays 2.
            Assert.StartsWith("page 2 (raw 3)", shows[1]);
        }

        [Fact]
        public void WithExtendedPagesOffTheGameKeepsItsFourPages()
        {
            string game = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png");
            Game.Configure(game, "Pages", "Enable more than four pages = false");

            string[] shows = Example.Shows(Example.Run(game, "activate", "activate", "activate", "activate", "wait 0.3", "show"));

            // Six files exist, but four activates stop at page 4 as in the plain game.
            Assert.StartsWith("page 4 (raw 4)", shows[0]);
        }
    }
}
