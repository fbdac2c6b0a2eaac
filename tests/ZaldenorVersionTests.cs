/*
 * Checks how ZaldenorVersion.GetVersion parses four-part and three-part version strings, and how
 * the resulting versions compare. Parsing trims surrounding spaces, keeps multi-digit parts whole
 * and leaves Patch null on four-part versions. It returns null for a two-part string or one with a
 * leading letter.
 */
using Zaldenor.Common.Utils;
using Xunit;

namespace SelsaNix.Tests
{
    // Versions, four-part and three-part (semantic).
    public class ZaldenorVersionTests
    {
        [Fact]
        public void MultiDigitPartsAreReadWhole()
        {
            ZaldenorVersion four = ZaldenorVersion.GetVersion("10.12.3.45");
            ZaldenorVersion three = ZaldenorVersion.GetVersion(" 11.20.7 ");

            Assert.Equal("10.12.3.45", four.ToString());
            Assert.Null(four.Patch);
            Assert.Equal("11.20.7", three.ToString());
            Assert.Null(ZaldenorVersion.GetVersion("10.2"));
            Assert.Null(ZaldenorVersion.GetVersion("v1.2.3"));
        }

        [Fact]
        public void VersionsOfOneKindCompareByEachPart()
        {
            Assert.True(ZaldenorVersion.GetVersion("10.0.0.0") > ZaldenorVersion.GetVersion("9.0.0.0"));
            Assert.True(ZaldenorVersion.GetVersion("3.1.2.9") < ZaldenorVersion.GetVersion("3.1.2.10"));
            Assert.True(ZaldenorVersion.GetVersion("2.10.0") > ZaldenorVersion.GetVersion("2.9.9"));
            Assert.True(ZaldenorVersion.GetVersion("2.9.9") < ZaldenorVersion.GetVersion("2.9.10"));
            Assert.True(ZaldenorVersion.GetVersion("4.5.6") == ZaldenorVersion.GetVersion("4.5.6"));
            Assert.True(ZaldenorVersion.GetVersion("4.5.6.7") != ZaldenorVersion.GetVersion("4.5.6.8"));
        }

        [Fact]
        public void VersionsOfDifferentKindsNeverCompare()
        {
            ZaldenorVersion three = ZaldenorVersion.GetVersion("5.0.0");
            ZaldenorVersion four = ZaldenorVersion.GetVersion("4.0.0.0");

            // A three-part and a four-part version are neither greater, smaller nor equal. With
            // null operands, == holds for two nulls and != for one.
            Assert.False(three > four);
            Assert.False(three < four);
            Assert.False(ZaldenorVersion.GetVersion("4.0.0") == four);
            Assert.True(three != null);
            Assert.True((ZaldenorVersion)null == null);
        }
    }
}
