/*
 * Tests the mag mod inside a simulated host scene. The Started fixture clears saved preferences,
 * loads the mod, builds the scene, raises a level load and runs five frames, once for the whole
 * class. Most tests call Fresh first, which empties the well, frees both hands, raises the level
 * load again, lays out the mags and puts the gun in the right hand, so each test begins from the
 * same state. Tests then drive hands and mags through Host calls and frames and check Stats
 * counters, rail state, the well's kept hand, log lines, notifications and menu values. Several
 * tests put shared settings, parenting, gun rotation or registered mods back in finally blocks.
 */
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
    /// <summary>
    /// Through IClassFixture this runs once before the first test. Deleting the preferences file
    /// first makes Load see a first start with no saved values.
    /// </summary>
    public Started()
    {
        // A first start: no settings saved yet.
        System.IO.File.Delete(MelonPreferences.FilePath);
        Host.Load();
        Host.BuildScene();
        Hooking.RaiseLevelLoaded(new LevelInfo { title = "Test" });
        // Five frames after the level load let per-frame work run before any test looks at the
        // scene.
        for (int i = 0; i < 5; i++) Host.Frame();
    }
}

/// <summary>
/// All tests share one Started scene and xUnit does not fix their order, so tests begin with Fresh
/// or restore what they change.
/// </summary>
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

    /// <summary>Back to the start: the well emptied, both hands open, the mags set down again
    /// and the gun in the right hand.</summary>
    static void Fresh()
    {
        // Mag Slide off while the scene is put back, so nothing is caught, railed or kept
        // meanwhile; then the level is loaded again, with no palm left over.
        Prefs.Slide.Value = false;
        // This frame lets the mod see the slide switched off before the well is emptied and the
        // hands are opened.
        Host.Frame();
        // Ejecting only when a plug is locked keeps an empty well from being ejected.
        if (Host.Socket.LockedPlug != null) Host.Socket.EjectMagazine();
        Host.LetGo(Host.Left);
        Host.LetGo(Host.Right);
        Prefs.Slide.Value = true;
        // Loading the level again drops per-level state such as wells, rails and kept hands.
        // LevelChangeClearsTheWellsAndFindsThemAgain shows that a load replaces the Well.
        Hooking.RaiseLevelLoaded(new LevelInfo { title = "Test" });
        // The left hand is let go a second time after the load, so no palm is left over.
        Host.LetGo(Host.Left);
        for (int i = 0; i < Host.Mags.Length; i++)
        {
            // The mags are laid in a row 0.2 apart along z: mag 0 at z 0.4, mag 1 at 0.6, mag 2 at
            // 0.8, all at x −0.3 and y 1.
            Host.Mags[i].transform.position = new Vector3(-0.3f, 1f, 0.4f + 0.2f * i);
            Host.Mags[i].GetComponent<Rigidbody>().velocity = Vector3.zero;
        }
        // Thirty frames let the mags settle and the mod catch up before the gun is taken.
        for (int i = 0; i < 30; i++) Host.Frame();
        // The gun goes in the right hand by its trigger grip, so the left hand is free for mags.
        Host.Grab(Host.Right, Host.Gun.triggerGrip);
        Host.Frame();
    }

    /// <summary>
    /// Looked up on each use because a level load can swap in a new Well for the same socket.
    /// </summary>
    static Well Well => Wells.Get(Host.Socket);

    [Fact]
    public void HeldMagIsCaughtSlidesInAndClicksIn()
    {
        Fresh();
        // The counters are shared across tests, so the test reads them first and asserts on the
        // change rather than on absolute values.
        int loaded = Stats.Loaded, catches = Stats.Catches;
        Host.PushIn(Host.Left, Host.Mags[1]);
        Assert.True(Host.Mags[1].isMagazineInserted);
        Assert.Equal(catches + 1, Stats.Catches);
        Assert.Equal(loaded + 1, Stats.Loaded);
    }

    [Fact]
    public void EjectedMagRidesTheRailAndComesOutWhenPulled()
    {
        Fresh();
        var mag = Host.Mags[1];
        Host.PushIn(Host.Left, mag);
        Host.Socket.EjectMagazine();
        Host.Frame();
        Assert.True(Rails.IsRailed(mag.magazinePlug));
        Host.Grab(Host.Left, mag.grip);
        Host.PullOut(Host.Left, mag, 30);
        Assert.False(Rails.IsRailed(mag.magazinePlug));
        Assert.False(mag.isMagazineInserted);
    }

    [Fact]
    public void KeptHandLetsGoAndIsHealed()
    {
        Fresh();
        Host.PushIn(Host.Left, Host.Mags[2]);
        // After 40 frames with the mag in, the left hand is the well's kept hand and its body has
        // collisions off.
        for (int i = 0; i < 40; i++) Host.Frame();
        Assert.Equal(Host.Left.Pointer, Well.KeptHand);
        Assert.False(Host.Left.rb.detectCollisions);

        Host.LetGo(Host.Left);
        for (int i = 0; i < 40; i++) Host.Frame();
        // Once the hand lets go and 40 frames pass, KeptHand goes back to IntPtr.Zero and
        // collisions come back on.
        Assert.Equal(System.IntPtr.Zero, Well.KeptHand);
        Assert.True(Host.Left.rb.detectCollisions);
    }

    [Fact]
    public void KeptHandIsHandedTheEjectedMag()
    {
        Fresh();
        var mag = Host.Mags[2];
        Host.PushIn(Host.Left, mag);
        for (int i = 0; i < 40; i++) Host.Frame();
        Assert.Equal(Host.Left.Pointer, Well.KeptHand);
        Host.Socket.EjectMagazine();
        Host.Frame();
        Assert.False(mag.isMagazineInserted);
        // The eject puts the mag straight into the kept hand, not onto the rail.
        Assert.Same(mag.grip.gameObject, Host.Left.m_CurrentAttachedGO);
    }

    [Fact]
    public void FixStuckHandsPutsHandBodiesBackOn()
    {
        Fresh();
        Host.PushIn(Host.Left, Host.Mags[0]);
        // The hand is checked right after the push, while its collisions are still off, so the
        // button has something to fix.
        Assert.False(Host.Left.rb.detectCollisions);
        // The button sits under Mag Slide > Advanced > Tools.
        var tools = Page.Root.Find<Page>("Mag Slide").Find<Page>("Advanced").Find<Page>("Tools");
        tools.Find<FunctionElement>("Fix Stuck Hands").Press();
        Assert.True(Host.Left.rb.detectCollisions);
        Assert.Equal(System.IntPtr.Zero, Well.KeptHand);
        Assert.Contains(BoneLib.Notifications.Notifier.Sent, n => n.Message.Text.StartsWith("Fixed."));
    }

    [Fact]
    public void LoadedMagStaysInForASlowMagAndSwapsForASlam()
    {
        Fresh();
        Host.PushIn(Host.Left, Host.Mags[0]);
        Host.LetGo(Host.Left);
        int guarded = Stats.SwapsGuarded;

        Host.BringTo(Host.Left, Host.Mags[1], 40);
        Assert.True(Host.Mags[0].isMagazineInserted);
        Assert.False(Host.Mags[1].isMagazineInserted);
        Assert.Equal(guarded + 1, Stats.SwapsGuarded);

        Host.BringTo(Host.Left, Host.Mags[1], 2);
        Assert.False(Host.Mags[0].isMagazineInserted);
        Assert.True(Host.Mags[1].isMagazineInserted);
    }

    [Fact]
    public void ForcePulledMagIsNotCaughtJustAfterItLands()
    {
        Fresh();
        var mag = Host.Mags[2];
        Transform well = Host.Socket.transform;
        mag.transform.rotation = well.rotation;
        // The hand is placed so that the pulled mag's plug ends up 1 cm along the well's right of
        // the well itself. Subtracting the plug's offset from the mag's root does this.
        Host.Left.transform.position = well.position + well.right * 0.01f - (mag.magazinePlug.transform.position - mag.transform.position);
        Host.Left.farHoveringReciever = mag.grip;
        Host.Frame();
        mag.grip.GetComponent<Il2CppSLZ.Marrow.ForcePullGrip>().Pull(Host.Left);
        for (int i = 0; i < 12; i++) Host.Frame();
        // Twelve frames after the pull the mag is still not caught. Twelve more and it is railed,
        // so catching is held back only for a short while after landing.
        Assert.False(Rails.IsRailed(mag.magazinePlug));
        for (int i = 0; i < 12; i++) Host.Frame();
        Assert.True(Rails.IsRailed(mag.magazinePlug));
    }

    [Fact]
    public void SpareTouchedToTheHeldMagIsPalmedAndHandedOff()
    {
        Fresh();
        var main = Host.Mags[0];
        var spare = Host.Mags[1];
        int palmed = Stats.Palmed, handOffs = Stats.PalmHandOffs;
        Host.Left.transform.position = main.grip.targetTransform.position;
        Host.Grab(Host.Left, main.grip);
        // The held mag is carried over 20 steps to 4 cm along z from the spare, so the two touch.
        Host.Carry(Host.Left, main.GetComponent<Rigidbody>(), spare.transform.position + new Vector3(0, 0, 0.04f), 20);
        for (int i = 0; i < 20; i++) Host.Frame();
        Assert.Equal(palmed + 1, Stats.Palmed);

        Host.PushIn(Host.Left, main);
        // The hand sinks 1 cm a frame for 20 frames, 20 cm in all. The 100 frames after that give
        // the hand-off time to happen.
        for (int i = 0; i < 20; i++) { Host.Left.transform.position += new Vector3(0, -0.01f, 0); Host.Frame(); }
        for (int i = 0; i < 100; i++) Host.Frame();
        Assert.Equal(handOffs + 1, Stats.PalmHandOffs);
        Assert.Same(spare.grip.gameObject, Host.Left.m_CurrentAttachedGO);
    }

    [Fact]
    public void TouchThatCannotPalmIsToldInLastPalmDetails()
    {
        Fresh();
        var main = Host.Mags[0];
        var holstered = Host.Mags[1];
        // A Rigidbody holster as the spare's parent is the case that keeps the touch from palming,
        // and the report names it.
        var holster = new GameObject("Holster");
        holster.AddComponent<Rigidbody>();
        holstered.transform.SetParent(holster.transform);
        try
        {
            Host.Left.transform.position = main.grip.targetTransform.position;
            Host.Grab(Host.Left, main.grip);
            Host.Carry(Host.Left, main.GetComponent<Rigidbody>(), holstered.transform.position + new Vector3(0, 0, 0.04f), 20);
            // LastReport is checked right after the carry, with no extra frames.
            Assert.Contains("Last touch that did not palm: Holster: it is in a holster", Palms.LastReport());
        }
        finally { holstered.transform.SetParent(null); }
    }

    [Fact]
    public void PouchIsAskedOnceTheMagHasDwelledBottomIn()
    {
        Fresh();
        var main = Host.Mags[0];
        main.transform.rotation = Quaternion.identity;
        Host.Left.transform.position = main.grip.targetTransform.position;
        Host.Grab(Host.Left, main.grip);
        // A pouch with no mag ready, at the mag's bottom (against its plug's +X): each ask is
        // refused and logged.
        var pouch = new GameObject("Pouch").AddComponent<Il2CppSLZ.Marrow.InventoryAmmoReceiver>();
        // The pouch sits 6 cm along the plug's −X from the mag, below its bottom.
        pouch.transform.position = main.transform.position - main.magazinePlug.transform.right * 0.06f;
        try
        {
            int asked() => MelonLogger.Lines.Count(l => l.Contains("could not palm a mag from the pouch"));
            int before = asked();
            // Ten frames are too short a dwell to ask. After 40 more the pouch is asked exactly
            // once, counted by its log line.
            for (int i = 0; i < 10; i++) Host.Frame();
            Assert.Equal(before, asked());
            for (int i = 0; i < 40; i++) Host.Frame();
            Assert.Equal(before + 1, asked());
        }
        finally { pouch.gameObject.SetActive(false); }
    }

    /// <summary>What a restart does to the settings: the file read again into fresh entries.</summary>
    static void Restart()
    {
        // Unload then Init makes fresh entries that read the file again, as a restart would.
        MelonPreferences.Unload();
        Prefs.Init();
    }

    static Page MagSlidePage => Page.Root.Find<Page>("Mag Slide");

    static Page MenuPage(string name) => MagSlidePage.Find<Page>(name);

    [Fact]
    public void PoseButtonCyclesTheSpareMagPosesAndIsSaved()
    {
        var palm = MenuPage("Mag Palming");
        var names = new System.Collections.Generic.List<string>();
        // Four presses with no Fresh: the first three names are distinct and the fourth equals the
        // first, so the button cycles through three poses.
        for (int i = 0; i < 4; i++)
        {
            var button = palm.Elements.OfType<FunctionElement>().First(e => e.ElementName.StartsWith("Spare Mag Pose: "));
            button.Press();
            names.Add(button.ElementName);
        }
        Assert.Equal(3, names.Take(3).Distinct().Count());
        Assert.Equal(names[0], names[3]);
        Assert.Contains("Spare Mag Pose: V Grip", names);
        PalmStyle saved = PalmStyles.Current;
        Restart();
        // The saved pose is checked to differ from COD, so a reload that fell back to COD would
        // not pass.
        Assert.NotEqual(PalmStyle.COD, saved);
        Assert.Equal(saved, PalmStyles.Current);
    }

    [Fact]
    public void MenuSettingIsSavedAndReadBackAfterARestart()
    {
        var range = MagSlidePage.Find<FloatElement>("Catch Range (mm)");
        float was = range.Value;
        // Switching between 40 and 45 makes sure the value really changes, whatever it was.
        range.Change(was == 40f ? 45f : 40f);
        float set = range.Value;
        Restart();
        // The menu shows millimetres and the setting holds metres: 45 mm reads back as 0.045,
        // compared to 4 decimal places.
        Assert.Equal(set / 1000f, Prefs.Catch.Value, 4);
        // The old value goes back after the check, not in a finally block.
        range.Change(was);
    }

    [Fact]
    public void ResetSettingsAsksFirstThenPutsBackTheDefaults()
    {
        var range = MagSlidePage.Find<FloatElement>("Catch Range (mm)");
        // 20 mm above the default, so the reset has something to undo.
        range.Change(Prefs.CatchDef * 1000f + 20f);
        MenuPage("Advanced").Find<Page>("Tools").Find<FunctionElement>("Reset Settings").Press();
        // Pressing Reset only asks. Nothing changes until Menu.Answer(true) confirms.
        Assert.NotEqual(Prefs.CatchDef, Prefs.Catch.Value);
        BoneLib.BoneMenu.Menu.Answer(true);
        Assert.Equal(Prefs.CatchDef, Prefs.Catch.Value);
        // The menu element then shows the default rounded to whole millimetres.
        Assert.Equal(Mathf.Round(Prefs.CatchDef * 1000f), range.Value);
    }

    [Fact]
    public void SwitchingOffLetsTheCaughtMagGoAndGivesTheWellBack()
    {
        Fresh();
        var mag = Host.Mags[1];
        Host.BringTo(Host.Left, mag, 20);
        Assert.True(Rails.IsRailed(mag.magazinePlug));
        var toggle = MagSlidePage.Find<BoolElement>("Mag Slide");
        // Toggling in the menu goes through the same path a player would use. The finally toggles
        // back and runs a frame to restore the shared scene.
        toggle.Toggle();
        try
        {
            Host.Frame();
            Assert.False(Rails.IsRailed(mag.magazinePlug));
            Assert.Null(mag.GetComponent<ConfigurableJoint>());
            // Besides the rail and joint going, the socket's SphereCollider radius is checked to
            // be 0.15.
            Assert.Equal(0.15f, Host.Socket.GetComponent<SphereCollider>().radius);
        }
        finally { toggle.Toggle(); Host.Frame(); }
    }

    [Fact]
    public void LevelChangeClearsTheWellsAndFindsThemAgain()
    {
        Fresh();
        Host.BringTo(Host.Left, Host.Mags[1], 20);
        Well before = Well;
        Assert.NotNull(before.Rail);
        // A level load with a different title must build a new Well and drop the rail.
        Hooking.RaiseLevelLoaded(new LevelInfo { title = "Next" });
        Assert.NotSame(before, Well);
        Assert.NotNull(Well);
        Assert.False(Rails.IsRailed(Host.Mags[1].magazinePlug));
    }

    sealed class OldCopy : MelonMod { }

    [Fact]
    public void AnotherCopyIsWarnedAboutAtTheLevelChange()
    {
        var copy = new OldCopy();
        // A second mod registered as MagSlide_old stands for another copy. Removing it in finally
        // keeps later level loads from warning again.
        copy.Register(new MelonInfoAttribute(typeof(OldCopy), "MagSlide_old", "0.9"), typeof(OldCopy).Assembly);
        try
        {
            Hooking.RaiseLevelLoaded(new LevelInfo { title = "Next" });
            Assert.Contains(BoneLib.Notifications.Notifier.Sent, n => n.Message.Text.StartsWith("Another copy of this mod is loaded"));
        }
        finally { MelonBase.RegisteredMelons.Remove(copy); }
    }

    [Fact]
    public void GunIsSortedIntoItsKindByName()
    {
        // OfWell returns the kind and gives out the name it matched and a note on how it was
        // sorted.
        Assert.Equal(GunKind.Pistol, GunTypes.OfWell(Well, Host.Mags[0], out string name, out string how));
        Assert.Equal("Pistol", name);
        Assert.Contains("name", how);
    }

    [Fact]
    public void StuckMagIsPushedThroughByTheHoldingHand()
    {
        Fresh();
        float chance = Prefs.StuckChance.Value;
        // A chance of 1 makes every push stick. The old chance comes back in finally.
        Prefs.StuckChance.Value = 1f;
        int stuck = Stats.Stuck, through = Stats.StuckThrough;
        try { Host.PushIn(Host.Left, Host.Mags[1]); }
        finally { Prefs.StuckChance.Value = chance; }
        Assert.Equal(stuck + 1, Stats.Stuck);
        Assert.Equal(through + 1, Stats.StuckThrough);
        Assert.True(Host.Mags[1].isMagazineInserted);
    }

    [Fact]
    public void OnOpenHandAStuckMagPassesOnlyWhenLetGoAndSlappedIn()
    {
        Fresh();
        var mag = Host.Mags[1];
        float chance = Prefs.StuckChance.Value;
        Prefs.StuckChance.Value = 1f;
        // OpenHand is restored to Either in finally.
        Prefs.StuckWayKey.Value = "OpenHand";
        try
        {
            Host.PushIn(Host.Left, mag);
            Assert.False(mag.isMagazineInserted);
            Host.LetGo(Host.Left);
            // The mag is drawn 3 cm out along the well's right for one frame and then put back in,
            // a slap done with the hand already open.
            Vector3 inward = -Host.Socket.transform.right * 0.03f;
            mag.transform.position -= inward;
            Host.Frame();
            mag.transform.position += inward;
            for (int i = 0; i < 5; i++) Host.Frame();
            Assert.True(mag.isMagazineInserted);
        }
        finally { Prefs.StuckChance.Value = chance; Prefs.StuckWayKey.Value = "Either"; }
    }

    [Fact]
    public void WithMagSlideOffTheEjectIsLeftToTheGame()
    {
        Fresh();
        var mag = Host.Mags[0];
        Host.PushIn(Host.Left, mag);
        Host.LetGo(Host.Left);
        var toggle = MagSlidePage.Find<BoolElement>("Mag Slide");
        toggle.Toggle();
        try
        {
            Host.Frame();
            Host.Socket.EjectMagazine();
            Host.Frame();
            Assert.False(Rails.IsRailed(mag.magazinePlug));
        }
        finally { toggle.Toggle(); Host.Frame(); }
    }

    [Fact]
    public void MagWithItsOwnSlideIsLeftToIt()
    {
        Fresh();
        var mag = Host.Mags[2];
        // A child named slide_system marks the mag as having its own slide. The finally renames it
        // and clears the level's built-ins, so the mark does not carry over.
        var part = new GameObject("slide_system");
        part.transform.SetParent(mag.transform);
        try
        {
            Host.BringTo(Host.Left, mag, 20);
            Assert.False(Rails.IsRailed(mag.magazinePlug));
        }
        finally { part.name = "gone"; Builtins.ClearLevel(); }
    }

    [Fact]
    public void ShellHeldToALoadingPortSlidesAndClicksIn()
    {
        Fresh();
        // The pistol's well made a loading port with an empty tube.
        var tube = new Il2CppSLZ.Marrow.Data.MagazineData { name = "Tube", platform = "9mm", rounds = 6 };
        // A gun with an internal magazine and empty state, followed by a level load, makes the
        // well rebuild as a loading port.
        Host.Gun.internalMagazine = tube;
        Host.Gun.MagazineState = new Il2CppSLZ.Marrow.MagazineState { magazineData = tube };
        Hooking.RaiseLevelLoaded(new LevelInfo { title = "Shotgun" });
        int shells = Stats.Shells;
        try
        {
            var shell = Host.Mags[1];
            Host.PushIn(Host.Left, shell, shell: true);
            Assert.Equal(shells + 1, Stats.Shells);
            Assert.Equal(shell.magazinePlug, Host.Socket.LockedPlug);
        }
        finally
        {
            Host.Gun.internalMagazine = null;
            Host.Gun.MagazineState = null;
            // The finally clears the tube and loads the Test level again so later tests get a
            // normal magazine well.
            Hooking.RaiseLevelLoaded(new LevelInfo { title = "Test" });
        }
    }

    [Fact]
    public void EjectedMagFromASidewaysWellLosesItsPush()
    {
        // The gun is rolled −90° about z before Fresh, so the scene is built with the well lying
        // sideways.
        Host.Gun.transform.rotation = Quaternion.Euler(0f, 0f, -90f);
        try
        {
            Fresh();
            var mag = Host.Mags[0];
            Host.PushIn(Host.Left, mag);
            Host.LetGo(Host.Left);
            int drops = Stats.GentleDrops;
            // The game's eject throws the mag out of the well.
            var rb = mag.GetComponent<Rigidbody>();
            // The throw is 3 m/s along the well's right. The mod counts one gentle drop and zeroes
            // the velocity.
            rb.velocity = Host.Socket.transform.right * 3f;
            Host.Socket.EjectMagazine();
            Assert.Equal(drops + 1, Stats.GentleDrops);
            Assert.Equal(Vector3.zero, rb.velocity);
        }
        finally { Host.Gun.transform.rotation = Quaternion.identity; }
    }

    [Fact]
    public void RailHandThatLetsGoPartWayGetsItsCollisionsBack()
    {
        Fresh();
        var mag = Host.Mags[1];
        Transform well = Host.Socket.transform;
        Host.BringTo(Host.Left, mag, 20);
        Vector3 plugOff = mag.magazinePlug.transform.position - mag.transform.position;
        // Carrying the mag so its plug sits 2 cm back from the well, over 5 steps, leaves it
        // partway along the rail with the hand's collisions off.
        Host.Carry(Host.Left, mag.GetComponent<Rigidbody>(), well.position - well.right * 0.02f - plugOff, 5);
        Assert.False(Host.Left.rb.detectCollisions);
        Host.LetGo(Host.Left);
        for (int i = 0; i < 20; i++) Host.Frame();
        Assert.True(Rails.IsRailed(mag.magazinePlug));
        // After letting go and 20 frames the mag stays railed, and the hand gets its collisions
        // back.
        Assert.True(Host.Left.rb.detectCollisions);
    }

    [Fact]
    public void ForcePullTakesAMagOffTheRail()
    {
        Fresh();
        var mag = Host.Mags[1];
        Host.BringTo(Host.Left, mag, 20);
        Host.LetGo(Host.Left);
        // The hand is set half a metre along −x from the socket, so the pull draws the mag off the
        // rail from a distance.
        Host.Left.transform.position = Host.Socket.transform.position + new Vector3(-0.5f, 0f, 0f);
        mag.grip.GetComponent<Il2CppSLZ.Marrow.ForcePullGrip>().Pull(Host.Left);
        for (int i = 0; i < 20; i++) Host.Frame();
        Assert.False(Rails.IsRailed(mag.magazinePlug));
        Assert.False(mag.isMagazineInserted);
    }
}
