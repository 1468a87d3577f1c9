/*
 * Installs Harmony prefixes and postfixes on the game's socket, plug, grab, desync, force-pull and
 * rig-drawing methods, and routes each call into Wells, Grips, Palms, SwapGuard and Haptics.
 * Install records which hooks took in flags that other code reads (CaptureHooksOk, ProxyHooksOk,
 * RegrabHookOk, DesyncHookOk, Grips.HooksOk, Palms.HandHookOk, Wells.PoolHookOk), and adds each
 * lost feature to Broken. Prefixes return false to skip the game's method. Most callback bodies
 * sit in try/catch, so a throw in mod code leaves the game's own behaviour running. PlugEnter and
 * PlugExit also count repeated captures of one plug per well.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace MagSlide;

// Installs the game hooks. A feature whose hook failed to patch has to say so
// out loud, so it is listed in Broken.
internal static class Hooks
{
    // The capture hooks are the only way the rail finds out its mag arrived and left,
    // so the rail is switched off rather than assumed to work without them.
    internal static bool CaptureHooksOk { get; private set; }

    // Features lost because their hook failed to patch.
    internal static readonly List<string> Broken = new();

    /// <summary>
    /// Duplicate names are ignored, so a feature lost through two hooks is listed once.
    /// </summary>
    internal static void Lost(string feature) { if (!Broken.Contains(feature)) Broken.Add(feature); }

    internal static void Install()
    {
        // Both capture hooks are attempted before the results are combined, so a failed enter hook
        // doesn't stop the exit hook from patching.
        bool enterHook = Postfix(typeof(AmmoSocket), "OnPlugEnter", "PlugEnter");
        bool exitHook = Postfix(typeof(AmmoSocket), "OnPlugExit", "PlugExit");
        CaptureHooksOk = enterHook && exitHook;
        if (!CaptureHooksOk)
        {
            L.W("capture hooks failed: the rail is disabled and mag wells stay stock.");
            Lost("Mag Slide");
        }
        // SwapGuard installs its own hooks; PlugEnter checks SwapGuard.TakeTurnedAway before
        // anything else.
        SwapGuard.Install();
        // The results of these postfixes are not checked: a failed patch only means that callback
        // never fires.
        Postfix(typeof(AmmoSocket), "Awake", "SocketAwake");
        Postfix(typeof(AmmoSocket), "OnDespawn", "SocketDespawn");
        Postfix(typeof(AmmoSocket), "OnPlugLocked", "PlugLocked");
        Postfix(typeof(AmmoSocket), "EjectMagazine", "Eject");
        Postfix(typeof(AlignPlug), "InsertPlug", "InsertPlug");
        Postfix(typeof(AlignPlug), "ForceInSocket", "ForceInSocket");
        Postfix(typeof(AmmoPlug), "OnPlugInsertComplete", "Seated");
        // The skipped-Awake half of well discovery: pool-spawned guns.
        Wells.PoolHookOk = Postfix(typeof(Gun), "OnPoolInitialize", "GunPoolInit");

        // The grab boundary: held-state transitions per hand, which is how
        // mags get classified as carried.
        bool gAttach = Postfix(typeof(InteractableHost), "AttachHand", "HostAttach");
        // Both grab hooks must take for Grips.HooksOk, but only a failed attach hook costs the
        // palmed-mag take-back feature.
        bool gDetach = Postfix(typeof(InteractableHost), "DetachHand", "HostDetach");
        Grips.HooksOk = gAttach && gDetach;
        if (!Grips.HooksOk)
            L.W("grab hooks failed: falling back to scanning for held mags.");
        if (!gAttach)
            Lost("taking a palmed mag back");

        // The later pip proxy grips: stop the game re-attaching a palmed mag to the hand.
        bool proxyGrip   = Prefix(typeof(AlignPlug), "OnProxyGrab",   typeof(Hooks), nameof(ProxyGrabPrefix));
        // The grab and release prefixes count as one feature: losing either clears ProxyHooksOk.
        bool proxyRelease = Prefix(typeof(AlignPlug), "OnProxyRelease", typeof(Hooks), nameof(ProxyReleasePrefix));
        ProxyHooksOk = proxyGrip && proxyRelease;
        if (!ProxyHooksOk)
        {
            L.W("mag grip hooks failed: Hand Stays On Mag holds the hand without the grip pose.");
            Lost("the hand pose on a loaded mag");
        }
        // Best effort: without it a kept hand lets go a step after the mag
        // release instead of the same beat.
        if (!Postfix(typeof(AlignPlug), "EjectPlug", "EjectPlugPost"))
            L.W("eject hook failed: a kept hand lets go a step after the mag release instead of at once.");
        // Without this prefix neither the palm veto nor the wells' regrab watch in
        // GrabConfirmPrefix can run.
        RegrabHookOk = Prefix(typeof(Grip), "OnGrabConfirm", typeof(Hooks), nameof(GrabConfirmPrefix));
        if (!RegrabHookOk)
        {
            L.W("grab hook failed: Grab Without Pulling is not available (grabbing a loaded mag works the normal way), and a hand putting a palmed mag into its grip can grab something else instead.");
            Lost("grabbing a loaded mag without pulling it");
        }

        // The veto keeps a locked hand from being handed back by the game's
        // hand desync check.
        DesyncHookOk = Prefix(typeof(VirtualController), nameof(VirtualController.CheckHandDesync), typeof(Hooks), nameof(DesyncPrefix));
        if (!DesyncHookOk)
            L.W("two-hand release hook failed: a locked hand is kept on by resetting the game's release timer instead.");

        // A forced pull can pull a hand over onto a magazine while Hand Stays On Mag
        // holds it back, so that pull is held back too.
        if (!Prefix(typeof(ForcePullGrip), nameof(ForcePullGrip.Pull), typeof(Hooks), nameof(ForcePullPrefix)))
            L.W("force pull hook failed: mags that palm by themselves may drop their spare when Hand Stays On Mag holds the hand; a gun's mag hold can also pull a hand that carries a palmed mag.");

        // The palm pose is written after the rig has drawn the hand.
        Palms.HandHookOk = Postfix(typeof(ArtRig), nameof(ArtRig.ArtOutputUpdate), "ArtOutputPost");
        if (!Palms.HandHookOk)
        {
            L.W("hand drawing hook failed: a palmed mag is kept clear of your hand instead of held by your fingers.");
            Lost("fingers on a palmed mag");
        }

        // Vibration muting for the catch lock.
        Haptics.Install();
    }

    // After the rig has drawn the hand: write the palm pose over it.
    public static void ArtOutputPost(ArtRig __instance)
    {
        // A cheap check ahead of the try, so the per-frame hook costs almost nothing while no hand
        // is posed.
        if (!Palms.HandsBusy) return;
        try { Palms.PoseHands(__instance); } catch { }
    }

    // Hold off the forced pull while its hand is kept on a palmed mag; otherwise
    // the pull passes through.
    public static bool ForcePullPrefix(ForcePullGrip __instance, Hand hand)
    {
        // Three jobs, all cheap checks before the vanilla pull runs:
        // 1. hold off a forced pull that would grab over a kept palmed mag;
        try { if (Palms.BlocksPull(__instance, hand)) return false; } catch { }
        // 2. for Grab Without Pulling, let the wells see the forced pull;
        try { Wells.OnForcePull(__instance, hand); } catch { }
        // 3. let the palmed mags react to the pull.
        try { Palms.OnPulled(__instance); } catch { }
        // Only the first step can cancel the pull. Each step has its own try, so a throw in one
        // still lets the next run and the pull go ahead.
        return true;
    }

    // ---------------------------------------------------------------- patching

    // Patches a method with our prefix. False if the method isn't there.
    internal static bool Prefix(System.Type type, string method, System.Type hookClass, string hookName)
    {
        try
        {
            // A missing method and a patch that throws both come back as false with a message, so
            // callers only ever test the bool.
            var target = AccessTools.Method(type, method);
            if (target == null) { L.W($"hooks: no {type.Name}.{method}"); return false; }
            var post = new HarmonyMethod(hookClass, hookName);
            Melon<Mod>.Instance.HarmonyInstance.Patch(target, prefix: post);
            return true;
        }
        catch (Exception ex) { L.W($"hooks: couldn't patch {type.Name}.{method} (prefix): {ex.Message}"); return false; }
    }

    // Patches a method with the shared postfix. False if the method isn't there.
    private static bool Postfix(System.Type type, string method, string hookName)
    {
        try
        {
            var target = AccessTools.Method(type, method);
            if (target == null) { L.W($"hooks: no {type.Name}.{method}"); return false; }
            // The hook is always looked up on Hooks, so every postfix name passed in must be a
            // public static method of this class.
            var post = new HarmonyMethod(typeof(Hooks), hookName);
            Melon<Mod>.Instance.HarmonyInstance.Patch(target, postfix: post);
            return true;
        }
        catch (Exception ex) { L.W($"hooks: couldn't patch {type.Name}.{method}: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Set by Install; false when either proxy prefix failed to patch.
    /// </summary>
    internal static bool ProxyHooksOk { get; private set; }
    /// <summary>
    /// When set, the release prefix lets every proxy release through, while the grab prefix keeps
    /// suppressing.
    /// </summary>
    internal static bool ProxySuppressBroken;

    /// <summary>
    /// Counters that go up each time a prefix skips the game's method.
    /// </summary>
    internal static int ProxyGrabsSuppressed;
    internal static int ProxyReleasesSuppressed;
    internal static int DesyncsSuppressed;

    // A palmed mag may veto the grab; every other grab passes through.
    public static bool GrabConfirmPrefix(Grip __instance, Hand hand)
    {
        // The palm veto is checked first; a vetoed grab returns before the wells see it.
        if (Palms.Count > 0)
        {
            try { if (Palms.VetoGrab(__instance, hand)) return false; }
            catch { }
        }
        // The wells see the grab only while they are watching for a regrab, and never block it.
        if (!Wells.RegrabWatching) return true;
        try { Wells.OnGrabConfirm(__instance, hand); } catch { }
        return true;
    }

    // Keeps a locked hand from being handed back by the game's lost-connection
    // check. Does nothing while no hand is locked.
    public static bool DesyncPrefix(HandGripPair pair, ref bool __result)
    {
        if (Grips.LockedCount == 0) return true;
        try
        {
            Hand hand = pair == null ? null : pair.hand;
            // Setting __result and returning false skips the game's check, which then returns
            // false for a locked hand; every other hand falls through to the real check.
            if (hand != null && Grips.IsLockedHand(hand.Pointer)) { DesyncsSuppressed++; __result = false; return false; }
        }
        catch { }
        return true;
    }

    public static bool ProxyGrabPrefix(AlignPlug __instance, Hand hand)
    {
        try
        {
            // The same IsProxyHold test guards grab and release, so a held proxy is neither
            // re-attached nor let go by the game.
            if (Wells.IsProxyHold(__instance, hand))
            {
                ProxyGrabsSuppressed++;
                return false;
            }
        }
        catch { }
        return true;
    }

    public static bool ProxyReleasePrefix(AlignPlug __instance, Hand hand)
    {
        try
        {
            if (!ProxySuppressBroken && Wells.IsProxyHold(__instance, hand))
            {
                ProxyReleasesSuppressed++;
                return false;
            }
        }
        catch { }
        return true;
    }

    // ---------------------------------------------------------- hook callbacks

    internal static bool RegrabHookOk { get; private set; }
    internal static bool DesyncHookOk { get; private set; }

    public static void EjectPlugPost(AlignPlug __instance)
    {
        try { Wells.OnEjectPlug(__instance); }
        catch { }
    }

    // Awake only runs the first time a socket activates; pooled guns are woken
    // through the pool hook and put to sleep on despawn.
    public static void SocketAwake(AmmoSocket __instance)
    {
        // AwakeProven is set only once Register returns without throwing.
        try { Wells.Register(__instance, "awake hook"); Wells.AwakeProven = true; }
        catch { }
    }

    public static void SocketDespawn(AmmoSocket __instance)
    {
        // Pairs with Wake in GunPoolInit: a despawned gun's well sleeps until its next pool
        // activation.
        try { Wells.Sleep(__instance); }
        catch { }
    }

    // OnPoolInitialize runs on every activation of a pooled gun, including ones
    // where Awake is skipped, so the well is woken from the gun's own socket.
    public static void GunPoolInit(Gun __instance)
    {
        try
        {
            // A gun without an ammo socket is skipped.
            var socket = __instance.ammoSocket;
            if (socket != null) Wells.Wake(socket, "pool spawn");
        }
        catch { }
    }

    // A palmed mag sees the grab first, then the grip tracking.
    public static void HostAttach(InteractableHost __instance, Hand hand)
    {
        // Palms sees the grab before Grips. Grips.OnAttach sits outside the try and runs whether
        // or not Palms threw.
        if (Palms.Count > 0)
        {
            try { Palms.OnGrabbed(__instance); }
            catch { }
        }
        Grips.OnAttach(__instance, hand);
    }

    public static void HostDetach(InteractableHost __instance, Hand hand)
    {
        Grips.OnDetach(__instance, hand);
    }

    public static void PlugEnter(AmmoSocket __instance, Plug plug)
    {
        // When SwapGuard claims this capture, no well bookkeeping happens at all.
        if (SwapGuard.TakeTurnedAway()) return;
        Well w = null;
        try { w = Wells.Get(__instance); }
        catch { }
        bool gesture = false;
        bool mutedSwap = false;
        if (w != null)
        {
            // The game repeats the same plug many times; only a plug that differs
            // from the last one seen starts a new capture.
            int guardPid = 0;
            // If the id can't be read, 0 is used and still goes through the same seen-plug logic.
            try { guardPid = plug.GetInstanceID(); }
            catch { }
            // A new gesture resets the count to 0 and the next line makes it 1; each repeat Saw
            // doesn't flag adds 1, so five calls from one plug leave CaptureCount at 5, which
            // PlugExit traces as afterx5.
            gesture = w.CaptureSeen.Saw(guardPid, Time.unscaledTime);
            if (gesture) { w.CapturedPlugId = guardPid; w.CaptureCount = 0; }
            w.CaptureCount++;
        }

        // Sentinel values that show in the trace when the trigger was not read.
        float trigBefore = -1f, radBefore = -1f;
        bool enBefore = false;
        try
        {
            // A capture with our trigger off and nothing locked is a stray one: let it go.
            if (w != null && w.Trigger != null && !w.AppliedOn
                && Prefs.Slide != null && Prefs.Slide.Value
                && (w.Rail != null || Wells.RailOwns(w)))
            {
                // A capture within 0.3 s of our own insert is not treated as stray. With
                // OurInsertAt at 10.0, a capture at 10.2 goes on to normal handling, while one at
                // 10.5 with nothing locked is marked for eviction.
                if (Time.unscaledTime - w.OurInsertAt > 0.3f)
                {
                    bool engaged = false;
                    try { engaged = __instance.LockedPlug != null; }
                    catch { }
                    if (!engaged)
                    {
                        w.PendingEvict = true;
                        if (L.Tracing && gesture)
                            L.T($"STRAY    '{Names.Of(__instance)}' catch event with our trigger " +
                                $"off, d={Dist(__instance, plug):F3} (ignored, let go)");
                        // Returning here leaves PlugCaptured and the trigger untouched.
                        return;
                    }
                }
            }

            // Only a well whose rail isn't riding changes its trigger on capture.
            if (w != null && w.Trigger != null && w.Rail == null)
            {
                if (L.Tracing && gesture)
                {
                    try { trigBefore = w.Trigger.radius; enBefore = w.Trigger.enabled; }
                    catch { }
                }
                radBefore = w.AppliedRadius;
                w.PlugCaptured = true;
                // Clock the silent-drop watch from the new capture.
                if (gesture) { w.CapturedAt = Time.unscaledTime; w.CapturedIdleSince = 0f; }
                // The trigger is widened to the engaged radius only while the Slide option is on.
                if (Prefs.Slide != null && Prefs.Slide.Value)
                    Wells.SetTrigger(w, true, Wells.EngagedRadius(w));
            }
        }
        catch { }
        // The capture trace prints once per gesture, not on every repeat.
        if (!L.Tracing || !gesture) return;
        try
        {
            L.T($"CAPTURE  '{Names.Of(__instance)}' d={Dist(__instance, plug):F3} " +
                $"end={__instance.endDistance:F3} trigR={trigBefore:F3} on={enBefore} " +
                $"applied={radBefore:F3} slide={Prefs.Slide != null && Prefs.Slide.Value}");
        }
        catch { }
    }

    public static void PlugExit(AmmoSocket __instance, Plug plug)
    {
        int burst = 0;
        try
        {
            Well w = Wells.Get(__instance);
            if (w != null)
            {
                w.PlugCaptured = false;
                // A released plug stops the silent-drop watch.
                w.CapturedIdleSince = 0f;
                // The burst size is taken before the reset so the trace can show it.
                burst = w.CaptureCount;
                w.CapturedPlugId = 0;
                w.CaptureCount = 0;
                // A plug that left comes off both per-plug guard lists, so a
                // returning gesture starts fresh.
                int guardPid = 0;
                try { guardPid = plug.GetInstanceID(); }
                catch { }
                // Forgetting the plug on both lists means the next entry of the same plug counts
                // as a new gesture.
                w.CaptureSeen.Forget(guardPid);
                w.GuardSeen.Forget(guardPid);
            }
        }
        catch { }
        if (!L.Tracing) return;
        try { L.T($"EXIT     '{Names.Of(__instance)}' d={Dist(__instance, plug):F3} afterx{burst}"); }
        catch { }
    }

    public static void PlugLocked(AmmoSocket __instance, Plug plug)
    {
        try
        {
            Well w = Wells.Get(__instance);
            if (w != null)
            {
                // TryCast yields null for a plug that isn't an AmmoPlug, which skips both the
                // last-mag record and the native-load count.
                var ammoPlug = plug == null ? null : plug.TryCast<AmmoPlug>();
                if (ammoPlug != null && ammoPlug.magazine != null) w.LastMag = ammoPlug.magazine;
                // A mag held by the player that locked while the rail owns the
                // well was loaded by the game's own magnet.
                if (ammoPlug != null && Prefs.Slide != null && Prefs.Slide.Value
                    && Wells.RailOwns(w) && !w.SelfLoaderNear
                    && Time.unscaledTime - w.OurInsertAt > 0.3f
                    && Grips.HeldLocally(ammoPlug))
                {
                    // Counted only when every condition holds: Slide on, the rail owns the well,
                    // no self-loader near, more than 0.3 s since our own insert, and the mag held
                    // locally.
                    Stats.NativeLoads++;
                    L.T($"NATIVE   '{Names.Of(__instance)}' loaded by the game's own magnet " +
                        $"(rail {(w.Rail != null ? "was riding" : "was not riding")})");
                }
            }
        }
        catch { }
        if (!L.Tracing) return;
        try
        {
            // Left as "none" when the socket has no end transform or the distance can't be read.
            string fromEnd = "none";
            try
            {
                if (__instance.endTransform != null)
                    fromEnd = Vector3.Distance(__instance.endTransform.position, plug.transform.position).ToString("F3");
            }
            catch { }
            L.T($"LOCKED   '{Names.Of(__instance)}' d={Dist(__instance, plug):F3} dToEndT={fromEnd} end={__instance.endDistance:F3}");
        }
        catch { }
    }

    public static void InsertPlug(AlignPlug __instance, Socket socket)
    {
        if (Palms.Count > 0)
        {
            // Palms hears of the insert only while at least one mag is palmed.
            try { Palms.OnMainInto(__instance); }
            catch { }
        }
        if (!L.Tracing) return;
        try { L.T($"ENGAGE   '{Names.Of(socket)}' d={Dist(socket, __instance):F3}"); }
        catch { }
    }

    // The forced entry runs after InsertPlug.
    public static void ForceInSocket(AlignPlug __instance, Socket socket)
    {
        if (Palms.Count > 0)
        {
            // A forced entry reaches Palms.OnMainInto the same way a normal insert does.
            try { Palms.OnMainInto(__instance); }
            catch { }
        }
        if (!L.Tracing) return;
        try { L.T($"FORCE-IN '{Names.Of(socket)}' d={Dist(socket, __instance):F3}"); }
        catch { }
    }

    // A seated mag whose well was never seen is registered late, then its
    // geometry is checked against the seat.
    public static void Seated(AmmoPlug __instance)
    {
        Socket socket = null;
        // If the last socket can't be read, socket stays null: the well steps are skipped and the
        // trace prints "(no socket ref)".
        try { socket = __instance._lastSocket; }
        catch { }
        try
        {
            var ammoSocket = socket == null ? null : socket.TryCast<AmmoSocket>();
            if (ammoSocket != null)
            {
                // Register runs only when Get finds nothing; if Register also returns null, the
                // last mag and the geometry check are skipped.
                Well w = Wells.Get(ammoSocket) ?? Wells.Register(ammoSocket, "seated (LATE, the rail never saw this insert)");
                if (w != null)
                {
                    if (__instance.magazine != null) w.LastMag = __instance.magazine;
                    Geom.VerifyWithSeated(w, __instance);
                }
            }
        }
        catch { }
        if (!L.Tracing) return;
        try
        {
            if (socket != null)
                L.T($"SEATED   '{Names.Of(socket)}' d={Dist(socket, __instance):F3} end={socket.endDistance:F3}");
            else
                L.T("SEATED   (no socket ref)");
        }
        catch { }
    }

    public static void Eject(AmmoSocket __instance)
    {
        // Ejects only feed the trace.
        if (!L.Tracing) return;
        try { L.T($"EJECT    '{Names.Of(__instance)}'"); }
        catch { }
    }

    // ---------------------------------------------------------------- logging

    private static float Dist(Component a, Component b)
    {
        // Any failure, such as a destroyed component, yields -1, which the traces print as -1.000.
        try { return Vector3.Distance(a.transform.position, b.transform.position); }
        catch { return -1f; }
    }
}
