using Xunit;

namespace Companions.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartsAndAnswersThePetCommand()
        {
            using TestWorld w = new TestWorld();
            Assert.Contains("Companions of Valteren 0.1.0 loaded (5 species", w.All);
            Assert.Contains("[Console] No companion. Ctrl+U to choose one.", w.Do("console pet info"));
        }
    }
}
