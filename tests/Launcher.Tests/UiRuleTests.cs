/*
 * Checks what the UI shows: a speed meter fed cumulative byte totals, size, speed and time-left
 * strings, and the release URL read from an ini file in Dir.
 */
using System.IO;
using Launcher.UI;
using Xunit;

namespace Launcher.Tests
{
    public sealed class UiRuleTests : InDir
    {
        [Fact]
        public void SpeedIsTakenOverTheLastWindowAndNeverTurnsNegative()
        {
            var meter = new SpeedMeter(5);
            Assert.Equal(0, meter.Add(0, 0));
            // Totals are cumulative, so the rate is (200 - 0) bytes over (2 - 0) s = 100, and at 7
            // s it is (1200 - 200) / (7 - 2) = 200.
            Assert.Equal(100, meter.Add(2, 200));
            // The sample at 0 s has left the 5 s window; the one at 2 s remains.
            Assert.Equal(200, meter.Add(7, 1200));
            // A total below the window's oldest sample gives 0, not a negative rate; after Reset,
            // a single sample also gives 0.
            Assert.Equal(0, meter.Add(8, 100));
            meter.Reset();
            Assert.Equal(0, meter.Add(9, 5000));
        }

        [Fact]
        public void SizesSpeedsAndTimeLeftRead()
        {
            Assert.Equal("512 B", ProgressText.Size(512));
            // 12900000 / 1024² ≈ 12.30, so units step by 1024.
            Assert.Equal("12.3 MB", ProgressText.Size(12900000));
            Assert.Equal("1.5 GB/s", ProgressText.Speed(1.5 * 1024 * 1024 * 1024));
            Assert.Equal("", ProgressText.TimeLeft(1000, 0));
            Assert.Equal("1 s left", ProgressText.TimeLeft(1, 1000));
            Assert.Equal("3 min left", ProgressText.TimeLeft(200 * 1024, 1024));
            Assert.Equal("1 h 5 min left", ProgressText.TimeLeft(3900, 1));
        }

        [Fact]
        public void ReleaseUrlIsTheFirstUrlOfTheReleaseSection()
        {
            Assert.Null(LauncherIni.ReadReleaseUrl(Dir));
            File.WriteAllLines(Local("renroTro.ini"), new[]
            {
                "url=http://outside/", "[Release]", "; url=http://comment/", "=x", " URL = http://first/ ",
                "url=http://second/", "[Other]", "url=http://other/",
            });
            // Lines before the section, comments, empty keys, later duplicates and other sections
            // are skipped; the key matches without regard to case, and the value is trimmed.
            Assert.Equal("http://first/", LauncherIni.ReadReleaseUrl(Dir));
        }
    }
}
