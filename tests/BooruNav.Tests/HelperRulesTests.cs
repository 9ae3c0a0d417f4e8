using DalbeNia.Booru.Helpers;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using Xunit;

namespace BooruNav.Tests
{
    // Rules that tag filtering (blacklists, wildcards) and request checksums rest on.
    public class HelperRulesTests
    {
        [Theory]
        [InlineData("long_hair", "long_hair", true)]
        [InlineData("long_hair", "long*", true)]
        [InlineData("long_hair", "*hair", true)]
        [InlineData("long_hair", "*ng_h*", true)]
        [InlineData("long_hair", "l*g*r", true)]
        [InlineData("a", "a*a", false)]
        [InlineData("long_hair", "short*", false)]
        [InlineData("", "*", false)]
        [InlineData("anything", "*", true)]
        public void WildcardMatch_FollowsPiecesInOrder(string text, string pattern, bool expected)
            => Assert.Equal(expected, WildcardMatchHelper.IsMatch(text, pattern));

        [Fact]
        public void Checksums_AreLowercaseHexOfUtf8()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ChecksumHelper.GetChecksumFor("abc", ChecksumAlgorithm.MD5));
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ChecksumHelper.GetChecksumFor("abc", ChecksumAlgorithm.SHA256));
            Assert.Equal("Cv8=", ChecksumHelper.HexToB64("0aff"));
        }
    }
}
