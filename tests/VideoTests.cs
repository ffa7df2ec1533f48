/*
 * Checks that an mp4 page plays muted into a render texture shown on its slot, and what happens to
 * the video after turning away.
 */
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class VideoTests
    {
        [Theory]
        [InlineData("false", "paused")]
        [InlineData("true", "playing")]
        public void TheCurrentVideoPagePlaysMutedIntoItsTexture(string keepHiddenPlaying, string awayFromIt)
        {
            string game = Game.Create("page1.png", "page2.png", "page3.mp4", "page4.png");
            Game.Configure(game, "Video", "Keep hidden MP4 visuals playing = " + keepHiddenPlaying);

            string[] shows = Example.Shows(Example.Run(game, "activate", "activate", "wait 0.3", "show", "activate", "wait 0.3", "show"));

            Assert.Contains("Page3: shown TutorialClipboardPages_page3_RT", shows[0]);
            Assert.Contains("video page3.mp4: playing, muted, into TutorialClipboardPages_page3_RT", shows[0]);
            // After moving to page 4, the page 3 video is paused, or keeps playing when hidden
            // videos are set to keep playing.
            Assert.Contains($"video page3.mp4: {awayFromIt}, muted", shows[1]);
        }
    }
}
