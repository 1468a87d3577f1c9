/*
 * The MelonLoader entry point wires the mod's parts together and drives them from Unity's update
 * callbacks. Startup sets up logging, settings, the menu and hooks, runs the first sweeps and
 * subscribes to level loads. Each physics step ticks every mag in a snapshot of wells and then
 * resolves bids once. Each frame sweeps for new guns and mags on an adaptive timer, and late
 * update draws locked mags. Turning the setting off restores borrowed state once, on the on-to-off
 * edge, while level changes and exit clear or hand back state before starting over.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using UnityEngine;

[assembly: MelonInfo(typeof(MagSlide.Mod), MagSlide.Mod.Title, MagSlide.Mod.Version)]

namespace MagSlide;

public class Mod : MelonMod
{
    internal const string Title = "MagSlidePrivate";
    internal const string Version = "1.0.0";
    internal const string MenuName = "Mag Slide";
    internal const string ShownVersion = "1.0";

    // Set when another melon with our name is loaded: the log line fires once,
    // and again only when the set changes.
    internal static string OtherCopies;

    // How often to check for new or destroyed mags.  Once the setup has found
    // at least one awake mag: 90 s with the fast pool hook working, 20 s
    // without it.  Until then: 3 s.
    const float SweepFast = 3f;
    const float SweepSlow = 20f;
    const float SweepRare = 90f;
    static float _sweepAccum;
    static bool _wasOn;
    static bool _hookNotice;
    static bool _warmed;    // the ahead of time pass has run

    public override void OnInitializeMelon()
    {
        L.I = LoggerInstance;      // must be first: Prefs.Init logs
        Prefs.Init();
        Menu.Build();
        Hooks.Install();
        Wells.Sweep();             // finds mags already present at startup
        Grips.MaybeSweep(0f, true);

        // The level argument is discarded, and OnLevelChange is static, so it reaches this
        // instance through Melon<Mod>.Instance.
        Hooking.OnLevelLoaded += _ => OnLevelChange();
        // Seeded from the setting so the load message can say whether the slide starts switched
        // off.
        _wasOn = Prefs.Slide.Value;
        L.M(Title + " " + Version + " loaded."
            + (_wasOn ? "" : " (switched off in the menu)")
            + (Prefs.Guard.Value ? " Loaded Mag Stays In is on." : ""));
        L.M("settings: " + Prefs.Summary());
        FindOtherCopies();
    }

    /// <summary>Looks for another melon with our name in MelonBase.RegisteredMelons.</summary>
    private void FindOtherCopies()
    {
        try
        {
            List<string> names = new List<string>();
            List<string> where = new List<string>();
            foreach (MelonBase m in MelonBase.RegisteredMelons)
            {
                // Skips null entries, this melon itself and entries without a name, so a lone copy
                // never warns about itself.
                if (m == null || m == this || m.Info == null || m.Info.Name == null) continue;
                // A case-insensitive prefix match, so a renamed "magslide_old" counts as a copy
                // too.
                if (!m.Info.Name.StartsWith("MagSlide", StringComparison.OrdinalIgnoreCase)) continue;
                string loc = "?";
                // Each lookup has its own try, so a melon whose location can't be read is still
                // counted, as "?".
                try { loc = m.MelonAssembly.Location; } catch { }
                string file = null;
                try { file = System.IO.Path.GetFileName(loc); } catch { }
                where.Add(loc);
                // names keeps bare file names for the menu notice and the compare, while where
                // keeps full locations for the log.
                names.Add(string.IsNullOrEmpty(file) ? "?" : file);
            }
            if (names.Count == 0) return;
            string set = string.Join(", ", names);
            // Runs at startup and on every level change, but the warning is logged again only when
            // the set of file names differs from the last one found.
            if (set == OtherCopies) return;        // already known and already told
            OtherCopies = set;
            L.W("ANOTHER COPY IS LOADED: " + string.Join(", ", where)
                + ". This is " + Title + " " + Version + " at " + MelonAssembly.Location + ". "
                + "Two copies fight over every gun and hand. Delete all but one.");
        }
        catch (Exception ex) { L.T("could not check for other copies: " + ex.Message); }
    }

    /// <summary>Asks the runtime to prepare every one of our methods once, at a
    /// level load, so the cost is paid while the screen is black instead of in
    /// the first second of play.  Runs once per session; a failure to prepare
    /// one method is ignored.</summary>
    static void Warm()
    {
        if (_warmed) return;       // one pass is all there is
        _warmed = true;
        int n = 0;
        try
        {
            // DeclaredOnly means each method is prepared through its declaring type and not again
            // through every subclass.
            BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic
                             | BindingFlags.Instance | BindingFlags.Static;
            foreach (Type t in typeof(Mod).Assembly.GetTypes())
            {
                // Open generic types and methods can't be prepared without type arguments, and
                // abstract methods have no body to prepare.
                if (t.ContainsGenericParameters) continue;
                foreach (MethodInfo m in t.GetMethods(all))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    try { RuntimeHelpers.PrepareMethod(m.MethodHandle); ++n; } catch { }
                }
            }
        }
        catch { }
        // n counts only successful preparations, and the line is logged even if GetTypes threw
        // part way.
        L.T("warmed up " + n + " methods");
    }

    public override void OnDeinitializeMelon()
    {
        // Each step has its own try, so a failed report can't stop held objects and mags from
        // being handed back.
        try { Stats.Report("at exit"); } catch { }
        try { Palms.DropAll("exit"); } catch { }
        try { Wells.RestoreAll(); } catch { }
    }

    public override void OnFixedUpdate()
    {
        // A missing setting counts as off.
        bool on = Prefs.Slide != null && Prefs.Slide.Value;
        // Acts only on the edge from on to off, so the restore runs once per switch and not every
        // tick.
        if (_wasOn && !on)
        {
            Stats.Report("before it was switched off");
            Wells.RestoreAll();       // give every mag's shared things back
            Rails.Reset();
        }
        _wasOn = on;
        // Palms.Tick still runs while switched off.
        if (!on) { Palms.Tick(); return; }
        // Runs on every tick that is on, while DrawLocked runs in OnLateUpdate only when
        // VisualLock is also on.
        Rails.UndrawLocked();
        Perf.Begin();
        Palms.Tick();
        int nPasses = 0;
        Grips.Tidy();
        Rails.BeginTick();
        // Hand census, only while a regrab is pending.
        if (Wells.RegrabWatching) Grips.WatchHands(Rails.Now);
        // Cleared in the finally block, so an exception anywhere in the pass can't leave it set.
        Rails.InTick = true;
        try
        {
            Well[] pass = Wells.Snapshot();
            // Counts every well in the snapshot, including those skipped below for a destroyed
            // socket.
            nPasses = pass.Length;
            for (int i = 0; i < pass.Length; ++i)
            {
                Well w = pass[i];
                if (w.Socket == null)
                {
                    // The socket was destroyed; release its rail if it has one.
                    if (w.Rail != null)
                    {
                        try { Rails.Release(w, "socket destroyed", 0f); }
                        catch { /* a failed release must not cost the whole pass */ }
                    }
                    Wells.MarkDirty();
                    continue;                     // skip this one mag, keep the rest
                }
                try
                {
                    Geom.Ensure(w);
                    Wells.ManageTrigger(w);
                    Rails.Tick(w);
                    // A success resets the count, so fault, success, fault leaves Faults at one,
                    // not two.
                    if (w.Faults != 0) w.Faults = 0;      // only faults in a row disable a mag
                }
                catch (Exception ex)
                {
                    Wells.NoteFault(w);
                    if (L.Tracing) L.W("well tick failed: " + ex.Message);
                }
            }
            // Runs once after every well has ticked; an exception outside the per-well catch skips
            // it for this tick.
            Rails.ResolveBids();
        }
        catch (Exception ex) { L.W("rail step failed: " + ex.Message); }
        finally { Rails.InTick = false; Perf.End(nPasses); }  // a quiet tick still overwrites its sample
    }

    public override void OnLateUpdate()
    {
        try { Rails.ShellLate(); } catch { }
        if (Prefs.Slide != null && Prefs.Slide.Value && Prefs.VisualLock != null && Prefs.VisualLock.Value)
        {
            try { Rails.DrawLocked(); } catch { }   // after this frame's pose writes
        }
        Palms.Frame();
    }

    public override void OnUpdate()
    {
        Rails.ProcessDying();
        Grips.Heal(Time.unscaledDeltaTime);

        // With the slide switched off the sweeps stop; the one-time setup
        // already ran in OnInitializeMelon.
        float dt = Time.unscaledDeltaTime;
        // Dying rails and grip healing run first, so they go on even while switched off.
        if (Prefs.Slide == null || !Prefs.Slide.Value) return;

        Grips.MaybeSweep(dt, false);                 // find guns that have entered the scene
        ForcePulls.Scan();               // mirror any mag held by force-pull
        Wells.PollAsleep(dt);            // wake mags that have settled back asleep
        _sweepAccum += dt;
        // Example: AwakeProven true and PoolHookOk false gives need = 20 s, and WantSweep makes
        // the sweep happen this frame; with both true, WantSweep is cleared without effect and the
        // next sweep waits out 90 s.
        bool fast = Wells.AwakeProven && Wells.PoolHookOk;
        bool urgent = Wells.WantSweep && !fast;   // recheck promptly
        Wells.WantSweep = false;
        float need = fast ? SweepRare : (Wells.AwakeProven ? SweepSlow : SweepFast);
        if (!urgent && _sweepAccum < need) return;
        _sweepAccum = 0f;
        Wells.Sweep();                   // finds newly appeared mags and scene changes
    }

    static void OnLevelChange()
    {
        Stats.Report("last level");
        Warm();
        try
        {
            // The surrounding catch also covers notification failures, so the clearing and
            // sweeping below always run.
            Melon<Mod>.Instance.FindOtherCopies();          // a melon loaded after startup shows up here
            if (OtherCopies != null)
                Menu.Notify("Another copy of this mod is loaded (" + OtherCopies + "). Delete all but one.",
                    NotificationType.Warning, 2.5f);
            if (!_hookNotice && Hooks.Broken.Count > 0)
            {
                // Only the first level change that finds broken hooks shows this notice.
                _hookNotice = true;       // once per session; the log has the detail
                Menu.Notify("Some parts could not start: " + string.Join(", ", Hooks.Broken)
                    + ". The log says more.", NotificationType.Warning, 6f);
            }
        }
        catch { }
        // Every per-level store is cleared before the sweeps below rebuild it from the new scene.
        Palms.Clear();
        Wells.ClearForLevelChange();
        Grips.Clear();
        Rails.Reset();
        Builtins.ClearLevel();
        Wells.Sweep();            // OnUpdate is not running this frame
        Grips.MaybeSweep(0f, true);
        L.Refresh();
    }
}
