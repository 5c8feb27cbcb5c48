/*
 * Tests the store item: the info text built from the settings, a purchase that takes the price
 * only when the credits cover it, and settings changes that reach the price and info within a
 * second.
 */
using ShipMedbay;
using Xunit;

namespace Tests
{
    public class StoreTests
    {
        [Fact]
        public void InfoShowsTheNumbersAndBuyingTakesThePriceOnlyWhenTheCreditsAreThere()
        {
            using var w = new World();
            var info = w.Run("info");
            Assert.Contains("+50 HP: 1 free a day, then $20 each", info);
            Assert.Contains("revive them with 50 HP for $150, 1 a day, landed on a moon", info);
            // 249 is below the 250 price, so nothing is bought or taken. With 260, buying leaves
            // 260 - 250 = 10.
            Assert.Contains("can't afford", w.Run("credits 249", "buy"));
            Assert.False(Store.Unlocked);
            Assert.Equal(249, w.Ship.Terminal.groupCredits);
            Assert.Contains("Bought", w.Run("credits 260", "buy"));
            Assert.True(Store.Unlocked);
            Assert.Equal(10, w.Ship.Terminal.groupCredits);
        }

        [Fact]
        public void ThePriceAndInfoFollowTheSettingsWithinASecond()
        {
            using var w = new World();
            w.Run("set Price 400", "set HealCost 35");
            // The new price and heal cost show up within about a second; 399 cannot pay the 400
            // price.
            w.Wait(1.05f);
            Assert.Contains("($400", w.Run("credits 399", "buy"));
            Assert.Contains("then $35 each", w.Run("info"));
        }
    }
}
