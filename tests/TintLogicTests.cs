using HotbarTint;
using System.Linq;
using Xunit;

namespace HotbarTint.Tests;

public class TintLogicTests
{
    [Fact]
    public void SlotColumn_TakesSlot1To8Only()
    {
        Assert.Equal(0, TintLogic.SlotColumn("slot1"));
        Assert.Equal(7, TintLogic.SlotColumn("slot8"));
        // A leading zero, a sign, a space, a capital letter, a missing number, another child's
        // name and null are all rejected.
        foreach (var name in new[] { "slot0", "slot9", "slot08", "slot+3", "slot 3", "Slot3", "slot", "bg", null })
        {
            Assert.Equal(-1, TintLogic.SlotColumn(name));
        }
    }

    [Fact]
    public void ParseMode_IgnoresCaseAndFallsBackToBackground()
    {
        Assert.Equal(TintMode.Glow, TintLogic.ParseMode(" GLOW "));
        Assert.Equal(TintMode.Off, TintLogic.ParseMode("off"));
        // An unknown word or null gives Background.
        Assert.Equal(TintMode.Background, TintLogic.ParseMode("sparkle"));
        Assert.Equal(TintMode.Background, TintLogic.ParseMode(null));
    }

    [Fact]
    public void ParseColor_ScalesAlphaByOpacity_AndFallsBackToDefault()
    {
        var c = TintLogic.ParseColor("#3C8CFF", 0.6f);
        // Six hex digits take alpha as FF, so alpha is 1 × 0.6; red is 0x3C / 255 ≈ 0.235.
        Assert.Equal((0x3C / 255f, 0x8C / 255f, 1f, 0.6f), (c.R, c.G, c.B, c.A));
        // With an alpha byte, 0x80 / 255 ≈ 0.502 is scaled by 0.5 to ≈ 0.251, compared to five
        // decimals.
        Assert.Equal(0x80 / 255f * 0.5f, TintLogic.ParseColor("FF000080", 0.5f).A, 5);
        // Opacity 7 is expected to give alpha 1, not 7.
        Assert.Equal(1f, TintLogic.ParseColor("#FF0000", 7f).A);
        // Five digits and non-hex digits both fall back to the default red channel, 0x3C.
        Assert.Equal(0x3C / 255f, TintLogic.ParseColor("#12345", 1f).R);
        Assert.Equal(0x3C / 255f, TintLogic.ParseColor("#GG0000", 1f).R);
    }

    [Fact]
    public void OnFrameError_DisablesAtTheThirdInARow()
    {
        Assert.Equal(ErrorAction.ResetCache, TintLogic.OnFrameError(1));
        Assert.Equal(ErrorAction.ResetCache, TintLogic.OnFrameError(2));
        // Only the third error in a row disables; the first two reset the cache.
        Assert.Equal(ErrorAction.Disable, TintLogic.OnFrameError(3));
    }

    [Fact]
    public void MarkAndRestoreFill_NeedAnItem()
    {
        Assert.True(TintLogic.ShouldMark(true, true));
        Assert.False(TintLogic.ShouldMark(true, false));
        Assert.False(TintLogic.ShouldMark(false, true));
        // Of the sets tried, only two trues followed by two falses gives true; flipping any one
        // argument gives false.
        Assert.True(TintLogic.ShouldRestoreFill(true, true, false, false));
        Assert.False(TintLogic.ShouldRestoreFill(false, true, false, false));
        Assert.False(TintLogic.ShouldRestoreFill(true, false, false, false));
        Assert.False(TintLogic.ShouldRestoreFill(true, true, true, false));
        Assert.False(TintLogic.ShouldRestoreFill(true, true, false, true));
    }

    [Fact]
    public void BuildMask_FillsBackground_RimsGlow_LeavesOffEmpty()
    {
        const int n = TintLogic.MaskSize;
        // The mask is row-major with side n, so (x, y) is at y × n + x.
        float At(float[] mask, int x, int y) => mask[y * n + x];

        var background = TintLogic.BuildMask(TintMode.Background, 3);
        Assert.Equal(1f, At(background, n / 2, n / 2));
        Assert.Equal(0f, At(background, 7, 7));
        // Opaque at the centre but clear at (7, 7) and at x = 2 on the middle row.
        Assert.Equal(0f, At(background, 2, n / 2));

        var glow = TintLogic.BuildMask(TintMode.Glow, 3);
        Assert.Equal(0f, At(glow, n / 2, n / 2));
        Assert.True(At(glow, 4, n / 2) > 0.9f);
        // The glow is clear at the centre, bright at x = 4 and clear again at x = 1.
        Assert.Equal(0f, At(glow, 1, n / 2));

        Assert.All(TintLogic.BuildMask(TintMode.Off, 3), a => Assert.Equal(0f, a));
        // Equal masks for 6 and 60, and for 1 and −2, show that the width is limited to a range.
        Assert.Equal(TintLogic.BuildMask(TintMode.Glow, 6), TintLogic.BuildMask(TintMode.Glow, 60));
        Assert.Equal(TintLogic.BuildMask(TintMode.Glow, 1), TintLogic.BuildMask(TintMode.Glow, -2));
    }
}
