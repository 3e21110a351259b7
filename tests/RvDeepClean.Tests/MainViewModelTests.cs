/*
 * Checks that PinElements is off while all six pin options are off, and turns on once any one of
 * them, here scope boxes, is set.
 */
using RvDeepClean.ViewModels;
using Xunit;

namespace RvDeepClean.Tests
{
    public class MainViewModelTests
    {
        [Fact]
        public void PinElements_WhenAnyOfTheSixPinOptionsIsOn()
        {
            var config = new MainViewModel { PinCadFiles = false, PinGrids = false, PinLevels = false, PinPointClouds = false, PinRvtLinks = false, PinScopeBoxes = false };
            Assert.False(config.PinElements);

            config.PinScopeBoxes = true;
            Assert.True(config.PinElements);
        }
    }
}
