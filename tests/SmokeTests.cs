using Xunit;

namespace FpvDrone.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Give_command_fills_inventory()
        {
            string o = Game.Start("console fpvgive", "status");
            Assert.Contains("FPVRemote x1, FPVDrone x3", o);
        }
    }
}
