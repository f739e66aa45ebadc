/*
 * Checks how LifeHistoryEntry builds its DisplayText for a life loss, a life gain and an event
 * row.
 */
using MTGLifeCounter.Models;
using Xunit;

namespace MTGLifeCounter.Tests
{
    public class LifeHistoryEntryTests
    {
        [Fact]
        public void DisplayTextShowsSignedChangeOrEventText()
        {
            var loss = new LifeHistoryEntry { PlayerName = "P1", ChangeAmount = -3, PreviousLife = 20, NewLife = 17 };
            var gain = new LifeHistoryEntry { PlayerName = "P2", ChangeAmount = 5, PreviousLife = 20, NewLife = 25 };
            // ChangeAmount is set here to show that an event row ignores the numbers and shows
            // only EventText.
            var roundEvent = new LifeHistoryEntry { PlayerName = "P1", ChangeAmount = 1, IsEvent = true, EventText = "--- Round 2 ---" };

            // Changes show as the name, the signed amount, then the previous and new life joined
            // by an arrow.
            Assert.Equal("P1: -3 (20 → 17)", loss.DisplayText);
            Assert.Equal("P2: +5 (20 → 25)", gain.DisplayText);
            Assert.Equal("--- Round 2 ---", roundEvent.DisplayText);
        }
    }
}
