/*
 * Tests of e64Context, the state that Window1 shares with every step: the parse rules of the
 * device's version and manufacturer replies. Every e64Context unpacks into the same TEMP folders,
 * so the tests of this assembly run one at a time.
 */
using System;
using Xunit;

using e64UpgradeTool;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace e64UpgradeTool.Tests
{
    public class ContextTests
    {
        [Fact]
        public void VersionAndManufacturerRepliesAreParsedByTheirRules()
        {
            e64Context context = new e64Context();
            try
            {
                context.VersionFromString("04010203\n");
                Assert.Equal(new Byte[] { 0x04, 0x01, 0x02, 0x03 }, context.Version);
                context.VersionFromString("0A0B0C");
                Assert.Equal(new Byte[] { 0x08, 0x0A, 0x0B, 0x0C }, context.Version);
                context.VersionFromString("0401020");
                Assert.Null(context.Version);
                context.VersionFromString("0401020G");
                Assert.Null(context.Version);
                context.VersionFromString("04010203");
                context.VersionFromString(null);
                Assert.Null(context.Version);

                context.ManufacturerFromString("00EF\n");
                Assert.Equal(new Byte[] { 0x00, 0xEF }, context.Manufacturer);
                context.ManufacturerFromString("0EF\n");
                Assert.Null(context.Manufacturer);
            }
            finally
            {
                context.Clear();
            }
        }
    }
}
