/*
 * Checks which clipboard part objects are shown and which texture each carries while paging,
 * pocketing and holding the clipboard.
 */
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class RetexturingTests
    {
        [Fact]
        public void OnlyTheCurrentPageShowsAndPocketingHidesThePages()
        {
            string game = Game.Create("page1.png", "page2.png");

            string[] shows = Example.Shows(Example.Run(game, "show", "pocket", "wait 0.3", "show", "hold", "wait 0.3", "show"));

            // On page 1 only the Page1 part shows, with the custom texture; the other parts stay
            // hidden on the game's art, and the board stays shown.
            Assert.Contains("Page1: shown TutorialClipboardPages_page1\nPage2: hidden Manual2Art\nPage3: hidden Manual3Art\nPage4: hidden Manual4Art\nBoard: shown ClipboardBoardArt", shows[0]);
            // Pocketing hides Page1 as well but leaves the board shown; holding shows it again.
            Assert.Contains("Page1: hidden TutorialClipboardPages_page1\nPage2: hidden Manual2Art\nPage3: hidden Manual3Art\nPage4: hidden Manual4Art\nBoard: shown ClipboardBoardArt", shows[1]);
            Assert.Contains("Page1: shown TutorialClipboardPages_page1", shows[2]);
        }

        [Fact]
        public void WithNeighboursShownTheConfiguredSlotsHoldThePreviousCurrentAndNextPage()
        {
            string game = Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png", "page7.png");
            Game.Configure(game, "Pages", "Hide previous and next page parts = false");

            string[] shows = Example.Shows(Example.Run(game, "show", "activate", "activate", "activate", "wait 0.4",
                "activate", "activate", "wait 0.3", "show", "activate", "wait 0.3", "show"));

            Assert.Contains("Page1: shown TutorialClipboardPages_page1\nPage2: shown TutorialClipboardPages_page2\nPage3: shown TutorialClipboardPages_page3\nPage4: shown TutorialClipboardPages_page4", shows[0]);
            // On page 6 (raw 4), slot 4 holds the current page, slot 2 the previous page 5 and
            // slot 3 the next page 7, while slot 1 is hidden.
            Assert.Contains("Page1: hidden TutorialClipboardPages_page1\nPage2: shown TutorialClipboardPages_page5\nPage3: shown TutorialClipboardPages_page7\nPage4: shown TutorialClipboardPages_page6", shows[1]);
            // On the last page there is no next page, so slot 3 is hidden, still carrying page 7.
            Assert.Contains("Page2: shown TutorialClipboardPages_page6\nPage3: hidden TutorialClipboardPages_page7\nPage4: shown TutorialClipboardPages_page7", shows[2]);
        }
    }
}
