using Galdabex.Uranus.Framework.Extension;
using Xunit;

namespace Lansario.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void IndexOfOccurence_finds_second_comma()
        {
            Assert.Equal(3, "a,b,c".IndexOfOccurence(',', 1));
        }
    }
}
