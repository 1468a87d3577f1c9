using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using MagSlide;
using MelonLoader;
using UnityEngine;
using Xunit;

/// <summary>The mod started once, the way the example's host starts it.</summary>
public sealed class Started
{
    public Started()
    {
        Host.Load();
        Host.BuildScene();
        Hooking.RaiseLevelLoaded(new LevelInfo { title = "Test" });
        for (int i = 0; i < 5; i++) Host.Frame();
    }
}

public class ModTests : IClassFixture<Started>
{
    [Fact]
    public void StartLoadsSettingsMenuAndHooks()
    {
        Assert.Contains(MelonLogger.Lines, l => l.Contains("MagSlidePrivate 1.0.0 loaded."));
        Assert.Contains(MelonLogger.Lines, l => l.Contains("settings: "));
        Assert.NotNull(Page.Root.Find<Page>("Mag Slide"));
        Assert.True(Hooks.CaptureHooksOk);
        Assert.Empty(Hooks.Broken);
        Assert.True(SwapGuard.Installed);
    }

    [Fact]
    public void HeldMagSlidesInClicksAndComesBackOut()
    {
        Prefs.Stuck.Value = false;
        Host.Grab(Host.Right, Host.Gun.triggerGrip);
        var mag = Host.Mags[1];
        int loaded = Stats.Loaded;

        Host.PushIn(Host.Left, mag);
        Assert.True(mag.isMagazineInserted);
        Assert.Equal(loaded + 1, Stats.Loaded);

        Host.Socket.EjectMagazine();
        Host.Frame();
        Assert.True(Rails.IsRailed(mag.magazinePlug));
        Host.PullOut(Host.Left, mag, 30);
        Assert.False(Rails.IsRailed(mag.magazinePlug));
        Assert.False(mag.isMagazineInserted);
    }
}
