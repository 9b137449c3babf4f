using System.Drawing;
using Xunit;

namespace ZalteVan.Tests
{
    public class FontsTests
    {
        [Fact]
        public void LoadedBarlowServesLatinTextAndLeavesOtherScriptsToTheFallback()
        {
            Fonts.Load();
            Assert.Equal("Barlow", Fonts.Family.Name);
            using (Font latin = Fonts.ForText("Olá, ação — 20 €", 18, FontStyle.Regular))
            using (Font other = Fonts.ForText("Привет", 18, FontStyle.Regular))
            {
                Assert.Equal("Barlow", latin.Name);
                // Barlow must also draw: the renderer has no metrics for a font it cannot find.
                Assert.InRange(latin.Height, 10, 40);
                Assert.NotEqual("Barlow", other.Name);
            }
        }
    }
}
