/*
 * Checks IniFileHelper on a temporary two-section file: section order, a trimmed value found in
 * its section, the default for a key held only by another section, and the missing-file exception.
 */
using System.IO;
using Xunit;

namespace TORRANIA.Tests
{
    public class IniFileHelperTests
    {
        [Fact]
        public void Reads_sections_in_order_values_and_defaults()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "[96CH]\nChannelSum=96\n\n[48CH]\nChannelSum = 48 \nInterval=100\n");
            try
            {
                Assert.Equal(new[] { "96CH", "48CH" }, IniFileHelper.IniGetAllSectionNames(file));
                Assert.Equal("48", IniFileHelper.IniGetStringValue(file, "48CH", "ChannelSum", null));
                Assert.Null(IniFileHelper.IniGetStringValue(file, "96CH", "Interval", null));
                Assert.Throws<FileNotFoundException>(() => IniFileHelper.IniGetAllSectionNames(file + ".missing"));
            }
            finally
            {
                // In finally so the temp file is removed even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
