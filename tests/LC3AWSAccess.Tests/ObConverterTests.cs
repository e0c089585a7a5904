/*
 * Checks that ObConverter.Encode yields uppercase hex pairs not starting with the gzip header
 * 1F8B, that Decode gives back the string, and that odd-length input throws.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace LC3AWSAccess.Tests
{
    public class ObConverterTests
    {
        [Fact]
        public void EncodeGivesUppercaseHexWithoutGzipMagicAndDecodeGivesTheStringBack()
        {
            string src = "camera 2: ライブビュー開始, Grüße";

            string encoded = ObConverter.Encode(src);

            Assert.Matches(new Regex("^([0-9A-F]{2})+$"), encoded);
            Assert.False(encoded.StartsWith("1F8B"));
            Assert.Equal(src, ObConverter.Decode(encoded));
        }

        [Fact]
        public void DecodeOfOddLengthThrows()
        {
            string encoded = ObConverter.Encode("odd");

            // Dropping the first character leaves an odd count of hex digits.
            Assert.Throws<ArgumentOutOfRangeException>(() => ObConverter.Decode(encoded.Substring(1)));
        }
    }
}
