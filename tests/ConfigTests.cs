/*
 * Checks that dock positions set through the config entries are saved in the .cfg as short
 * readable text, and that an entry edited into unreadable text reads back as the default on the
 * next start while the other entries keep their values. It also checks that UI texts fall back
 * from the chosen language to English and then to the key itself. The first test writes in one
 * host session, edits the file on disk once that session is disposed, then starts a second session
 * on the same folder.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Readable dock positions in the .cfg (J35) and the localization table (J33).</summary>
    public class ConfigTests
    {
        [Fact]
        public void J35_dock_positions_are_saved_readably_and_bad_text_reads_as_default()
        {
            // Declared outside the first session so the second session can be started on the same
            // folder after the first is disposed.
            string file;
            using (var host = Host.Start())
            {
                file = host.Plugin.Config.ConfigFilePath;
                // Encode takes a zero-based index while the saved text is one-based: index 0 is
                // saved as Bottom1 and index 1 as Right2, which is why Bottom0 is rejected as
                // malformed.
                ModConfig.PlayerArmorDock.Value = StatDockPositionCodec.Encode(StatDockEdge.Bottom, 0);
                ModConfig.PlayerWeightDock.Value = StatDockPositionCodec.Encode(StatDockEdge.Right, 1);
                ModConfig.StorageWeightDock.Value = new StatDockPosition(new Vector2(12.5f, -30f), new Vector2(0f, 1f), true);
                string text = File.ReadAllText(file);
                Assert.Contains("PlayerArmorDock = Bottom1", text);
                Assert.Contains("PlayerWeightDock = Right2", text);
                Assert.Contains("StorageWeightDock = Free(12.5;-30;TL;Bottom)", text);
            }
            File.WriteAllText(file, File.ReadAllText(file).Replace("PlayerArmorDock = Bottom1", "PlayerArmorDock = Left9"));
            using (new Example.HostSession(Path.GetDirectoryName(file)))
            {
                Assert.Equal(StatDockPosition.Default, ModConfig.PlayerArmorDock.Value);
                Assert.Equal(StatDockPositionCodec.Encode(StatDockEdge.Right, 1), ModConfig.PlayerWeightDock.Value);
                Assert.Equal(new StatDockPosition(new Vector2(12.5f, -30f), new Vector2(0f, 1f), true), ModConfig.StorageWeightDock.Value);
            }
        }

        [Theory]
        [InlineData("Free(1;2;XX;Bottom)")]
        [InlineData("Free(NaN;2;TL;Side)")]
        [InlineData("Bottom0")]
        [InlineData("Right+1")]
        [InlineData("42")]
        public void J35_malformed_dock_text_parses_as_default(string text)
        {
            Assert.Equal(StatDockPosition.Default, StatDockPositionCodec.Parse(text));
        }

        [Fact]
        public void J33_texts_follow_the_selected_language_with_english_and_key_fallbacks()
        {
            using var host = Host.Start();
            host.Run("lang German");
            // Keys are found with or without the leading $, and the description has no German text
            // here, so its English text comes back.
            Assert.Equal("Nach Name sortieren", LocalizationManager.Translate("$vit_sort_name"));
            Assert.Equal("Sorts the items by name. Click again to reverse the order.", LocalizationManager.Translate("vit_sort_name_desc"));
            Assert.Equal("$vit_no_such_key", LocalizationManager.Translate("$vit_no_such_key"));
            host.Run("chest 1 2 0 0");
            host.Run("open 1");
            Assert.Contains("tooltip: Nach Name sortieren", host.Run("hover VIT_SortName"));
        }
    }
}
