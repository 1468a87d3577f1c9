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
        mag.transform.rotation = Host.Socket.transform.rotation;
        Host.Left.transform.position = mag.grip.targetTransform.position;
        Host.Grab(Host.Left, mag.grip);
        var rb = mag.GetComponent<Rigidbody>();
        Transform well = Host.Socket.transform;
        Vector3 axisIn = -well.right;
        Vector3 plugOff = mag.magazinePlug.transform.position - mag.transform.position;
        int loaded = Stats.Loaded;

        Host.Carry(Host.Left, rb, well.position - axisIn * 0.1f - plugOff, 20);
        Host.Carry(Host.Left, rb, well.position + axisIn * 0.08f - plugOff, 15);
        Assert.True(mag.isMagazineInserted);
        Assert.Equal(loaded + 1, Stats.Loaded);

        Host.Socket.EjectMagazine();
        Host.Frame();
        Assert.True(Rails.IsRailed(mag.magazinePlug));
        Host.Carry(Host.Left, rb, well.position - axisIn * 0.2f, 30);
        Assert.False(Rails.IsRailed(mag.magazinePlug));
        Assert.False(mag.isMagazineInserted);
    }
}
