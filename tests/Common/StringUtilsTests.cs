/*
 * Requires GetStringMd5 to return the lowercase hex MD5 of the input's UTF-8 bytes, with a
 * non-ASCII case to catch any other encoding.
 */
using Rennevex.Common.Util;
using Xunit;

namespace Rennevex.Launcher.Tests.Common
{
    public class StringUtilsTests
    {
        [Theory]
        [InlineData("hello", "5d41402abc4b2a76b9719d911017c592")]
        [InlineData("中文", "a7bac2239fcdcb3a067903d8077c4a07")]
        public void GetStringMd5_IsLowercaseHexOfUtf8(string input, string expected)
        {
            Assert.Equal(expected, StringUtils.GetStringMd5(input));
        }
    }
}
