/*
 * Tests start-up through the loader. It checks the log, the config file, the store item, the menu
 * rows and the default numbers that "show" prints. It also runs without ModMenu and the hull
 * plug-in, and with settings taken from a config text.
 */
using System.IO;
using System.Linq;
using ModMenu;
using ShipMedbay;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void ThePlugInStartsThroughTheLoaderWithItsSettingsArtStoreItemAndMenuRows()
        {
            using var w = new World();
            var log = w.Out.ToString();
            Assert.DoesNotContain("Error", log);
            Assert.DoesNotContain("Warning", log);
            Assert.Contains("Ship Medbay: loaded, with 5 meshes.", log);
            // Each setting writes one "key = value" line, so twelve lines means twelve settings.
            Assert.Equal(12, File.ReadAllLines(w.Cfg).Count(l => l.Contains(" = ")));
            Assert.True(Store.Index >= 0);
            // Five rows are buttons and twelve are setting entries; four of the rows are in the
            // Tuning group.
            Assert.Equal(5, MenuApi.Rows.Count(r => r.Action != null));
            Assert.Equal(12, MenuApi.Rows.Count(r => r.Entry != null));
            Assert.Equal(4, MenuApi.Rows.Count(r => r.Group == "Tuning"));
            var show = w.Run("show");
            Assert.Contains("1 free heals and 1 revives left, price 250", show);
            Assert.Contains("player 1 Sam: 100 HP, alive", show);
            Assert.Contains("credits 600", show);
            Assert.Contains("pod: not built", show);
        }

        [Fact]
        public void WithoutModMenuOrTheHullPlugInItStillStartsAndWorks()
        {
            using var w = new World(menu: false, hull: false).Ready();
            Assert.Empty(MenuApi.Rows);
            // With no hull hook, the "hull" command leaves the spot where it was and logs nothing
            // about the hull.
            Assert.Null(Hooks.Hull);
            var at = w.S.Pos;
            w.Run("hull");
            w.Wait(3);
            Assert.Equal(at, w.S.Pos);
            Assert.DoesNotContain("hull changed", w.Out.ToString());
        }

        [Fact]
        public void SettingsAreReadFromTheConfigFileAndVerboseLogShowsTheDebugLines()
        {
            // The config text sets the price to 300 and turns on verbose logging. The purchase
            // uses $300, the strict probe line is logged, and the file keeps the value.
            using var w = new World(config: "[Store]\nPrice = 300\n\n[General]\nVerboseLog = true\n");
            Assert.Contains("for $300", w.Run("buy"));
            w.Wait(1.1f);
            Assert.Contains("Ship Medbay: wall probe (strict)", w.Out.ToString());
            Assert.Contains("Price = 300", File.ReadAllText(w.Cfg));
        }
    }
}
