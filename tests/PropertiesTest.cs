/*
 * Writes the given lines to a temporary file, loads it through LProperties.init and checks how
 * keys, values and the border and update-delay settings are read.
 */
using System;
using System.IO;
using AppLauncer;
using Xunit;

namespace AppLauncher.Tests
{
    public class PropertiesTest
    {
        private static LProperties read(params String[] lines)
        {
            String file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            LProperties properties = new LProperties();
            properties.init(file);
            // The file is gone after init, so every check relies on what init already read.
            File.Delete(file);
            return properties;
        }

        [Fact]
        public void LinesWithoutKeyAreSkippedAndValuesKeepTheirEquals()
        {
            LProperties properties = read("# no key here", "=no key either", "url.update=http://127.0.0.1/feed?a=b");

            // A line without = and a line with an empty key add nothing, and the URL keeps its
            // later = because only the first one splits.
            Assert.Null(properties.get("# no key here"));
            Assert.Null(properties.get(""));
            Assert.Equal("http://127.0.0.1/feed?a=b", properties.getUpdateURL());
        }

        [Fact]
        public void BorderAndUpdateDelayRules()
        {
            // Only window.border=true turns borderless off; the delay is 13 hours in ms when empty
            // or missing, otherwise minutes, so 5 gives 300000.
            Assert.True(read("update.delay=").getBorderless());
            Assert.True(read("window.border=yes").getBorderless());
            Assert.False(read("window.border=true").getBorderless());

            Assert.Equal(13 * 3600000, read("window.border=true").getSleepBetweenUpdates());
            Assert.Equal(13 * 3600000, read("update.delay=").getSleepBetweenUpdates());
            Assert.Equal(5 * 60000, read("update.delay=5").getSleepBetweenUpdates());
        }
    }
}
