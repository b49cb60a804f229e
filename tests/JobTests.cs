using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace HotbarTint.Tests;

// The jobs of the plug-in, loaded and driven as the example does: a GameObject that the plug-in is
// added to, a hotbar, a player, commands and frames.
public sealed class JobTests : IDisposable
{
    private const string ConfigPath = "BepInEx/config/nova.hotbartint.cfg";
    /// <summary>
    /// The folder and console are saved here so that Dispose can put them back for the next test.
    /// </summary>
    private readonly string _oldDirectory = Environment.CurrentDirectory;
    private readonly TextWriter _oldOut = Console.Out;
    private readonly StringWriter _log = new();

    public JobTests()
    {
        // A new folder per test means no test reads a settings file that an earlier one left
        // behind.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        // The array is a snapshot, so destroying while looping is fine; objects already destroyed
        // as children or components compare equal to null and are skipped by Destroy.
        foreach (var obj in Resources.FindObjectsOfTypeAll<Object>())
        {
            Object.Destroy(obj);
        }
        Console.SetOut(_oldOut);
        Environment.CurrentDirectory = _oldDirectory;
    }

    // Starts the game, with a settings file as a user left it when one is given.
    private static ExampleGame Start(string settings = null)
    {
        // Without settings no file exists, so the plug-in binds its defaults. The file has to be
        // written before the game starts, because the ConfigFile reads it in the plug-in's
        // constructor during AddComponent.
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, settings);
        }
        return new ExampleGame();
    }

    private static void Run(ExampleGame game, params string[] lines)
    {
        foreach (var line in lines)
        {
            // Command gives false only for quit; an unreadable line is printed as "can't read" and
            // still gives true, so this catches only an early quit.
            Assert.True(game.Command(line));
        }
    }

    /// <summary>
    /// This is a plain text replace, so a from that is not in the file changes nothing, silently.
    /// </summary>
    private static void EditSettings(string from, string to) => File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(from, to));

    /// <summary>
    /// TrimEnd drops the carriage return that Windows line ends leave after Split('\n'), so
    /// "[Info:X] HotbarTint equipped: none" counts for "HotbarTint equipped: none".
    /// </summary>
    private int LogLines(string text) => _log.ToString().Split('\n').Count(l => l.TrimEnd().EndsWith(text));

    [Fact]
    public void Start_WritesTheSixSettingsAtTheirDefaults()
    {
        Start();
        var text = File.ReadAllText(ConfigPath);
        foreach (var line in new[] { "[General]", "## How an equipped hotbar slot is marked.", "Mode = Background", "Color = #3C8CFF",
            "Opacity = 0.6", "GlowWidth = 3", "[Compatibility]", "FixSeneaLFill = true", "[Debug]", "DebugLog = false" })
        {
            // The line end is part of the match, so a longer value such as "Opacity = 0.65" would
            // not pass for "Opacity = 0.6".
            Assert.Contains(line + Environment.NewLine, text);
        }
    }

    [Fact]
    public void Start_UsesValuesInTheFile_ButNoneOutsideItsListOrRange()
    {
        // Sparkle is not an acceptable mode, 7 is above the opacity range and 0 is below the glow
        // width range; the test expects each to be replaced rather than kept.
        var game = Start("[General]\nMode = Sparkle\nColor = #FF0000\nOpacity = 7\nGlowWidth = 0\n");
        Run(game, "equip 1 Axe", "wait 0.1");
        // One frame of 0.1 s is enough. The opacity clamped to 1 gives alpha 1 × 255 = 255, shown
        // as FF.
        Assert.Equal("slot1 Axe equipped tint=on #FF0000FF fill=on", game.Show(0));
        // Binding saves the file, so it now holds the values as replaced.
        var text = File.ReadAllText(ConfigPath);
        Assert.Contains("Mode = Background", text);
        Assert.Contains("Opacity = 1", text);
        Assert.Contains("GlowWidth = 1", text);
    }

    [Fact]
    public void Marking_TintsEquippedSlotsAboveTheirBg_UntilUnequippedOrEmptied()
    {
        var game = Start();
        Run(game, "equip 3 Axe", "hold 5 Wood", "equip 6 Club", "wait 0.1");
        // The alpha byte comes from the default opacity: 0.6 × 255 = 153 = 0x99.
        Assert.Equal("slot3 Axe equipped tint=on #3C8CFF99 fill=on", game.Show(2));
        Assert.Equal("slot5 Wood held tint=off fill=on", game.Show(4));
        var slot = game.Hotbar.Find("slot3");
        var overlay = slot.Find("novaTint");
        // The overlay is expected directly after bg among the slot's children.
        Assert.Equal(slot.Find("bg").GetSiblingIndex() + 1, overlay.GetSiblingIndex());
        Assert.False(overlay.GetComponent<Image>().raycastTarget);
        // In Background mode the pixel at (34, 34) is opaque; the Glow test below expects the same
        // pixel clear.
        Assert.Equal(1f, overlay.GetComponent<Image>().sprite.texture.GetPixel(34, 34).a);

        // Unequipping slot 3 and dropping slot 6's item should each remove a mark.
        Run(game, "unequip 3", "drop 6", "wait 0.1");
        Assert.Contains("tint=off", game.Show(2));
        Assert.Contains("tint=off", game.Show(5));
    }

    [Fact]
    public void Marking_GlowDrawsARim_OffShowsNothing()
    {
        var game = Start("[General]\nMode = Glow\n");
        Run(game, "equip 1 Axe", "wait 0.1");
        var texture = game.Hotbar.Find("slot1").Find("novaTint").GetComponent<Image>().sprite.texture;
        Assert.Equal(0f, texture.GetPixel(34, 34).a);
        Assert.True(texture.GetPixel(4, 34).a > 0.9f);

        // A wait of 1 s is ten frames, long enough for the edit to be reloaded.
        EditSettings("Mode = Glow", "Mode = Off");
        Run(game, "wait 1");
        Assert.Contains("tint=off", game.Show(0));
    }

    [Fact]
    public void Reload_TakesAnEditWithinASecond_WithoutWritingTheFileBack()
    {
        var game = Start();
        Run(game, "equip 2 Axe", "wait 0.5");
        var edited = File.ReadAllText(ConfigPath).Replace("Color = #3C8CFF", "Color = #00FF00") + "# the user's own line\n";
        File.WriteAllText(ConfigPath, edited);
        Run(game, "wait 1");
        // Same opacity as before, so the alpha is still 0x99.
        Assert.Contains("tint=on #00FF0099", game.Show(1));
        // Equality shows that taking the edited value did not write the file back.
        Assert.Equal(edited, File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void FillFix_TurnsAnOccupiedUnequippedSlotsFillBackOn_OnlyWhenOn()
    {
        var game = Start();
        // The example's unequip switches the fill off as SeneaL UI does; with the fix on, the test
        // expects it back on after one frame.
        Run(game, "equip 4 Axe", "wait 0.1", "unequip 4", "wait 0.1");
        Assert.Equal("slot4 Axe held tint=off fill=on", game.Show(3));

        EditSettings("FixSeneaLFill = true", "FixSeneaLFill = false");
        // The wait of 1 s lets the edited setting reload before the sequence is repeated.
        Run(game, "wait 1", "equip 4 Axe", "wait 0.1", "unequip 4", "wait 0.1");
        Assert.Equal("slot4 Axe held tint=off fill=off", game.Show(3));
    }

    [Fact]
    public void DebugLog_LogsTheHotbar_AndEachChangeOfTheEquippedSetOnce()
    {
        var game = Start("[Debug]\nDebugLog = true\n");
        Run(game, "wait 0.5", "equip 1 Axe", "equip 3 Bow", "wait 1", "unequip 1", "wait 1");
        // Each line is expected exactly once: the hotbar found at the start, the empty set, both
        // items equipped in the same second, then slot 3 alone after the unequip.
        Assert.Equal(1, LogLines("HotbarTint: found Hotbar with 8 slots under Hotbar"));
        Assert.Equal(1, LogLines("HotbarTint equipped: none"));
        Assert.Equal(1, LogLines("HotbarTint equipped: slot1=(0,0):Axe slot3=(2,0):Bow"));
        Assert.Equal(1, LogLines("HotbarTint equipped: slot3=(2,0):Bow"));
    }

    [Fact]
    public void Errors_ResetTheCache_AndTheThirdInARowDisables()
    {
        var game = Start();
        Run(game, "equip 1 Axe", "wait 0.1");
        // An inventory without its item list throws on every read; a search comes every 2 s.
        game.Inventory.m_items = null;
        // Judging by the counts below, this first run of failures stops at error 2/3. The 2 s that
        // follow without errors end the run, so the later failures count from 1 again up to 3.
        Run(game, "wait 3");
        game.Inventory.m_items = new();
        Run(game, "wait 2");
        game.Inventory.m_items = null;
        Run(game, "wait 5");
        var log = _log.ToString();
        Assert.Equal(2, log.Split("HotbarTint: error 1/3, resetting the Hotbar cache").Length - 1);
        Assert.Equal(2, log.Split("HotbarTint: error 2/3").Length - 1);
        Assert.Equal(1, log.Split("HotbarTint disabled after 3 errors in a row").Length - 1);

        game.Inventory.m_items = new();
        // After disabling, a new equip is expected to stay unmarked.
        Run(game, "equip 1 Axe", "wait 3");
        Assert.Contains("tint=off", game.Show(0));
    }

    [Fact]
    public void Cleanup_DestroysOverlaysAndSpriteWithThePlugin()
    {
        var game = Start();
        Run(game, "equip 1 Axe", "equip 2 Bow", "wait 0.1");
        Assert.False(game.Command("quit"));
        Assert.Contains("overlays left: 0", _log.ToString());
        // The sprite and texture count only while alive, so empty arrays mean the plug-in
        // destroyed both.
        Assert.Empty(Resources.FindObjectsOfTypeAll<Sprite>());
        Assert.Empty(Resources.FindObjectsOfTypeAll<Texture2D>());
    }

    [Fact]
    public void Search_FindsSlotsThreeLevelsDeep_WarnsOnceWhenTheyStandDeeper()
    {
        var game = Start();
        // With the first hotbar inactive, the new one, whose slots sit four levels below it, is
        // the only candidate.
        game.Hotbar.gameObject.SetActive(false);
        var hotbar = new GameObject("Hotbar").transform;
        var level2 = new GameObject("a").transform;
        var level3 = new GameObject("b").transform;
        var level4 = new GameObject("c").transform;
        level2.SetParent(hotbar);
        level3.SetParent(level2);
        level4.SetParent(level3);
        for (var n = 1; n <= 8; n++)
        {
            ExampleGame.AddSlot(level4, n);
        }
        // Eight seconds span several searches, yet the warning is expected just once.
        Run(game, "equip 1 Axe", "wait 8");
        Assert.Equal(1, LogLines("HotbarTint: found SeneaL's Hotbar but no slot1..slot8 with a bg under it; the HUD layout may have changed."));
        Assert.Null(level4.Find("slot1").Find("novaTint"));

        // Moved up a level, the slots stand at the third and a later search finds them.
        level4.SetParent(level2);
        // One 2 s search interval is enough.
        Run(game, "wait 2");
        Assert.True(level4.Find("slot1").Find("novaTint").gameObject.activeInHierarchy);
    }

    [Fact]
    public void DestroyedSlot_RescansTheSameHotbarAtOnce()
    {
        var game = Start();
        Run(game, "equip 3 Axe", "wait 0.1");
        Object.Destroy(game.Hotbar.Find("slot3").gameObject);
        ExampleGame.AddSlot(game.Hotbar, 3);
        Run(game, "wait 0.1");
        Assert.Contains("tint=on", game.Show(2));
    }
}
