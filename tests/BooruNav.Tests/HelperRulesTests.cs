/*
 * Pins pure helper functions to fixed inputs and expected outputs: wildcard tag patterns, hex
 * checksums and hex-to-Base64, rating letters, and the leading minus in tag text. None of these
 * tests need the app fixture.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using Xunit;

namespace BooruNav.Tests
{
    // Rules that tag filtering (blacklists, wildcards) and request checksums rest on.
    public class HelperRulesTests
    {
        /// <summary>
        /// In "l*g*r" the text starts with "l", a "g" follows, and it ends with "r". In "a*a" a
        /// one-letter text cannot serve as both the leading and the trailing "a". An empty text
        /// fails even a lone "*".
        /// </summary>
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
            // "0aff" is the bytes 0x0A 0xFF. These regroup into the six-bit values 2, 47 and 60,
            // which give "Cv8", plus one "=" pad.
            Assert.Equal("Cv8=", ChecksumHelper.HexToB64("0aff"));
        }

        /// <summary>
        /// The cases expect letter case and a leading space to be ignored. A word that starts with
        /// another letter, or an empty string, gives Unknown.
        /// </summary>
        [Theory]
        [InlineData("Safe", (int)Rating.Safe)]
        [InlineData(" q", (int)Rating.Questionable)]
        [InlineData("e", (int)Rating.Explicit)]
        [InlineData("general", (int)Rating.Unknown)]
        [InlineData("", (int)Rating.Unknown)]
        public void Rating_IsReadFromTheFirstLetter(string text, int expected)
            => Assert.Equal((Rating)expected, RatingHelper.FromString(text));

        [Fact]
        public void TagText_LeadingMinusMarksAnExcludedTag()
        {
            // Setting CompositeText moves the minus into IsBlacklisted and leaves the bare tag in
            // Text; reading it back puts the minus in front again.
            var excluded = new TagReference { CompositeText = "-long_hair" };
            Assert.True(excluded.IsBlacklisted);
            Assert.Equal("long_hair", excluded.Text);
            Assert.Equal("-long_hair", excluded.CompositeText);

            var included = new TagReference { CompositeText = "long_hair" };
            Assert.False(included.IsBlacklisted);
            Assert.Equal("long_hair", included.CompositeText);
        }
    }
}
