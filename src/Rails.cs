/*
 * Catches held magazines and shells at gun wells and runs them along a jointed slide. Each physics
 * step BeginTick sorts the locally held, uninserted, unrailed plugs into ordinary candidates and
 * self-sliding ones. Tick then either advances a well's existing rail through TickRail or lets
 * Consider post scored bids, and ResolveBids awards those bids lowest score first through Latch.
 * Latch adds a ConfigurableJoint along the well axis, raises solver iterations and turns off mag,
 * gun and hand collisions; Release undoes this, deferring collision restores through _dying and
 * the pass-through queue. Static sets keyed by plug instance ID record which plugs are railed,
 * cooling down or refused.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace MagSlide;

/// <summary>
/// The rail: a mag presented to a well is jointed to the gun and slides along the well axis
/// toward its click. The rail looks after the joint, the solver iterations, the colliders and
/// hand bodies it ignores, and the stuck-mag chance on the way in.
/// </summary>
internal static partial class Rails
{
    // ---- latch -------------------------------------------------------

    /// <summary>Socket depth at which a floating native mag latches onto the rail.</summary>
    private const float LatchBelow = 0.02f;

    /// <summary>A native mag, already engaged, backing out past this is a pull-off: let it free.</summary>
    private const float PullOffBelow = 0.04f;

    /// <summary>Depth has to fall back under this to count as backed out (hysteresis).</summary>
    private const float PullOffReset = 0.01f;

    /// <summary>Don't judge a native catch in its first moments (push-through, drop edge cases).</summary>
    private const float LatchGrace = 0.15f;

    private const float LatchGraceExtra = 0.03f;

    // ---- compatibility catch -----------------------------------------

    /// <summary>
    /// Catch tolerances: the centreline distance must be within Prefs.CatchDist, and the mag must
    /// sit within this many degrees of its seat rotation.
    /// </summary>
    private const float CatchAngle = 28f;

    /// <summary>Looser angle tolerance for a shell going into a port.</summary>
    private const float ShellCatchAngle = 40f;

    // ---- re-latch ----------------------------------------------------

    /// <summary>Seat-rotation tolerance for re-latching an ejected mag.</summary>
    private const float RelatchAngle = 35f;

    /// <summary>Seconds a pulled-off mag is left alone while the player's hands deal with it.</summary>
    private const float RelatchCooldown = 0.35f;

    // ---- click tape haptic (the comb clacking) -----------------------

    /// <summary>Axial speed (m/s) below which we stop tapping; covers the latch deceleration.</summary>
    private const float VibeMinSpeed = 0.02f;

    /// <summary>Axial speed (m/s) at or above which the tap rate is maxed.</summary>
    private const float VibeFullSpeed = 0.4f;

    /// <summary>Longest gap between tap pulses (s) at the fastest speed.</summary>
    private const float VibeEvery = 0.03f;

    // ---- solver boost --------------------------------------------------------------

    /// <summary>Solver iterations while a mag is on a rail. Both bodies.</summary>
    private const int SolverIters = 12;

    /// <summary>Velocity solver iterations for the rail bodies.</summary>
    private const int SolverVelIters = 4;

    // ---- snap budget ----------------------------------------------------------------

    /// <summary>Above this positional offset at latch time, the mag is re-seated in the hand.</summary>
    private const float SnapPosLimit = 0.004f;

    /// <summary>Above this angular offset at latch time, the mag is re-seated in the hand.</summary>
    private const float SnapAngLimit = 4f;

    // ---- parking brake (the full-insert detent) --------------------------------------

    /// <summary>Below this axial-velocity difference (m/s) the mag counts as at rest.</summary>
    private const float ParkSpeed = 0.05f;

    /// <summary>…and has been at rest for this long.</summary>
    private const float ParkMinAge = 0.2f;

    /// <summary>Break force of the parked joint (N).</summary>
    private const float ParkBreakForce = 18f;

    // ---- slap-to-free --------------------------------------------------------------

    /// <summary>A held plug within this many meters of the mouth can push the old mag off the rail.</summary>
    private const float SlapReach = 0.06f;

    // ---- parked hand-off (one mag, one hand at a time) -----------------

    private const float BrakeSettle = 0.25f;

    private const float ReleaseParkMax = 0.25f;

    // ---- fresh mag vs one already on the rail --------------------------

    private const float PushWindow = 0.4f;

    private const float PushSpeed = 0.03f;

    /// <summary>Force (N) of the jam when a mag is put in while the mag already on the rail is past its click.</summary>
    private const float JamForce = 150f;

    /// <summary>FixedUpdates the jam holds before releasing the limit; gives drop or pull-out time to happen.</summary>
    private const int JamSteps = 4;

    // ---- clerical ------------------------------------------------------------

    /// <summary>Gap kept between the click point and the far end of the rail.</summary>
    private const float WallBelowClick = 0.002f;

    /// <summary>How long after the matching catch a newly seated mag keeps our hand bodies off.</summary>
    private const float HandRestoreDelay = 0.12f;

    /// <summary>How long after ours a drop goes before AmmoPlug re-arms the catch.</summary>
    private const float ParkRearmDelay = 0.25f;

    /// <summary>Pose recheck cadence once a tube-direction rotation has been set.</summary>
    private const float UpkeepInterval = 0.4f;

    // ---- stuck mags (chance per first catch, presented side) -----------

    /// <summary>Longest stall window; a short rail gets a share of its length instead.</summary>
    private const float StallWindow = 0.045f;

    /// <summary>Stall window scale at the deepest click setting.</summary>
    private const float StallScaleAtMax = 0.5f;

    private const float PeakSlack = 0.008f;

    private const float StallTime = 0.2f;

    // ---- steering (ride the line) --------------------------------------

    /// <summary>Sideways error below this is ignored (joint-resolution noise, standstill jitter).</summary>
    private const float LineDeadband = 0.00005f;

    /// <summary>Cap per step of the sideways steering translation given to the gun while the plug is held.</summary>
    private const float FollowStepMax = 0.003f;

    /// <summary>Cap on the sideways speed correction given to the gun while held; the rest goes to the mag.</summary>
    private const float FollowSpeedMax = 0.4f;

    /// <summary>Sideways error past this means the mag has left the rail; release it.</summary>
    private const float LineGiveUp = 0.6f;

    // ---- magnetic smooth seating: the line-lock ease -------------------

    /// <summary>Latch offsets at or below these need no ease.</summary>
    private const float SettleDonePos = 0.0005f;

    /// <summary>
    /// Angular counterpart of SettleDonePos, in degrees; a latch further off its pose than either
    /// limit is eased or snapped onto it.
    /// </summary>
    private const float SettleDoneAng = 0.3f;

    /// <summary>Seconds the ease runs while the player holds the plug.</summary>
    private const float EaseTime = 0.35f;

    /// <summary>Seconds the ease runs with nobody on the plug.</summary>
    private const float EaseTimeFree = 0.1f;

    /// <summary>Floor on the ease's run time.</summary>
    private const float EaseMinTime = 0.08f;

    // ---- ease length ---------------------------------------------------

    /// <summary>Depth the ease aims to be finished by.</summary>
    private const float EaseIntoMouth = 0.005f;

    /// <summary>
    /// Floor on the ease's depth span, so a catch made already near the mouth still eases over at
    /// least 8 mm.
    /// </summary>
    private const float EaseLenMin = 0.008f;

    /// <summary>
    /// Cap on the ease's depth span, however far outside the mouth the catch was made.
    /// </summary>
    private const float EaseLenMax = 0.025f;

    /// <summary>An armed mag this close to its click finishes the ease at once.</summary>
    private const float EaseClickGap = 0.004f;

    /// <summary>Cooldown on a mag freed by a force pull.</summary>
    private const float FreedCooldown = 0.5f;

    /// <summary>
    /// Unscaled time at the start of the current step, set by BeginTick; cooldown deadlines, joint
    /// refusals and latch times in this class are set from it.
    /// </summary>
    internal static float Now;

    /// <summary>
    /// Count of wells holding a rail: raised in Latch and lowered, never below zero, in Release.
    /// OtherRailOn, DrawLocked, UndrawLocked and RailOf skip their scans while it is zero.
    /// </summary>
    internal static int Live;

    /// <summary>
    /// Latches made during the current step; BeginTick resets it.
    /// </summary>
    internal static int StepLatches;

    /// <summary>
    /// Per-step counter reset by BeginTick together with StepLatches.
    /// </summary>
    internal static int StepRegrips;

    /// <summary>
    /// Per-step counter reset by BeginTick together with StepLatches.
    /// </summary>
    internal static int StepEvicts;

    /// <summary>
    /// Wells with a rail ticked this step; Tick adds one for each.
    /// </summary>
    internal static int StepRails;

    /// <summary>
    /// While true, Release and Land destroy the joint with DestroyImmediate so it stops acting
    /// within the same step; otherwise Object.Destroy removes it later. FreeForPalm sets it
    /// temporarily.
    /// </summary>
    internal static bool InTick;

    /// <summary>
    /// Set after the first traced latch, so the interpolation modes of mag and gun are logged once.
    /// </summary>
    private static bool _loggedInterp;

    // ---- joints that are not ours ----------------------------------------

    /// <summary>Seconds a mag jointed to the gun by something else is not bid for.</summary>
    private const float JointRefuseFor = 0.5f;

    /// <summary>Seconds of refusals in a row before the gun is taken to have its own slide system.</summary>
    private const float JointRefuseLearn = 0.8f;

    // ---- pass-through ----------------------------------------------------

    private const float PassRestoreDelay = 0.6f;

    /// <summary>
    /// Seconds between overlap rechecks while pass-through colliders still touch.
    /// </summary>
    private const float PassRetry = 0.3f;

    /// <summary>
    /// Seconds after which a pass-through ignore is dropped even if the colliders still overlap.
    /// </summary>
    private const float PassGiveUp = 3f;

    // ---- the old mag dropping out for a new one --------------------------

    private const float OldMagKick = 1.5f;

    /// <summary>
    /// Outward kick speed (m/s) of the dropped old mag when gentle ejects are on; OldMagKick is
    /// used otherwise.
    /// </summary>
    private const float OldMagKickGentle = 0.6f;

    /// <summary>
    /// Seconds a released mag keeps its collision ignores and hand bodies off; used as the deferred
    /// restore for force pulls, drops and palming.
    /// </summary>
    internal const float OldMagClear = 0.6f;

    /// <summary>
    /// Seconds a dropped or palmed mag cannot be caught again.
    /// </summary>
    private const float OldMagNoRail = 1f;

    // ---- shells ------------------------------------------------------------

    /// <summary>A shell this far past the game's own port depth is hidden for the last bit.</summary>
    private const float ShellHideOver = 0.003f;

    /// <summary>Longest a shell stays hidden.</summary>
    private const float ShellHideMax = 1.5f;

    // ---- stuck mags ----------------------------------------------------------

    private const float SnagFromMin = 0.55f;

    /// <summary>
    /// Stick points fall between SnagFromMin and this share of the click depth, for example 0.0495
    /// to 0.0765 m for a click at 0.09 m.
    /// </summary>
    private const float SnagFromMax = 0.85f;

    /// <summary>
    /// The stick point lies at least this far deeper than the catch depth.
    /// </summary>
    private const float SnagAboveCatch = 0.012f;

    /// <summary>
    /// The stick point lies at least this far short of the click.
    /// </summary>
    private const float SnagBelowClick = 0.008f;

    /// <summary>
    /// With less room than this between those two bounds, the mag does not stick at all.
    /// </summary>
    private const float SnagMinRoom = 0.003f;

    /// <summary>
    /// Half-length of the linear limit that makes a mag stick: the limit centre sits this far
    /// behind the stick point, so the mag stops at the stick point going in and has a metre of
    /// travel going out.
    /// </summary>
    private const float SnagSpan = 0.5f;

    /// <summary>
    /// The stick limit is only applied while the plug is no more than this far past the stick
    /// point.
    /// </summary>
    private const float SnagNear = 0.003f;

    private const float SnagFreeGap = 0.004f;

    private const float SnagBreach = 0.008f;

    /// <summary>
    /// Axial speed (m/s) at which an unheld mag that got past its stick point is driven home.
    /// </summary>
    private const float SnagPopIn = 0.8f;

    private const float SnagBuzzEvery = 0.035f;

    private const float HeldForcePass = 400f;

    // ---- haptics -------------------------------------------------------------

    private const float ThunkAmp = 0.4f;

    /// <summary>
    /// Length (s) of each thunk pulse; the gun hand gets half of ThunkAmp.
    /// </summary>
    private const float ThunkTime = 0.04f;

    /// <summary>
    /// Frequency (Hz) of the thunk pulse.
    /// </summary>
    private const float ThunkHz = 90f;

    /// <summary>
    /// Amplitude of the pop when a stuck mag breaks free; the gun hand gets half.
    /// </summary>
    private const float PopAmp = 0.45f;

    /// <summary>
    /// Length (s) of the pop pulse.
    /// </summary>
    private const float PopTime = 0.025f;

    /// <summary>
    /// Frequency (Hz) of the pop pulse.
    /// </summary>
    private const float PopHz = 200f;

    /// <summary>Speed (m/s) of an ejected mag sliding gently out.</summary>
    private const float GentleOutSpeed = 0.3f;

    /// <summary>
    /// Fixed step length in game seconds, floored at 0.0001 by BeginTick; Consider passes it to the
    /// struggle measure.
    /// </summary>
    internal static float Dt = 0.02f;

    /// <summary>
    /// Fixed step in real seconds: Dt divided by TimeScale, so a 0.02 s step at half speed is 0.04
    /// s. StepEase advances the ease clock by it, so an ease lasts the same real time at any time
    /// scale.
    /// </summary>
    internal static float RealStep = 0.02f;

    /// <summary>
    /// Time.timeScale clamped to 0.01–10 each step, so RealStep stays finite at a zero time scale.
    /// </summary>
    internal static float TimeScale = 1f;

    /// <summary>
    /// Instance IDs of plugs currently on a rail; Latch adds them, Release removes them, and
    /// IsRailed reads them to keep a plug from being offered to a second well.
    /// </summary>
    private static readonly HashSet<int> _railed = new HashSet<int>();

    /// <summary>
    /// Plug IDs passed to RequestFree; Tick releases the matching rail, and ResolveBids clears the
    /// set at the end of each step, so a request lasts one step.
    /// </summary>
    private static readonly HashSet<int> _freeRequests = new HashSet<int>();

    /// <summary>
    /// Plug ID to the unscaled time before which that plug is not caught again.
    /// </summary>
    private static readonly Dictionary<int, float> _cooldown = new Dictionary<int, float>();

    /// <summary>
    /// Released rails whose collision ignores and hand bodies come back once the paired time
    /// passes; ProcessDying drains it.
    /// </summary>
    private static readonly List<KeyValuePair<Rail, float>> _dying = new List<KeyValuePair<Rail, float>>();

    /// <summary>
    /// Catch bids from every well in the step, settled together by ResolveBids so plugs and wells
    /// are matched across all wells at once.
    /// </summary>
    private static readonly List<Bid> _bids = new List<Bid>();

    /// <summary>
    /// Ordinary catch candidates gathered by BeginTick.
    /// </summary>
    private static readonly List<Cand> _cands = new List<Cand>();

    /// <summary>
    /// Held plugs whose mag has its own slide; they never get bids and only set SelfLoaderNear on a
    /// well.
    /// </summary>
    private static readonly List<Cand> _selfLoaders = new List<Cand>();

    /// <summary>
    /// Plug ID to the time until which a mag found jointed to the gun by something else is not bid
    /// for.
    /// </summary>
    private static readonly Dictionary<int, float> _jointRefused = new Dictionary<int, float>();

    /// <summary>
    /// Per-plug cache of the mag's platform and round count, read once from its magazine data.
    /// </summary>
    private static readonly Dictionary<int, MagInfo> _magInfo = new Dictionary<int, MagInfo>();

    /// <summary>
    /// Collision pairs waiting for their colliders to separate before the ignores are dropped.
    /// </summary>
    private static readonly List<PassRestore> _passRestores = new List<PassRestore>();

    /// <summary>
    /// Shell inserts whose host pose is put back after the game's insert starts; ShellLate consumes
    /// them.
    /// </summary>
    private static readonly List<ShellIn> _shellsIn = new List<ShellIn>(2);

    /// <summary>
    /// Shells whose renderers were turned off and must be turned back on.
    /// </summary>
    private static readonly List<HiddenShell> _hiddenShells = new List<HiddenShell>(2);

    /// <summary>
    /// Random source for whether a catch sticks and where.
    /// </summary>
    private static readonly System.Random _rng = new System.Random();

    // ---- tick ----------------------------------------------------------------

    internal static void BeginTick()
    {
        // Unscaled time, so cooldown and refusal deadlines count real seconds whatever the time
        // scale.
        Now = Time.unscaledTime;
        Dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
        TimeScale = Mathf.Clamp(Time.timeScale, 0.01f, 10f);
        RealStep = Dt / TimeScale;
        // Bids and candidate lists belong to one step; whatever the last step left is dropped
        // before wells are ticked.
        _bids.Clear();
        _cands.Clear();
        _selfLoaders.Clear();
        StepLatches = 0;
        StepRegrips = 0;
        StepEvicts = 0;
        StepRails = 0;

        // Candidates come only from held plugs whose mag is not inserted, not already railed,
        // active, off cooldown, held by a local hand and not just landed from a force pull.
        List<AmmoPlug> held = Grips.Held;
        for (int i = 0; i < held.Count; i++)
        {
            AmmoPlug plug = held[i];
            if (plug == null)
                continue;
            try
            {
                Magazine mag = plug.magazine;
                if (mag == null || mag.isMagazineInserted)
                    continue;
                if (IsRailed(plug))
                    continue;
                if (!mag.gameObject.activeInHierarchy)
                    continue;
                if (OnCooldown(plug, Now))
                    continue;
                if (!Grips.HeldLocally(plug))
                    continue;
                int id = plug.GetInstanceID();
                if (ForcePulls.JustLanded(id, Now))
                    continue;

                var cand = new Cand { Plug = plug, Mag = mag, PosW = plug.transform.position, Id = id };
                // Mags with their own slide are kept apart: they never get a rail but can still
                // flag a well.
                if (Builtins.MagHasOwnSlide(mag, id))
                    _selfLoaders.Add(cand);
                else
                    _cands.Add(cand);
            }
            catch
            {
            }
        }
    }

    internal static void Tick(Well w)
    {
        // A railed well never bids; it is either freed on request or its rail is stepped.
        if (w.Rail != null)
        {
            StepRails++;
            // A free request for this plug wins over the ride: the rail ends with the usual
            // deferred collision restore and the plug waits FreedCooldown before it can be caught
            // again.
            if (_freeRequests.Count > 0 && _freeRequests.Contains(w.Rail.PlugId))
            {
                // The plug is read before Release, because Release clears w.Rail.
                AmmoPlug plug = w.Rail.Plug;
                Release(w, "force-pulled", OldMagClear);
                SetCooldown(plug, Now + FreedCooldown);
                return;
            }
            TickRail(w);
            return;
        }
        Consider(w);
    }

    /// <summary>
    /// One physics step of a well's rail: the ride ends when the mag is gone, seated by the game,
    /// off the line or pulled back out; otherwise the mag is steered along the line, eased onto
    /// it, held at its stick point, buzzed as it slides, and clicked in at CompleteAt.
    /// </summary>
    private static void TickRail(Well w)
    {
        Rail rail = w.Rail;
        AmmoPlug plug = rail.Plug;
        try
        {
            if (rail.Mag == null || plug == null || !rail.Mag.gameObject.activeInHierarchy)
            {
                Release(w, "the mag is gone");
                return;
            }
            if (rail.Mag.isMagazineInserted)
            {
                Release(w, "the game seated the mag", HandRestoreDelay);
                return;
            }
        }
        catch
        {
            Release(w, "the mag is gone");
            return;
        }
        bool held = Grips.HeldLocally(plug);
        if (held)
            rail.EverHeld = true;
        else if (rail.EverHeld && !rail.HandsFreed)
        {
            // The rail's hand let go: its bodies come back after HandRestoreDelay.
            rail.HandsFreed = true;
            rail.HandRestoreAt = Now + HandRestoreDelay;
        }
        if (DropForNewMag(w, rail))
            return;
        PassThroughHeld(rail);
        RefreshGunHand(w, rail);
        if (rail.HandRestoreAt > 0f && Now >= rail.HandRestoreAt)
            FinishHandRestore(rail);
        // The ease onto the centreline runs first; when it ends the soft joint is swapped for a
        // hard one.
        if (rail.Settling && StepEase(w, rail, held))
        {
            if (!Land(w, rail))
            {
                Release(w, "the slide joint could not be rebuilt");
                return;
            }
            // The rebuilt joint gets the stick point's stop, and a parked mag its lock point.
            ReSnag(w, rail);
            if (rail.Parked)
                Repark(rail, w.GunRb.transform);
        }
        HoldRotation(w, rail);
        if (!HoldLine(w, rail, held, out float t, out float latErr))
        {
            Release(w, $"left the line ({latErr * 1000f:F0} mm off)", OldMagClear);
            Stats.Breakouts++;
            return;
        }

        float complete = CompleteAt(w);
        float speed = (t - rail.LastT) / Mathf.Max(RealStep, 0.0001f);
        rail.LastT = t;
        if (t > rail.PeakT)
            rail.PeakT = t;

        // Backed out past the bottom of the rail: the mag is free again for a moment.
        if (t < rail.Bottom)
        {
            Release(w, $"pulled out (t={t:F3})", rail.FromEject ? OldMagClear : 0f);
            SetCooldown(plug, Now + RelatchCooldown);
            if (rail.FromEject) Stats.SlidOut++;
            else Stats.PulledOff++;
            return;
        }
        // Re-armed once pulled back far enough from the click.
        if (!rail.Armed && t < complete - 0.015f)
            rail.Armed = true;

        // The stick point: the stop holds until the push on it is hard enough, or the mag is let
        // go past it.
        if (rail.Snag && !rail.SnagPassed)
        {
            SnagLimit(w, rail);
            if (t >= rail.SnagT - SnagNear)
            {
                if (!rail.SnagHit) { rail.SnagHit = true; Stats.Stuck++; }
                float push = AxialForce(w, rail);
                bool hard = push >= SnagSlapForce || speed >= SnagSlapSpeed;
                if (held && ((hard && Prefs.StuckByHold) || push >= HeldForcePass))
                    PassSnag(w, rail, "pushed through", false);
                else if (!held && hard && Prefs.StuckByHand)
                    PassSnag(w, rail, "slapped through", true);
                else if (held && Now >= rail.NextSnagBuzz)
                {
                    rail.NextSnagBuzz = Now + SnagBuzzEvery;
                    Send(Grips.HandOf(plug), 0.01f, 60f, 0.15f);
                }
            }
        }
        DriveHome(w, rail, held, t);
        if (rail.GentleOut && !held)
            GentleSlideOut(w, rail);

        // The comb clacking: faster taps at higher speed, while the slide vibration is on.
        float axial = Mathf.Abs(speed);
        if (held && Prefs.Vibrate != null && Prefs.Vibrate.Value && axial >= VibeMinSpeed && Now >= rail.NextBuzz)
        {
            float k = Mathf.Clamp01(axial / VibeFullSpeed);
            rail.NextBuzz = Now + VibeEvery / Mathf.Max(k, 0.1f);
            Send(Grips.HandOf(plug), 0.01f, 160f, Prefs.VibeStrength.Value * k);
        }

        // The click.
        if (rail.Armed && t >= complete && (!rail.Snag || rail.SnagPassed))
        {
            Hand magHand = Grips.HandOf(plug);
            AmmoSocket socket = w.Socket;
            if (rail.Shell)
            {
                ShellHome(w, rail, plug, socket, magHand, "clicked in");
                return;
            }
            Wells.NoteClick(w, plug, held);
            Release(w, $"clicked in after {(Now - rail.LatchTime) * 1000f:F0}ms", HandRestoreDelay);
            w.OurInsertAt = Now;
            Stats.Loaded++;
            try { plug.ForceInSocket(socket); }
            catch { }
            Thunk(magHand, Grips.GunHand(w));
            return;
        }
        // At rest deep in the well and let go: the parking brake holds it there.
        if (!held && !rail.Parked && Now >= rail.NoParkUntil && t > complete - StallWindowFor(w)
            && Mathf.Abs(speed) < ParkSpeed && Now - rail.LatchTime > ParkMinAge)
            Park(rail, w.GunRb.transform, t, "at rest");
        else if (held && rail.Parked)
        {
            rail.Parked = false;
            try { rail.Joint.xMotion = ConfigurableJointMotion.Free; } catch { }
        }
    }

    internal static void RequestFree(AmmoPlug plug)
    {
        try
        {
            // The request lasts only until the next ResolveBids clears the set.
            _freeRequests.Add(plug.GetInstanceID());
        }
        catch
        {
        }
    }

    private static void Consider(Well w)
    {
        // No catch is tried without working capture hooks, and wells claimed by another slide
        // system are left alone.
        if (!Hooks.CaptureHooksOk)
            return;
        if (w.Trigger == null || w.ForeignSystem)
            return;

        // Refreshed on every call, whether or not any ordinary candidate exists.
        w.SelfLoaderNear = _selfLoaders.Count > 0 && SelfLoaderNear(w);

        // With nothing to catch, or at a well kept to the game's own tight catch, the struggle
        // measure relaxes instead of growing.
        if (_cands.Count == 0)
        {
            Wells.EaseStruggle(w, Dt);
            return;
        }
        if (Wells.TightNative(w))
        {
            Wells.EaseStruggle(w, Dt);
            return;
        }
        if (w.Socket == null)
            return;
        if (!Geom.Ensure(w))
            return;
        // Geometry without a gun body cannot be used, so the well is marked as having none.
        if (w.GunRb == null)
        {
            w.HasGeom = false;
            return;
        }
        // A socket that already holds a plug gets no bids; a failure reading it is treated the
        // same way.
        try
        {
            if (w.Socket.LockedPlug != null)
                return;
        }
        catch
        {
            return;
        }
        if (w.PlugCaptured)
            return;

        // reach is how deep inside the mouth a catch may start: 60% of the rail but at least 2 cm,
        // so a 0.08 m rail gives 0.048 m. range is a cheap sphere test around the base before the
        // exact line measure.
        float catchDist = Prefs.CatchDist;
        float reach = Mathf.Max(w.RailLen * 0.6f, 0.02f);
        float range = catchDist + w.RailLen + 0.1f;
        Vector3 baseW = Geom.BaseW(w);
        bool struggling = false;
        // Shell wells use the looser angle. tubeFull is worked out lazily at most once per call
        // (-1 unknown, 0 room, 1 full), and only if a shell candidate gets that far.
        bool shell = Wells.ShellSlides(w);
        int tubeFull = -1;
        float maxAngle = shell ? ShellCatchAngle : CatchAngle;

        for (int i = 0; i < _cands.Count; i++)
        {
            Cand cand = _cands[i];
            try
            {
                // Comparing squared distances avoids a square root per candidate.
                if (!((cand.PosW - baseW).sqrMagnitude <= range * range))
                    continue;
                if (_railed.Contains(cand.Id))
                    continue;
                if (!PlatformMatches(w, cand.Mag, cand.Id))
                    continue;
                // The axis sign is checked against the first real mag seen near the well.
                if (!w.SignChecked)
                    Geom.CheckSignWithMag(w, cand.Plug);

                // t is the depth along the well axis, negative outside the mouth; off is the
                // distance from the centreline.
                Geom.Where(w, cand.PosW, out float t, out float off);
                // Two bands: this outer one, 3 cm wider sideways and 2 cm further out, marks the
                // player as trying to insert; the inner tests below decide whether the mag is
                // catchable. A mag in the outer band but not the inner one only feeds the struggle
                // measure.
                if (off > catchDist + 0.03f)
                    continue;
                if (t < -(catchDist + 0.02f) || t > reach + catchDist)
                    continue;
                if (shell)
                {
                    if (tubeFull < 0)
                        tubeFull = Wells.TubeFull(w) ? 1 : 0;
                    if (tubeFull == 1)
                        continue;
                }

                // From here on the mag counts as struggling even if a later test rejects it, so a
                // near miss still registers as an attempt.
                struggling = true;

                // A mag recently found jointed by something else is left alone for JointRefuseFor.
                if (_jointRefused.Count > 0 && JointRefused(cand.Id))
                    continue;
                // A one-round mag at a well whose default capacity is two or less marks the well
                // single-round and ends this well's bidding for the step, without noting a
                // struggle.
                if (!shell && IsSingleRound(cand.Mag, cand.Id) && Wells.DefaultRounds(w) <= 2)
                {
                    w.SingleRound = true;
                    L.T("SINGLE   '" + Names.Of(w.Socket) + "' takes single rounds: tight native catch from now on");
                    return;
                }
                if (off > catchDist)
                    continue;
                if (t < -catchDist || t > reach)
                    continue;
                // The mag must sit within maxAngle degrees of the rotation it would have when
                // seated.
                if (!Geom.SeatRotation(w, cand.Plug, out Quaternion seat))
                    continue;
                float angle = Quaternion.Angle(seat, cand.Mag.transform.rotation);
                if (angle > maxAngle)
                    continue;

                // Lower is better, and each term is a share of its tolerance: 1 cm off with a 2 cm
                // CatchDist and 14° of 28° scores 0.5 + 0.5 = 1.0; a perfect presentation scores
                // 0.
                _bids.Add(new Bid
                {
                    W = w,
                    Plug = cand.Plug,
                    T = t,
                    Score = off / Mathf.Max(catchDist, 0.001f) + angle / maxAngle,
                });
            }
            catch
            {
            }
        }

        // A placed bid also counts as struggling, so the measure grows while a mag is being
        // offered; ResolveBids settles the catch later.
        if (struggling)
        {
            Wells.NoteStruggle(w, Dt);
            return;
        }
        Wells.EaseStruggle(w, Dt);
    }

    private static bool SelfLoaderNear(Well w)
    {
        // Uses the same line measure as Consider with wider bands, 5 cm sideways and 10 cm
        // outward, because it only flags a nearby self-sliding mag; the first match returns true.
        if (!w.HasGeom || w.Socket == null)
            return false;

        float catchDist = Prefs.CatchDist;
        float reach = Mathf.Max(w.RailLen * 0.6f, 0.02f);
        for (int i = 0; i < _selfLoaders.Count; i++)
        {
            Cand cand = _selfLoaders[i];
            try
            {
                if (!PlatformMatches(w, cand.Mag, cand.Id))
                    continue;
                Geom.Where(w, cand.PosW, out float t, out float off);
                if (off > catchDist + 0.05f)
                    continue;
                if (t < -(catchDist + 0.1f) || t > reach + catchDist)
                    continue;
                return true;
            }
            catch
            {
            }
        }
        return false;
    }

    internal static void ResolveBids()
    {
        // Free requests live for one step and are dropped here whether or not any were used.
        _freeRequests.Clear();
        int count = _bids.Count;
        if (count == 0)
            return;

        // Greedy matching: each round takes the lowest untaken score across all wells. Latch is
        // skipped when the well already got a rail or the plug is already railed, so a plug
        // bidding on two wells goes to its better one and each well gets its best free plug. count
        // rounds suffice because each round takes one bid.
        for (int round = 0; round < count; round++)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                Bid bid = _bids[i];
                if (bid.Taken)
                    continue;
                if (best < 0 || bid.Score < _bids[best].Score)
                    best = i;
            }
            if (best < 0)
                break;

            // Bid is a struct, so the taken flag has to be written back into the list.
            Bid chosen = _bids[best];
            chosen.Taken = true;
            _bids[best] = chosen;
            try
            {
                if (chosen.W != null && chosen.W.Rail == null && chosen.Plug != null && !IsRailed(chosen.Plug))
                    Latch(chosen.W, chosen.Plug, chosen.T, false);
            }
            catch
            {
            }
        }
        _bids.Clear();
    }

    internal static float CompleteAt(Well w)
    {
        // Shell ports click just short of the far end: a 0.05 m rail gives 0.048 m, and never less
        // than 0.01 m.
        if (w.ShellPort)
            return Mathf.Max(0.01f, w.RailLen - WallBelowClick);
        // Magazines click at DepthFrac of the rail, clamped between min(0.01, half the rail) and
        // WallBelowClick short of the end. A 0.1 m rail at DepthFrac 0.9 gives 0.09 m; at
        // DepthFrac 1 it clamps to 0.098 m.
        return Mathf.Clamp(w.RailLen * Prefs.DepthFrac, Mathf.Min(0.01f, w.RailLen * 0.5f), w.RailLen - WallBelowClick);
    }

    // ---- latch ---------------------------------------------------------------

    internal static void Latch(Well w, AmmoPlug plug, float t, bool fromEject = false)
    {
        // Never joints a mag to a body of the player rig; the well's geometry is marked as missing
        // before returning.
        if (Geom.IsRigBody(w.GunRb))
        {
            w.HasGeom = false;
            L.W("refused to rail a mag to a player rig");
            return;
        }

        Magazine mag;
        Transform magT;
        Transform plugT;
        Rigidbody magRb;
        try
        {
            mag = plug.magazine;
            if (mag == null)
                return;
            magT = mag.transform;
            plugT = plug.transform;
            magRb = mag.GetComponent<Rigidbody>();
            if (magRb == null)
                return;
        }
        catch
        {
            return;
        }

        // A mag already jointed to this gun by something else is refused and the refusal counted;
        // a long enough run of refusals marks the well as having its own slide system.
        if (HasForeignGunJoint(magRb, w.GunRb, null))
        {
            if (L.Tracing)
                L.T("CATCH    '" + Names.Of(w.Socket) + "' skipped: the mag is already jointed to the gun by something else");
            NoteJointRefusal(w, plug);
            return;
        }

        // Joints on the mag that hang from the world are removed before the rail's joint is added.
        PurgeWorldJoints(magRb, null);
        Builtins.OwnHoldNow(w);
        Haptics.MuteCatch(Grips.HandOf(plug), Grips.GunHand(w));

        // Collider sets are gathered best-effort, and any of them may stay null if a lookup fails.
        Collider[] magCols = null;
        Collider[] gunCols = null;
        Collider[] gunHandCols = null;
        nint gunHandPtr = 0;
        try
        {
            magCols = Grips.SolidColliders(magT);
            gunCols = Wells.GunColliders(w);
            Hand gunHand = Grips.GunHand(w);
            gunHandCols = Grips.CollectHandColliders(gunHand);
            // The gun hand's pointer lets RefreshGunHand notice when a different hand takes the
            // gun mid-ride.
            gunHandPtr = Grips.PtrOf(gunHand);
        }
        catch
        {
        }

        float snapPos = 0f;
        float snapAng = 0f;
        // posed means a finite seat pose exists at depth t; snapPos and snapAng measure how far
        // the mag must move to reach it.
        bool posed = Geom.PoseAt(w, plug, t, out Vector3 pos, out Quaternion rot) && Safe.Finite(pos) && Safe.Finite(rot);
        if (posed)
        {
            snapPos = (pos - magT.position).magnitude;
            snapAng = Quaternion.Angle(magT.rotation, rot);
        }
        // More than 0.5 mm or 0.3° off the pose counts as off pose, which is eased or snapped.
        bool offPose = snapPos > SettleDonePos || snapAng > SettleDoneAng;
        float complete = CompleteAt(w);

        int plugId = 0;
        try
        {
            plugId = plug.GetInstanceID();
        }
        catch
        {
        }

        // Armed is true only when the catch starts at least 15 mm short of the click: with the
        // click at 0.09 m, a catch at 0.07 m is armed and one at 0.08 m is not. Bottom sits 4 cm
        // outside the shallower of the mouth and the catch depth.
        var rail = new Rail
        {
            Mag = mag,
            MagT = magT,
            MagRb = magRb,
            Plug = plug,
            PlugT = plugT,
            PlugId = plugId,
            MagCols = magCols,
            GunCols = gunCols,
            GunHandCols = gunHandCols,
            GunHandPtr = gunHandPtr,
            SnapPos0 = snapPos,
            SnapAng0 = snapAng,
            Armed = t < complete - 0.015f,
            LatchTime = Now,
            LatchT = t,
            LastT = t,
            Bottom = Mathf.Min(0f, t) - PullOffBelow,
            FromEject = fromEject,
        };

        // The smooth catch needs the setting, a pose, an offset worth easing and a successful
        // StartEase; it builds a soft joint whose sideways and angular axes are free while the
        // ease steers the mag.
        bool eased = Prefs.SmoothCatch != null && Prefs.SmoothCatch.Value && posed && offPose && StartEase(w, rail, t, complete);
        bool regrip = false;
        if (eased)
        {
            if (!BuildJoint(w, rail, true))
                return;
        }
        else
        {
            // Without the ease, an off-pose mag is teleported onto its seat pose. The body is
            // kinematic during the move and the joint build, then its original kinematic state is
            // put back.
            bool wasKinematic = false;
            try
            {
                wasKinematic = magRb.isKinematic;
            }
            catch
            {
            }
            if (posed && offPose)
            {
                try
                {
                    magRb.isKinematic = true;
                    magT.SetPositionAndRotation(pos, rot);
                    magRb.position = pos;
                    magRb.rotation = rot;
                }
                catch
                {
                }
            }
            bool built = BuildJoint(w, rail, false);
            try
            {
                magRb.isKinematic = wasKinematic;
            }
            catch
            {
            }
            // A failed joint build returns before the rail is registered, so nothing counts it as
            // live.
            if (!built)
                return;
        }

        // w.Rail, Live and _railed are set together here and undone together in Release.
        w.Rail = rail;
        Live++;
        if (plugId != 0)
            _railed.Add(plugId);
        StepLatches++;
        // Solver iterations are raised once the joint exists; RestoreSolver puts them back on
        // release.
        BoostSolver(rail, w.GunRb);
        rail.Shell = Wells.ShellSlides(w);
        // The gentle slide-out is a one-shot flag on the well, used up by this eject latch.
        rail.GentleOut = fromEject && w.GentleRelatch;
        w.GentleRelatch = false;
        // Only a fresh magazine catch can stick; eject re-catches and shells never do.
        if (!fromEject && !rail.Shell)
            StartSnag(w, rail, t, complete);

        try
        {
            // Offsets taken now let DrawLocked rebuild the socket pose from the gun body and put
            // the mag exactly on the line. PlugOff is the plug position in the mag's rotation
            // frame; any non-finite value turns drawing off for this rail.
            rail.PlugOff = Quaternion.Inverse(magT.rotation) * (plugT.position - magT.position);
            Transform gunT = w.GunRb.transform;
            Transform sockT = w.Socket.transform;
            rail.SockOffRot = Quaternion.Inverse(gunT.rotation) * sockT.rotation;
            rail.SockOffPos = Quaternion.Inverse(gunT.rotation) * (sockT.position - gunT.position);
            rail.OffsetsReady = Safe.Finite(rail.PlugOff) && Safe.Finite(rail.SockOffPos) && Safe.Finite(rail.SockOffRot);
        }
        catch
        {
            rail.OffsetsReady = false;
        }

        if (L.Tracing && !_loggedInterp)
        {
            _loggedInterp = true;
            string magInterp = "?";
            string gunInterp = "?";
            try
            {
                magInterp = magRb.interpolation.ToString();
            }
            catch
            {
            }
            try
            {
                gunInterp = w.GunRb.interpolation.ToString();
            }
            catch
            {
            }
            L.T("interpolation: mag=" + magInterp + " gun=" + gunInterp);
        }

        // With Tap On Catch off, the game's own buzz (a re-grip's grab) is muted for the catch.
        Haptics.MuteCatch(Grips.HandOf(plug), Grips.GunHand(w));
        // An eased catch never re-grips. Otherwise a snap beyond 4 mm or 4° re-seats the mag in
        // the hand, unless the mag is in this mod's own palm hold.
        if (!rail.Settling && posed && Prefs.Reseat.Value)
        {
            if (snapPos > SnapPosLimit || snapAng > SnapAngLimit)
            {
                if (!Palms.OwnPalmActive(mag))
                    regrip = Grips.ReSeat(mag);
            }
        }

        // Collisions between mag, gun and hands are switched off for the ride.
        Grips.CollectMagHand(rail, plug);
        Grips.SetMagGunIgnores(rail, true);
        try
        {
            // The well's trigger is turned off while the rail holds the mag, and AppliedOn is
            // cleared to match.
            if (w.Trigger != null)
            {
                w.Trigger.enabled = false;
                w.AppliedOn = false;
            }
        }
        catch
        {
        }
        // Other plugs hovering at the socket are evicted as the catch happens.
        Wells.EvictHovered(w, "catch");
        Wells.NoteLatched(w);
        Grips.Buzz(plug, BuzzKind.Catch);
        if (fromEject)
            Stats.Ejects++;
        else
            Stats.Catches++;

        if (L.Tracing)
        {
            L.T($"LATCH    '{Names.Of(w.Socket)}' {(fromEject ? "(eject) " : "")}t0={t:F3} rail={w.RailLen:F3} click={complete:F3} "
                + $"armed={rail.Armed} snap={snapPos * 1000f:F0}mm/{snapAng:F0}deg smooth={rail.Settling} regrip={regrip} "
                + $"magHandBodies={(rail.HandRbs != null ? rail.HandRbs.Count : 0)} "
                + $"gunHandCols={(gunHandCols != null ? gunHandCols.Length : 0)}"
                + (rail.Shell ? " [shell]" : "")
                + (rail.GentleOut ? " [gentle]" : "")
                + (rail.Snag ? $" [sticks at {rail.SnagT:F3}]" : ""));
        }
    }

    private static bool BuildJoint(Well w, Rail rail, bool soft)
    {
        ConfigurableJoint joint = null;
        try
        {
            joint = rail.MagRb.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = w.GunRb;
            // The joint's primary axis is the well axis in the mag's local space, so x motion is
            // the slide. The secondary axis is any perpendicular; when the axis is within about 2°
            // of vertical its cross with up is too short and right is used.
            Vector3 axis = rail.MagT.InverseTransformDirection(Geom.AxisW(w));
            joint.axis = axis;
            Vector3 secondary = Vector3.Cross(axis, Vector3.up);
            if (secondary.sqrMagnitude < 0.001f)
                secondary = Vector3.Cross(axis, Vector3.right);
            joint.secondaryAxis = secondary.normalized;

            // A soft joint frees the sideways and angular axes so the ease can move the mag; a
            // hard joint locks them. The slide itself is free unless the rail is parked.
            ConfigurableJointMotion locked = soft ? ConfigurableJointMotion.Free : ConfigurableJointMotion.Locked;
            joint.xMotion = rail.Parked ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Free;
            joint.yMotion = locked;
            joint.zMotion = locked;
            joint.angularXMotion = locked;
            joint.angularYMotion = locked;
            joint.angularZMotion = locked;

            ApplyDrag(joint, Prefs.Drag);
            rail.DragApplied = Prefs.Drag;
            // Mag and gun do not collide through the joint, and the connected anchor is not worked
            // out automatically; Park and SnagLimit set it explicitly from the current pose.
            joint.enableCollision = false;
            joint.enablePreprocessing = false;
            joint.autoConfigureConnectedAnchor = false;
            rail.Joint = joint;
            return true;
        }
        catch
        {
            // A half-configured joint is destroyed, so a failed build leaves no component behind.
            try
            {
                if (joint != null)
                    Object.Destroy(joint);
            }
            catch
            {
            }
            return false;
        }
    }

    // ---- ease ----------------------------------------------------------------

    private static bool StartEase(Well w, Rail rail, float t, float complete)
    {
        try
        {
            // Records how far the plug sits from the centreline, in socket space so it follows the
            // gun, and the mag's rotation relative to its seat; the ease then shrinks both to
            // zero.
            if (!Geom.SeatRotation(w, rail.Plug, out Quaternion seat) || !Safe.Finite(seat))
                return false;

            Transform sockT = w.Socket.transform;
            Vector3 axis = Geom.AxisW(w);
            Vector3 fromBase = rail.PlugT.position - Geom.BaseW(w);
            Vector3 lateral = fromBase - axis * Vector3.Dot(fromBase, axis);
            rail.OffSL = sockT.InverseTransformDirection(lateral);
            rail.RotOff = Quaternion.Inverse(seat) * rail.MagT.rotation;
            if (!Safe.Finite(rail.OffSL) || !Safe.Finite(rail.RotOff))
                return false;

            rail.Ease = 1f;
            rail.EaseProgress = 0f;
            rail.EaseClock = 0f;
            rail.EaseFrom = t;
            // The ease aims to finish by EaseIntoMouth deep and by half way to the click, clamped
            // to 8–25 mm. Caught at -0.01 m with the click at 0.09 m: min(0.015, 0.05) = 0.015 m.
            // Caught at 0.004 m: min(0.001, 0.043) is clamped up to 0.008 m.
            rail.EaseLen = Mathf.Clamp(Mathf.Min(EaseIntoMouth - t, (complete - t) * 0.5f), EaseLenMin, EaseLenMax);
            rail.Settling = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool StepEase(Well w, Rail rail, bool held)
    {
        // Falls back to the last known depth if the plug position can't be read.
        float t = rail.LastT;
        try
        {
            t = Geom.Axial(w, rail.PlugT.position);
        }
        catch
        {
        }

        float step = RealStep;
        // The clock reaches 1 after EaseTime of real time while held, or EaseTimeFree unheld.
        rail.EaseClock += step / (held ? EaseTime : EaseTimeFree);
        // Progress is the further along of depth and clock, but can rise by at most one step over
        // EaseMinTime: with a 0.02 s step that is 0.25 per step, so even a jump in depth takes at
        // least four steps.
        float byDepth = rail.EaseLen > 0f ? (t - rail.EaseFrom) / rail.EaseLen : 1f;
        float progress = Mathf.Min(Mathf.Clamp01(Mathf.Max(byDepth, rail.EaseClock)), rail.EaseProgress + step / EaseMinTime);
        // An armed mag within EaseClickGap of the click finishes at once, past the rate cap.
        if (rail.Armed && t >= CompleteAt(w) - EaseClickGap)
            progress = 1f;
        // Progress never moves back, even if the mag is pulled back out.
        if (progress < rail.EaseProgress)
            progress = rail.EaseProgress;
        rail.EaseProgress = progress;

        if (progress >= 0.999f)
        {
            rail.Ease = 0f;
            return true;
        }
        // Ease is 1 minus the smoothstep of progress: 0.25 gives 0.84, 0.5 gives 0.5, 0.75 gives
        // 0.16.
        rail.Ease = 1f - progress * progress * (3f - 2f * progress);
        return false;
    }

    private static bool Land(Well w, Rail rail)
    {
        // Swaps the soft ease joint for a hard one; inside a tick the old joint is destroyed at
        // once, so the two never act in the same step. Returns what BuildJoint returns.
        ConfigurableJoint joint = rail.Joint;
        rail.Joint = null;
        try
        {
            if (joint != null)
            {
                if (InTick)
                    Object.DestroyImmediate(joint);
                else
                    Object.Destroy(joint);
            }
        }
        catch
        {
        }
        rail.Settling = false;
        rail.Ease = 0f;
        return BuildJoint(w, rail, false);
    }

    private static Quaternion HeldRotation(Rail rail, Quaternion seat)
    {
        // With no ease running the seat rotation is the target; during the ease the mag's
        // latch-time rotation offset is blended in by Ease, 1 at the start and 0 at the end.
        if (!rail.Settling || rail.Ease <= 0f)
            return seat;
        return seat * Quaternion.Slerp(Quaternion.identity, rail.RotOff, rail.Ease);
    }

    private static Vector3 HeldOffset(Well w, Rail rail)
    {
        // The latch-time sideways offset, kept in socket space and scaled by Ease, so the target
        // line slides from where the mag was caught onto the true centreline.
        if (!rail.Settling || rail.Ease <= 0f)
            return Vector3.zero;
        try
        {
            return w.Socket.transform.TransformDirection(rail.OffSL) * rail.Ease;
        }
        catch
        {
            return Vector3.zero;
        }
    }

    // ---- solver ----------------------------------------------------------------

    private static void BoostSolver(Rail rail, Rigidbody gunRb)
    {
        try
        {
            // Original iteration counts are saved before raising them to at least SolverIters and
            // SolverVelIters; -1 means nothing was saved, and RestoreSolver then leaves the body
            // alone.
            rail.MagIt0 = rail.MagRb.solverIterations;
            rail.MagVelIt0 = rail.MagRb.solverVelocityIterations;
            rail.MagRb.solverIterations = Mathf.Max(rail.MagIt0, SolverIters);
            rail.MagRb.solverVelocityIterations = Mathf.Max(rail.MagVelIt0, SolverVelIters);
        }
        catch
        {
            rail.MagIt0 = rail.MagVelIt0 = -1;
        }

        try
        {
            if (gunRb == null)
                return;
            rail.GunRb = gunRb;
            // If another rail on the same gun body already boosted it, that rail's saved originals
            // are copied; reading the gun now would save the boosted counts and later restore
            // those.
            Rail other = OtherRailOn(gunRb, rail);
            if (other != null && other.GunIt0 >= 0)
            {
                rail.GunIt0 = other.GunIt0;
                rail.GunVelIt0 = other.GunVelIt0;
            }
            else
            {
                rail.GunIt0 = gunRb.solverIterations;
                rail.GunVelIt0 = gunRb.solverVelocityIterations;
            }
            gunRb.solverIterations = Mathf.Max(rail.GunIt0, SolverIters);
            gunRb.solverVelocityIterations = Mathf.Max(rail.GunVelIt0, SolverVelIters);
        }
        catch
        {
            rail.GunIt0 = rail.GunVelIt0 = -1;
        }
    }

    private static Rail OtherRailOn(Rigidbody gunRb, Rail not)
    {
        if (gunRb == null || Live <= 0)
            return null;
        try
        {
            // Bodies are compared by native pointer; the first other rail found on the same gun is
            // returned.
            nint gunPtr = gunRb.Pointer;
            foreach (Well well in Wells.Snapshot())
            {
                Rail rail = well.Rail;
                if (rail != null && !ReferenceEquals(rail, not) && rail.GunRb != null && rail.GunRb.Pointer == gunPtr)
                    return rail;
            }
        }
        catch
        {
        }
        return null;
    }

    private static void RestoreSolver(Rail rail)
    {
        try
        {
            if (rail.MagRb != null && rail.MagIt0 >= 0)
            {
                rail.MagRb.solverIterations = rail.MagIt0;
                rail.MagRb.solverVelocityIterations = rail.MagVelIt0;
            }
        }
        catch
        {
        }
        try
        {
            // The gun's counts come back only when no other rail still rides it, so the last rail
            // off the gun restores them.
            if (rail.GunRb != null && rail.GunIt0 >= 0 && OtherRailOn(rail.GunRb, rail) == null)
            {
                rail.GunRb.solverIterations = rail.GunIt0;
                rail.GunRb.solverVelocityIterations = rail.GunVelIt0;
            }
        }
        catch
        {
        }
        // Clearing the saved values makes a second restore on this rail do nothing.
        rail.MagIt0 = rail.GunIt0 = -1;
    }

    private static void ApplyDrag(ConfigurableJoint j, float drag)
    {
        // A pure damper on the slide axis with no spring: it resists axial speed in proportion to
        // the drag setting and never pulls toward a position. maximumForce is unlimited, so the
        // damping is never capped.
        JointDrive drive = default(JointDrive);
        drive.positionSpring = 0f;
        drive.positionDamper = drag;
        drive.maximumForce = float.MaxValue;
        j.xDrive = drive;
    }

    private static void FinishHandRestore(Rail rail)
    {
        // Puts the mag hand's bodies back and clears the list and timer, so this runs once per
        // rail.
        if (rail.HandRbs == null)
            return;
        Grips.RestoreHandBodies(rail);
        rail.HandRbs = null;
        rail.HandRestoreAt = -1f;
    }

    // ---- parking ---------------------------------------------------------------

    private static void Park(Rail rail, Transform gunT, float t, string why)
    {
        if (rail.Joint == null || rail.Parked)
            return;
        try
        {
            // Pins the joint's connected anchor to where the mag's anchor is now, in gun space,
            // and locks the slide, so the mag holds this depth. A stick limit no longer applies
            // once parked.
            Vector3 anchor = gunT.InverseTransformPoint(rail.MagT.TransformPoint(rail.Joint.anchor));
            rail.Joint.connectedAnchor = anchor;
            rail.Joint.xMotion = ConfigurableJointMotion.Locked;
            rail.Parked = true;
            rail.SnagLimitOn = false;
            rail.BrakeHeldCounted = false;
            Stats.Parks++;
            L.T($"PARK     t={t:F3} ({why})");
        }
        catch
        {
        }
    }

    private static void Repark(Rail rail, Transform gunT)
    {
        if (rail.Joint == null)
            return;
        try
        {
            // Moves the lock point to the mag's current depth without changing the joint's motion
            // settings.
            rail.Joint.connectedAnchor = gunT.InverseTransformPoint(rail.MagT.TransformPoint(rail.Joint.anchor));
        }
        catch
        {
        }
    }

    private static float StallWindowFor(Well w)
    {
        // The window is 45 mm or 35% of the rail, whichever is less, scaled from 1 down to
        // StallScaleAtMax as DepthFrac goes from 0.75 to 1. A 0.1 m rail at DepthFrac 0.875:
        // min(0.045, 0.035) = 0.035, times 0.75 = 0.02625 m.
        float window = Mathf.Min(StallWindow, w.RailLen * 0.35f);
        float deep = Mathf.Clamp01((Prefs.DepthFrac - 0.75f) / 0.25f);
        return window * Mathf.Lerp(1f, StallScaleAtMax, deep);
    }

    private static void RefreshGunHand(Well w, Rail rail)
    {
        try
        {
            Hand gunHand = Grips.GunHand(w);
            nint ptr = Grips.PtrOf(gunHand);
            // With the same hand there is nothing to do; a new hand gets collisions with the old
            // hand's colliders re-enabled, and its own collider set and pointer recorded.
            if (ptr == rail.GunHandPtr)
                return;
            Grips.Pairs(rail.MagCols, rail.GunHandCols, false);
            rail.GunHandCols = Grips.CollectHandColliders(gunHand);
            rail.GunHandPtr = ptr;
            if (L.Tracing)
                L.T($"GUN-HAND changed mid-ride; gunHandCols={(rail.GunHandCols != null ? rail.GunHandCols.Length : 0)}");
        }
        catch
        {
        }
    }

    // ---- steering (ride the line) ------------------------------------------------

    private static float HoldRotation(Well w, Rail rail)
    {
        try
        {
            if (!Geom.SeatRotation(w, rail.Plug, out Quaternion seat))
                return 0f;
            if (!Safe.Finite(seat))
                return 0f;

            Quaternion target = HeldRotation(rail, seat);
            try
            {
                // Matching the gun's angular velocity keeps the mag from turning relative to the
                // gun between corrections.
                rail.MagRb.angularVelocity = w.GunRb.angularVelocity;
            }
            catch
            {
            }

            Quaternion current = rail.MagT.rotation;
            float angle = Quaternion.Angle(current, target);
            // Below 0.01° the mag is left as it is.
            if (angle <= 0.01f)
                return angle;

            // Rotates about the plug rather than the mag's origin, so the plug stays on the line
            // while the body turns to the target; HoldMaxRot keeps the largest correction made.
            Vector3 pivot = rail.PlugT.position;
            Quaternion delta = target * Quaternion.Inverse(current);
            Vector3 pos = pivot + delta * (rail.MagT.position - pivot);
            if (!Safe.Finite(pos))
                return angle;

            rail.MagRb.rotation = target;
            rail.MagRb.position = pos;
            rail.MagT.SetPositionAndRotation(pos, target);
            if (angle > rail.HoldMaxRot)
                rail.HoldMaxRot = angle;
            return angle;
        }
        catch
        {
            return 0f;
        }
    }

    private static bool HoldLine(Well w, Rail rail, bool held, out float t, out float latErr)
    {
        t = 0f;
        latErr = 0f;
        try
        {
            Vector3 axis = Geom.AxisW(w);
            Vector3 fromBase = rail.PlugT.position - Geom.BaseW(w);
            // t is the plug's depth along the axis; a non-finite depth reports failure.
            t = Vector3.Dot(fromBase, axis);
            if (float.IsNaN(t) || float.IsInfinity(t))
                return false;
            // With line locking off and no ease running, only t is reported and nothing is
            // steered.
            if (!Prefs.LockLine.Value && !rail.Settling)
                return true;

            // lateral is the sideways miss from the target line, which during an ease is shifted
            // by HeldOffset.
            Vector3 lateral = fromBase - axis * t - HeldOffset(w, rail);
            float err = lateral.magnitude;
            latErr = err;
            // More than 0.6 m off the line means the mag has left the rail, and false is returned.
            if (err > LineGiveUp)
                return false;

            // The gun shares the correction only when the player holds the plug, the setting is on
            // and the gun body is not kinematic.
            bool gunFollows = held && Prefs.GunFollows.Value;
            if (gunFollows)
            {
                try
                {
                    gunFollows = !w.GunRb.isKinematic;
                }
                catch
                {
                    gunFollows = false;
                }
            }

            if (err > LineDeadband && Safe.Finite(lateral))
            {
                bool magMoved = !gunFollows;
                if (gunFollows)
                {
                    float len = lateral.magnitude;
                    // The gun moves toward the mag by at most FollowStepMax per step and the mag
                    // takes the rest: a 5 mm miss moves the gun 3 mm and the mag 2 mm back. Body
                    // and transform are both moved so the change shows at once.
                    Vector3 gunStep = len > FollowStepMax ? lateral * (FollowStepMax / len) : lateral;
                    Vector3 rest = lateral - gunStep;
                    Transform gunT = w.GunRb.transform;
                    w.GunRb.position += gunStep;
                    gunT.position = gunT.position + gunStep;
                    if (rest.sqrMagnitude > 1e-10f)
                    {
                        rail.MagRb.position -= rest;
                        rail.MagT.position -= rest;
                        magMoved = true;
                    }
                }
                else
                {
                    rail.MagRb.position -= lateral;
                    rail.MagT.position -= lateral;
                }

                // Statistics only count misses over 4 mm, so small jitter is not recorded.
                if (err > 0.004f)
                {
                    if (err > rail.HoldMaxLat)
                        rail.HoldMaxLat = err;
                    if (gunFollows)
                        rail.HoldGunSteps++;
                    if (magMoved)
                        rail.HoldMagSteps++;
                }
            }

            // Sideways relative velocity at the plug is removed as well; the gun takes up to
            // FollowSpeedMax of it, so 0.5 m/s sideways gives the gun 0.4 and the mag 0.1.
            Vector3 plugPos = rail.PlugT.position;
            Vector3 gunVel = w.GunRb.GetPointVelocity(plugPos);
            Vector3 relVel = rail.MagRb.GetPointVelocity(plugPos) - gunVel;
            Vector3 sideVel = relVel - axis * Vector3.Dot(relVel, axis);
            if (sideVel.sqrMagnitude > 1e-08f && Safe.Finite(sideVel))
            {
                if (gunFollows)
                {
                    float speed = sideVel.magnitude;
                    Vector3 gunPart = speed > FollowSpeedMax ? sideVel * (FollowSpeedMax / speed) : sideVel;
                    w.GunRb.velocity += gunPart;
                    Vector3 rest = sideVel - gunPart;
                    if (rest.sqrMagnitude > 1e-08f)
                        rail.MagRb.velocity -= rest;
                }
                else
                {
                    rail.MagRb.velocity -= sideVel;
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---- drawing the locked pose ----------------------------------------------------

    internal static void DrawLocked()
    {
        // Sets each railed mag's transform to its exact pose on the line, worked out from the body
        // poses; UndrawLocked puts the transform back.
        if (Live <= 0)
            return;

        foreach (Well well in Wells.Snapshot())
        {
            Rail rail = well.Rail;
            if (rail == null || rail.Joint == null || !rail.OffsetsReady)
                continue;
            try
            {
                if (well.GunRb == null || rail.MagRb == null || rail.MagT == null || well.Socket == null)
                    continue;

                // The socket pose is rebuilt from the gun body and the latch-time offsets, not
                // read from the socket transform.
                Quaternion gunRot = well.GunRb.rotation;
                Quaternion sockRot = gunRot * rail.SockOffRot;
                Vector3 sockPos = well.GunRb.position + gunRot * rail.SockOffPos;
                Vector3 axis = (sockRot * well.AxisSL).normalized;
                Vector3 mouth = sockPos + axis * well.MouthOffset;
                if (well.MouthShiftLen != 0f)
                    mouth += (sockRot * well.MouthShiftDirSL).normalized * well.MouthShiftLen;

                // Depth comes from the mag body pose and PlugOff, capped at RailLen, so a mag past
                // the end is drawn at the end.
                float t = Mathf.Min(Vector3.Dot(rail.MagRb.position + rail.MagRb.rotation * rail.PlugOff - mouth, axis), well.RailLen);
                if (!Geom.SeatRotation(well, rail.Plug, out Quaternion seat) || !Safe.Finite(seat))
                    continue;
                seat = HeldRotation(rail, seat);
                // Puts the plug on the line at depth t, plus any ease offset, with the mag at its
                // seat rotation.
                Vector3 pos = Geom.BaseW(well) + Geom.AxisW(well) * t + HeldOffset(well, rail) - seat * rail.PlugOff;
                if (!Safe.Finite(pos))
                    continue;

                Transform magT = rail.MagT;
                // If the transform is still exactly where the last draw left it, the saved pose is
                // kept; otherwise the current pose becomes the one to put back. A second draw
                // without an undraw therefore never saves the drawn pose as the real one.
                bool stillDrawn = rail.Drawn
                    && (magT.position - rail.DrawnPos).sqrMagnitude < 1e-12f
                    && Quaternion.Angle(magT.rotation, rail.DrawnRot) < 0.001f;
                if (!stillDrawn)
                {
                    rail.SavedPos = magT.position;
                    rail.SavedRot = magT.rotation;
                }
                magT.SetPositionAndRotation(pos, seat);
                rail.DrawnPos = magT.position;
                rail.DrawnRot = magT.rotation;
                rail.Drawn = true;
            }
            catch
            {
            }
        }
    }

    internal static void UndrawLocked()
    {
        if (Live <= 0)
            return;
        foreach (Well well in Wells.Snapshot())
        {
            Rail rail = well.Rail;
            if (rail != null && rail.Drawn)
                Undraw(rail);
        }
    }

    private static void Undraw(Rail rail)
    {
        // The saved pose is put back only if nothing moved the transform since the draw; a pose
        // set by something else in between is kept.
        rail.Drawn = false;
        try
        {
            Transform magT = rail.MagT;
            if (magT == null)
                return;
            if ((magT.position - rail.DrawnPos).sqrMagnitude < 1e-12f && Quaternion.Angle(magT.rotation, rail.DrawnRot) < 0.001f)
                magT.SetPositionAndRotation(rail.SavedPos, rail.SavedRot);
        }
        catch
        {
        }
    }

    // ---- release ---------------------------------------------------------------

    internal static void Release(Well w, string why, float deferRestore = 0f)
    {
        // w.Rail is cleared first, so anything called during teardown sees the well as free.
        Rail rail = w.Rail;
        w.Rail = null;
        if (rail == null)
            return;
        if (Live > 0)
            Live--;
        if (rail.Drawn)
            Undraw(rail);
        // Once off this set the plug can be caught again, after any cooldown.
        if (rail.PlugId != 0)
            _railed.Remove(rail.PlugId);
        RestoreSolver(rail);

        try
        {
            // Inside a tick the joint is destroyed at once so the mag is free in this step; if
            // that throws, a deferred Destroy is tried.
            if (rail.Joint != null)
            {
                if (InTick)
                    Object.DestroyImmediate(rail.Joint);
                else
                    Object.Destroy(rail.Joint);
            }
        }
        catch
        {
            try
            {
                if (rail.Joint != null)
                    Object.Destroy(rail.Joint);
            }
            catch
            {
            }
        }

        // A positive delay hands the collision and hand-body restore to ProcessDying; zero
        // restores them now.
        if (deferRestore > 0f)
        {
            _dying.Add(new KeyValuePair<Rail, float>(rail, Time.unscaledTime + deferRestore));
        }
        else
        {
            Grips.SetMagGunIgnores(rail, false);
            Grips.RestoreHandBodies(rail);
        }
        // Pass-through ignores are queued on their own and wait for the colliders to separate.
        SchedulePassRestore(rail);

        if (L.Tracing)
            L.T($"RAIL-END '{Names.Of(w.Socket)}' ({why})");
    }

    internal static void TryRelatchEjected(Well w)
    {
        try
        {
            // Only magazine wells with geometry, a trigger, no rail, a gun body and a remembered
            // last mag qualify.
            if (!w.HasGeom || w.SingleRound || w.ShellPort || w.Trigger == null || w.Rail != null || w.LastMag == null || w.GunRb == null)
                return;

            Magazine mag = w.LastMag;
            if (!mag.gameObject.activeInHierarchy || mag.isMagazineInserted)
                return;
            AmmoPlug plug = mag.magazinePlug;
            if (plug == null || IsRailed(plug))
                return;
            if (OnCooldown(plug, Now))
                return;
            if (Palms.IsPalmed(mag))
                return;
            if (Builtins.MagHasOwnSlide(mag, plug.GetInstanceID()))
                return;
            // Skipped when the mag or the gun is held only by someone else.
            if (Grips.HeldOnlyByOthers(plug.host) || Grips.HeldOnlyByOthers(w.Socket.host))
                return;

            // The ejected mag must lie between 2 cm outside the mouth and 3 cm past the rail's
            // end, and within RelatchAngle of its seat; the catch depth is capped at RailLen.
            float t = Geom.Axial(w, plug.transform.position);
            if (t < -0.02f || t > w.RailLen + 0.03f)
                return;
            if (!Geom.SeatRotation(w, plug, out Quaternion seat))
                return;
            if (Quaternion.Angle(seat, mag.transform.rotation) > RelatchAngle)
                return;

            Latch(w, plug, Mathf.Min(t, w.RailLen), true);
        }
        catch
        {
        }
    }

    internal static string Describe(Well w)
    {
        // Builds a one-line status of the well's rail in millimetres, or returns null when there
        // is none.
        Rail rail = w == null ? null : w.Rail;
        if (rail == null)
            return null;
        try
        {
            float t = rail.LastT;
            try
            {
                t = Geom.Axial(w, rail.PlugT.position);
            }
            catch
            {
            }
            bool held = Grips.IsHeld(rail.Plug);
            return $"on the rail: '{Names.Of(rail.Mag)}' at {t * 1000f:F0} of {w.RailLen * 1000f:F0} mm (click at {CompleteAt(w) * 1000f:F0}), "
                + $"held={held} armed={rail.Armed} parked={rail.Parked} settling={rail.Settling} "
                + (rail.FromEject ? "on its way out" : "going in")
                + (rail.EverHeld ? ", held at some point" : "")
                + (float.IsPositiveInfinity(rail.CeilingT) ? "" : $", can only slide out below {rail.CeilingT * 1000f:F0} mm")
                + $", {Now - rail.LatchTime:F1} s on the rail, hand bodies off={(rail.HandRbs == null ? 0 : rail.HandRbs.Count)}";
        }
        catch
        {
            return "on the rail: ?";
        }
    }

    internal static bool IsRailed(AmmoPlug plug)
    {
        try
        {
            // A plug whose ID can't be read counts as not railed.
            return _railed.Contains(plug.GetInstanceID());
        }
        catch
        {
            return false;
        }
    }

    private static bool OnCooldown(AmmoPlug plug, float now)
    {
        // True while the recorded deadline is still ahead; plugs with no entry are never on
        // cooldown.
        if (_cooldown.Count == 0)
            return false;
        try
        {
            if (_cooldown.TryGetValue(plug.GetInstanceID(), out float until))
                return now < until;
        }
        catch
        {
        }
        return false;
    }

    private static void SetCooldown(AmmoPlug plug, float until)
    {
        try
        {
            // Expired entries are pruned only once the map passes 24 entries, so it stays small
            // without a sweep on every call.
            if (_cooldown.Count > 24)
            {
                float now = Time.unscaledTime;
                var expired = new List<int>();
                foreach (KeyValuePair<int, float> entry in _cooldown)
                {
                    if (entry.Value < now)
                        expired.Add(entry.Key);
                }
                for (int i = 0; i < expired.Count; i++)
                    _cooldown.Remove(expired[i]);
            }
            _cooldown[plug.GetInstanceID()] = until;
        }
        catch
        {
        }
    }

    // ---- joints that are not ours ----------------------------------------------------

    private static bool HasForeignGunJoint(Rigidbody magRb, Rigidbody gunRb, Rail keep)
    {
        if (magRb == null || gunRb == null)
            return false;
        try
        {
            // Looks both ways: a ConfigurableJoint on the mag connected to the gun, skipping
            // keep's joint, or one on the gun connected to the mag. Other joint types are not
            // checked.
            nint keepPtr = 0;
            try
            {
                if (keep != null && keep.Joint != null)
                    keepPtr = keep.Joint.Pointer;
            }
            catch
            {
            }

            var magJoints = magRb.GetComponents<ConfigurableJoint>();
            if (magJoints != null)
            {
                for (int i = 0; i < magJoints.Length; i++)
                {
                    ConfigurableJoint joint = magJoints[i];
                    if (joint == null || joint.Pointer == keepPtr)
                        continue;
                    Rigidbody other = joint.connectedBody;
                    if (other != null && other.Pointer == gunRb.Pointer)
                        return true;
                }
            }

            var gunJoints = gunRb.GetComponents<ConfigurableJoint>();
            if (gunJoints != null)
            {
                for (int i = 0; i < gunJoints.Length; i++)
                {
                    ConfigurableJoint joint = gunJoints[i];
                    if (joint == null)
                        continue;
                    Rigidbody other = joint.connectedBody;
                    if (other != null && other.Pointer == magRb.Pointer)
                        return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    private static bool JointRefused(int plugId)
    {
        // Expired entries are removed when read.
        if (!_jointRefused.TryGetValue(plugId, out float until))
            return false;
        if (Now < until)
            return true;
        _jointRefused.Remove(plugId);
        return false;
    }

    private static void NoteJointRefusal(Well w, AmmoPlug plug)
    {
        int id = 0;
        try
        {
            id = plug.GetInstanceID();
        }
        catch
        {
        }
        if (id != 0)
        {
            // The map is simply emptied once it passes 16 entries.
            if (_jointRefused.Count > 16)
                _jointRefused.Clear();
            _jointRefused[id] = Now + JointRefuseFor;
        }

        // A refusal streak starts fresh when none is running or the last refusal was over a second
        // ago. Once a streak spans JointRefuseLearn the gun is marked foreign: refusals at 0, 0.5
        // and 0.9 s do it at 0.9 s.
        if (w.JointRefusedSince <= 0f || Now - w.JointRefusedLast > 1f)
            w.JointRefusedSince = Now;
        w.JointRefusedLast = Now;
        if (Now - w.JointRefusedSince >= JointRefuseLearn)
        {
            w.JointRefusedSince = 0f;
            MarkForeign(w, "something else kept the mag jointed to the gun at the catch");
        }
    }

    private static void MarkForeign(Well w, string why)
    {
        if (w.ForeignSystem)
            return;
        // When Builtins is on, the verdict goes to Builtins.Learn instead of setting ForeignSystem
        // here.
        if (Builtins.On)
        {
            Builtins.Learn(w, Builtins.Kind.OwnSlide, why, true);
            return;
        }
        w.ForeignSystem = true;
        L.M($"'{Names.Of(w.Socket)}' has its own mag slide system ({why}); MagSlidePrivate leaves that gun alone");
    }

    private static void PurgeWorldJoints(Rigidbody magRb, Rail keep)
    {
        try
        {
            var joints = magRb.GetComponents<ConfigurableJoint>();
            if (joints == null)
                return;
            for (int i = 0; i < joints.Length; i++)
            {
                ConfigurableJoint joint = joints[i];
                if (joint == null)
                    continue;
                if (keep != null && keep.Joint != null && joint.GetInstanceID() == keep.Joint.GetInstanceID())
                    continue;
                // Only joints with no connected body, anchored to the world, are removed; joints
                // to other bodies stay.
                if (joint.connectedBody != null)
                    continue;
                L.T("purged a world-anchored joint on the mag");
                Object.Destroy(joint);
            }
        }
        catch
        {
        }
    }

    // ---- deferred restores ----------------------------------------------------

    internal static void ProcessDying()
    {
        // Pass restores and shell reveals run on every call, before the early return for an empty
        // dying list.
        ProcessPassRestores();
        ShowHiddenShells(false);
        if (_dying.Count == 0)
            return;

        float now = Time.unscaledTime;
        bool restored = false;
        // Walks backward so RemoveAt keeps the remaining indices valid.
        for (int i = _dying.Count - 1; i >= 0; i--)
        {
            if (now < _dying[i].Value)
                continue;
            Rail rail = _dying[i].Key;
            _dying.RemoveAt(i);
            Grips.SetMagGunIgnores(rail, false);
            Grips.RestoreHandBodies(rail);
            restored = true;
        }
        // Restoring a dead rail's pairs can re-enable collisions a live rail still wants ignored,
        // such as with the same gun, so live rails reapply theirs.
        if (restored)
            ReassertLive();
    }

    internal static void AddBodiesInUse(HashSet<nint> into)
    {
        try
        {
            Well[] wells = Wells.Snapshot();
            for (int i = 0; i < wells.Length; i++)
            {
                Rail rail = wells[i].Rail;
                // Collects native pointers of hand bodies still held off, by live rails that have
                // not freed their hands and by rails waiting in _dying.
                if (rail != null && !rail.HandsFreed && wells[i].Socket != null)
                    AddBodies(rail, into);
            }
            for (int i = 0; i < _dying.Count; i++)
                AddBodies(_dying[i].Key, into);
        }
        catch
        {
        }
    }

    private static void AddBodies(Rail r, HashSet<nint> into)
    {
        if (r == null || r.HandRbs == null)
            return;
        for (int i = 0; i < r.HandRbs.Count; i++)
        {
            try
            {
                Rigidbody body = r.HandRbs[i];
                if (body != null)
                    into.Add(body.Pointer);
            }
            catch
            {
            }
        }
    }

    internal static void ReassertLive()
    {
        try
        {
            foreach (Well well in Wells.Snapshot())
            {
                Rail rail = well.Rail;
                if (rail == null)
                    continue;
                try
                {
                    // Reapplies the mag-gun ignores, the mag-hand setup and the pass-through pairs on
                    // every live rail.
                    Grips.SetMagGunIgnores(rail, true);
                    Grips.ReapplyMagHand(rail);
                    ReassertPass(rail);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    internal static void FlushDying()
    {
        // Restores everything pending at once, whatever the deadlines or overlaps.
        FlushPassRestores();
        for (int i = _dying.Count - 1; i >= 0; i--)
        {
            try
            {
                Grips.SetMagGunIgnores(_dying[i].Key, false);
                Grips.RestoreHandBodies(_dying[i].Key);
            }
            catch
            {
            }
        }
        _dying.Clear();
    }

    internal static void Reset()
    {
        // Hidden shells are shown before the lists are dropped, so no renderer stays off; live
        // rails, dying rails and pass restores are not touched here.
        ShowHiddenShells(true);
        _shellsIn.Clear();
        _railed.Clear();
        _cooldown.Clear();
        _bids.Clear();
        _cands.Clear();
        _selfLoaders.Clear();
        _freeRequests.Clear();
        _magInfo.Clear();
        _jointRefused.Clear();
        ForcePulls.Reset();
    }

    // ---- mag info ----------------------------------------------------------------

    private static MagInfo InfoOf(Magazine mag, int id)
    {
        if (_magInfo.TryGetValue(id, out MagInfo info))
            return info;

        // Unknown data leaves Platform null and Rounds -1, and is cached all the same; the whole
        // cache is dropped once it passes 256 entries.
        info = new MagInfo { Platform = null, Rounds = -1 };
        try
        {
            MagazineState state = mag == null ? null : mag.magazineState;
            var data = state == null ? null : state.magazineData;
            if (data != null)
            {
                info.Platform = data.platform;
                info.Rounds = data.rounds;
            }
        }
        catch
        {
        }
        if (_magInfo.Count > 256)
            _magInfo.Clear();
        _magInfo[id] = info;
        return info;
    }

    private static bool IsSingleRound(Magazine mag, int id)
    {
        return InfoOf(mag, id).Rounds == 1;
    }

    private static bool PlatformMatches(Well w, Magazine mag, int id)
    {
        string gunPlatform = w.GunPlatform;
        // A missing platform on either side counts as a match; otherwise the strings must be
        // equal.
        if (string.IsNullOrEmpty(gunPlatform))
            return true;
        string magPlatform = InfoOf(mag, id).Platform;
        if (string.IsNullOrEmpty(magPlatform))
            return true;
        return gunPlatform == magPlatform;
    }

    // ---- pass-through ----------------------------------------------------------

    private static bool PassesThrough(Rail rail)
    {
        // Only a mag riding out after an eject passes through other held mags and hands.
        return rail.FromEject;
    }

    private static void PassThroughHeld(Rail rail)
    {
        if (!PassesThrough(rail) || rail.MagCols == null)
            return;
        PassHand(rail, BoneLib.Player.LeftHand);
        PassHand(rail, BoneLib.Player.RightHand);
    }

    private static void PassHand(Rail rail, Hand hand)
    {
        try
        {
            if (hand == null)
                return;
            GameObject attached = hand.m_CurrentAttachedGO;
            if (attached == null)
                return;
            // Each attached object is examined once per rail; PassSeen remembers it even when it
            // turns out not to be another mag.
            if (rail.PassSeen == null)
                rail.PassSeen = new HashSet<nint>();
            if (!rail.PassSeen.Add(attached.Pointer))
                return;

            Magazine other = attached.GetComponentInParent<Magazine>();
            if (other == null || (rail.Mag != null && other.Pointer == rail.Mag.Pointer))
                return;

            // Ignores between the ejected mag and both the other mag and the hand holding it are
            // kept in PassCols so they can be undone.
            if (rail.PassCols == null)
                rail.PassCols = new List<Collider[]>(4);
            Collider[] otherCols = Grips.SolidColliders(other.transform);
            Collider[] handCols = Grips.CollectHandColliders(hand);
            if (otherCols != null && otherCols.Length != 0)
            {
                rail.PassCols.Add(otherCols);
                Grips.Pairs(rail.MagCols, otherCols, true);
            }
            if (handCols != null && handCols.Length != 0)
            {
                rail.PassCols.Add(handCols);
                Grips.Pairs(rail.MagCols, handCols, true);
            }
            if (L.Tracing)
                L.T("PASS     ejected mag passes through '" + Names.Of(other) + "' and the hand holding it");
        }
        catch
        {
        }
    }

    private static bool DropForNewMag(Well w, Rail rail)
    {
        if (!PassesThrough(rail))
            return false;

        float catchDist = Prefs.CatchDist;
        List<AmmoPlug> held = Grips.Held;
        AmmoPlug incoming = null;
        // Finds the first other locally held, uninserted plug lined up with the well: within
        // CatchDist plus 3 cm of the line, from CatchDist plus SlapReach outside the mouth to the
        // rail's end.
        for (int i = 0; i < held.Count && incoming == null; i++)
        {
            AmmoPlug plug = held[i];
            if (plug == null)
                continue;
            if (rail.Plug != null && plug.Pointer == rail.Plug.Pointer)
                continue;
            try
            {
                Magazine mag = plug.magazine;
                if (mag == null || mag.isMagazineInserted || !Grips.HeldLocally(plug))
                    continue;
                Geom.Where(w, plug.transform.position, out float t, out float off);
                if (off <= catchDist + 0.03f && t >= -(catchDist + SlapReach) && t <= w.RailLen)
                    incoming = plug;
            }
            catch
            {
            }
        }
        if (incoming == null)
            return false;

        // Pose and gun velocity are read before Release ends the rail.
        AmmoPlug oldPlug = rail.Plug;
        Rigidbody oldRb = rail.MagRb;
        Vector3 plugPos = Vector3.zero;
        Vector3 axis = Vector3.zero;
        Vector3 gunVel = Vector3.zero;
        try
        {
            plugPos = rail.PlugT.position;
            axis = Geom.AxisW(w);
            gunVel = w.GunRb.GetPointVelocity(plugPos);
        }
        catch
        {
        }

        Release(w, $"a new mag came to the well, the old one drops out (t={Geom.Axial(w, plugPos):F3})", OldMagClear);
        try
        {
            if (oldRb != null && Safe.Finite(axis) && axis.sqrMagnitude > 0.5f)
            {
                oldRb.isKinematic = false;
                // The old mag gets the gun's velocity at the plug plus a push out of the mouth
                // along the axis: 1.5 m/s, or 0.6 m/s with gentle ejects.
                oldRb.velocity = gunVel - axis * (Prefs.GentleEjectOn ? OldMagKickGentle : OldMagKick);
            }
        }
        catch
        {
        }
        // The dropped mag is kept off rails for OldMagNoRail, so it is not caught straight back.
        SetCooldown(oldPlug, Now + OldMagNoRail);
        Stats.OldMagsDropped++;
        return true;
    }

    private static Rail RailOf(AmmoPlug plug, out Well well)
    {
        well = null;
        // Linear scan of the wells for a rail carrying this plug's ID.
        if (plug == null || Live == 0)
            return null;
        int id;
        try
        {
            id = plug.GetInstanceID();
        }
        catch
        {
            return null;
        }
        Well[] wells = Wells.Snapshot();
        for (int i = 0; i < wells.Length; i++)
        {
            Rail rail = wells[i].Rail;
            if (rail != null && rail.PlugId == id)
            {
                well = wells[i];
                return rail;
            }
        }
        return null;
    }

    internal static bool RailHeld(AmmoPlug plug)
    {
        Rail rail = RailOf(plug, out _);
        return rail != null && Grips.IsHeld(rail.Plug);
    }

    internal static bool FreeForPalm(AmmoPlug plug)
    {
        // With no rail the plug counts as free unless it is still marked railed; a held rail is
        // never freed for a palm.
        Rail rail = RailOf(plug, out Well well);
        if (rail == null)
            return !IsRailed(plug);
        if (Grips.IsHeld(rail.Plug))
            return false;

        // Pass-through ignores are dropped at once instead of being queued.
        if (rail.PassCols != null)
        {
            for (int i = 0; i < rail.PassCols.Count; i++)
                Grips.Pairs(rail.MagCols, rail.PassCols[i], false);
            rail.PassCols = null;
        }

        // InTick is forced on so Release destroys the joint immediately, and put back even if
        // Release throws.
        bool wasInTick = InTick;
        InTick = true;
        try
        {
            Release(well, "palmed off the rail", OldMagClear);
        }
        finally
        {
            InTick = wasInTick;
        }
        SetCooldown(plug, Now + OldMagNoRail);
        return true;
    }

    private static void ReassertPass(Rail rail)
    {
        if (rail.PassCols == null)
            return;
        for (int i = 0; i < rail.PassCols.Count; i++)
            Grips.Pairs(rail.MagCols, rail.PassCols[i], true);
    }

    private static void SchedulePassRestore(Rail rail)
    {
        // Moves the rail's pass-through pairs into the restore queue, first check after
        // PassRestoreDelay, and clears them from the rail so they are not restored twice.
        if (rail.PassCols == null || rail.PassCols.Count == 0 || rail.MagCols == null)
            return;
        float now = Time.unscaledTime;
        _passRestores.Add(new PassRestore
        {
            MagCols = rail.MagCols,
            Others = rail.PassCols,
            At = now + PassRestoreDelay,
            GiveUpAt = now + PassGiveUp,
        });
        rail.PassCols = null;
    }

    internal static void IgnoreUntilClear(Collider[] a, List<Collider[]> others)
    {
        // Turns the ignores on now and queues them the same way as a released rail's.
        if (a == null || others == null || others.Count == 0)
            return;
        for (int i = 0; i < others.Count; i++)
            Grips.Pairs(a, others[i], true);
        float now = Time.unscaledTime;
        _passRestores.Add(new PassRestore
        {
            MagCols = a,
            Others = others,
            At = now + PassRestoreDelay,
            GiveUpAt = now + PassGiveUp,
        });
    }

    internal static void RestoreWhenClear(Collider[] a, List<Collider[]> others)
    {
        // Expects the ignores to be on already; the first overlap check comes after PassRetry.
        if (a == null || others == null || others.Count == 0)
            return;
        float now = Time.unscaledTime;
        _passRestores.Add(new PassRestore
        {
            MagCols = a,
            Others = others,
            At = now + PassRetry,
            GiveUpAt = now + PassGiveUp,
        });
    }

    private static void ProcessPassRestores()
    {
        if (_passRestores.Count == 0)
            return;
        float now = Time.unscaledTime;
        for (int i = _passRestores.Count - 1; i >= 0; i--)
        {
            PassRestore restore = _passRestores[i];
            if (now < restore.At)
                continue;
            // A due entry still overlapping is rechecked every PassRetry until GiveUpAt, then
            // restored regardless: queued at 0, overlapping at 0.6 s, checked again at 0.9 s, and
            // so on up to 3 s.
            if (now < restore.GiveUpAt && StillOverlapping(restore))
            {
                restore.At = now + PassRetry;
            }
            else
            {
                _passRestores.RemoveAt(i);
                for (int j = 0; j < restore.Others.Count; j++)
                    Grips.Pairs(restore.MagCols, restore.Others[j], false);
            }
        }
    }

    private static void FlushPassRestores()
    {
        for (int i = 0; i < _passRestores.Count; i++)
        {
            PassRestore restore = _passRestores[i];
            try
            {
                for (int j = 0; j < restore.Others.Count; j++)
                    Grips.Pairs(restore.MagCols, restore.Others[j], false);
            }
            catch
            {
            }
        }
        _passRestores.Clear();
    }

    private static bool StillOverlapping(PassRestore r)
    {
        try
        {
            // Compares axis-aligned bounds, a coarse test that can report overlap for colliders
            // that don't touch; no live mag colliders counts as clear.
            if (!LiveBounds(r.MagCols, out Bounds magBounds))
                return false;
            for (int i = 0; i < r.Others.Count; i++)
            {
                foreach (Collider col in r.Others[i])
                {
                    if (col == null || col.isTrigger || !col.enabled || !col.gameObject.activeInHierarchy)
                        continue;
                    if (col.bounds.Intersects(magBounds))
                        return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    private static bool LiveBounds(Collider[] cols, out Bounds b)
    {
        // Union of the bounds of enabled colliders on active objects; false when there are none.
        b = default(Bounds);
        bool any = false;
        for (int i = 0; cols != null && i < cols.Length; i++)
        {
            Collider col = cols[i];
            if (col == null)
                continue;
            try
            {
                if (!col.enabled || !col.gameObject.activeInHierarchy)
                    continue;
                if (!any)
                {
                    b = col.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(col.bounds);
                }
            }
            catch
            {
            }
        }
        return any;
    }

    // ---- shells ----------------------------------------------------------------

    private static void QueueShellLate(Well w, AmmoPlug plug, Magazine mag, bool hide)
    {
        try
        {
            // Records the shell host's parent and local pose at insert time; the mag's transform
            // stands in when the plug has no host.
            InteractableHost host = plug.host;
            Transform hostT = host != null ? host.transform : mag.transform;
            if (hostT == null)
                return;
            _shellsIn.Add(new ShellIn
            {
                Plug = plug,
                Mag = mag,
                Host = hostT,
                Parent = hostT.parent,
                LocalPos = hostT.localPosition,
                LocalRot = hostT.localRotation,
                Hide = hide,
            });
        }
        catch
        {
        }
    }

    internal static void ShellLate()
    {
        if (_shellsIn.Count == 0)
            return;
        for (int i = 0; i < _shellsIn.Count; i++)
        {
            ShellIn shell = _shellsIn[i];
            try
            {
                if (shell.Plug == null || shell.Host == null)
                    continue;

                // Only while the insert transition runs and the host is still under the same
                // parent: the recorded local pose is put back and stage two is flagged, so the
                // insert goes on from where the shell was pushed.
                bool entering = shell.Plug._isEnterTransition && shell.Host.parent == shell.Parent;
                if (entering)
                {
                    if (!shell.Plug._isStageTwoAnimation)
                    {
                        shell.Host.localPosition = shell.LocalPos;
                        shell.Host.localRotation = shell.LocalRot;
                        shell.Plug._isStageTwoAnimation = true;
                    }
                    if (shell.Hide)
                        HideShell(shell.Plug, shell.Mag);
                }

                if (L.Tracing)
                {
                    L.T("SHELL    insert " + (entering ? "goes straight on from where it was pushed to" : "was already over")
                        + (shell.Hide && entering ? ", hidden for the last bit (it went in deeper than the game puts it)" : ""));
                }
            }
            catch
            {
            }
        }
        // Each queued shell is handled once.
        _shellsIn.Clear();
    }

    private static void HideShell(AmmoPlug plug, Magazine mag)
    {
        try
        {
            // Turns off every enabled renderer under the mag, inactive children included, and
            // remembers only those, so renderers that were already off stay off when shown again.
            var renderers = mag.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
                return;
            var hidden = new List<Renderer>(renderers.Length);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
            }
            if (hidden.Count > 0)
            {
                _hiddenShells.Add(new HiddenShell
                {
                    Plug = plug,
                    Mag = mag,
                    Rs = hidden,
                    Until = Time.unscaledTime + ShellHideMax,
                    Frame = Time.frameCount,
                });
            }
        }
        catch
        {
        }
    }

    private static void ShowHiddenShells(bool all)
    {
        if (_hiddenShells.Count == 0)
            return;
        float now = Time.unscaledTime;
        int frame = Time.frameCount;
        for (int i = _hiddenShells.Count - 1; i >= 0; i--)
        {
            HiddenShell shell = _hiddenShells[i];
            // A shell is shown when all are asked for, after ShellHideMax, when its mag is gone or
            // inactive, or from a later frame once its plug is neither entering nor locked; any
            // exception shows it.
            bool show = all || now > shell.Until;
            if (!show)
            {
                try
                {
                    if (shell.Mag == null || !shell.Mag.gameObject.activeInHierarchy)
                        show = true;
                    else if (frame > shell.Frame && shell.Plug != null && !shell.Plug._isEnterTransition && !shell.Plug._isLocked)
                        show = true;
                }
                catch
                {
                    show = true;
                }
            }
            if (!show)
                continue;

            _hiddenShells.RemoveAt(i);
            for (int j = 0; j < shell.Rs.Count; j++)
            {
                try
                {
                    if (shell.Rs[j] != null)
                        shell.Rs[j].enabled = true;
                }
                catch
                {
                }
            }
        }
    }

    // ---- stuck mags ----------------------------------------------------------------

    private static float SnagSlapForce => 30f + 2500f * Prefs.StuckPushM;

    /// <summary>
    /// Both grow linearly with Prefs.StuckPushM: at 0.01 the force is 55 N and the speed 0.27 m/s.
    /// </summary>
    private static float SnagSlapSpeed => 0.15f + 12f * Prefs.StuckPushM;

    private static void StartSnag(Well w, Rail rail, float t, float complete)
    {
        // Snag is cleared first, so any early return leaves the rail without a stick point.
        rail.Snag = false;
        if (!Prefs.StuckOn || rail.Joint == null)
            return;

        GunKind kind = StuckKindOf(w, rail.Mag);
        if (!Prefs.StuckGunOn(kind))
        {
            if (L.Tracing)
                L.T($"SNAG     '{Names.Of(w.Socket)}' is a {PalmStyles.KindName(kind)}: Stuck Mags is off for that gun type");
            return;
        }
        // One roll against StuckChanceK per catch.
        if (_rng.NextDouble() >= Prefs.StuckChanceK)
            return;

        // With the click at 0.09 m and a catch at 0: from = max(0.012, 0.0495) = 0.0495, to =
        // min(0.0765, 0.082) = 0.0765, 27 mm of room, and SnagT is picked uniformly inside it.
        float from = Mathf.Max(t + SnagAboveCatch, complete * SnagFromMin);
        float to = Mathf.Min(complete * SnagFromMax, complete - SnagBelowClick);
        if (to - from < SnagMinRoom)
        {
            if (L.Tracing)
                L.T($"SNAG     '{Names.Of(w.Socket)}' too little rail left to stick on ({(complete - t) * 1000f:F0} mm to the click)");
            return;
        }

        rail.Snag = true;
        rail.SnagPassed = false;
        rail.SnagHit = false;
        rail.SnagPushMax = 0f;
        rail.SnagT = from + (float)_rng.NextDouble() * (to - from);
        // Hand positions are captured at the catch, and the limit goes on at once if the plug is
        // already near the stick point.
        CaptureHands(w, rail);
        SnagLimit(w, rail);
    }

    private static GunKind StuckKindOf(Well w, Magazine mag)
    {
        // The gun kind is worked out once per well and cached, even when typing fails and gives
        // Unknown.
        if (w.StuckKindKnown)
            return w.StuckKind;

        string detail = null;
        string reason = "?";
        GunKind kind = GunKind.Unknown;
        try
        {
            kind = GunTypes.OfWell(w, mag, out detail, out reason);
        }
        catch
        {
        }
        w.StuckKind = kind;
        w.StuckKindKnown = true;
        if (L.Tracing)
            L.T($"SNAG     '{Names.Of(w.Socket)}' typed as {PalmStyles.KindName(kind)} ({reason})");
        return kind;
    }

    private static bool SnagLimit(Well w, Rail rail)
    {
        if (!rail.Snag || rail.SnagPassed || rail.Parked || rail.Joint == null)
            return false;
        try
        {
            ConfigurableJoint joint = rail.Joint;
            // Already applied to this same joint: nothing to redo. A rebuilt joint has a new
            // pointer, so the stop is applied again.
            if (rail.SnagLimitOn && rail.SnagLimitJoint == joint.Pointer)
                return true;

            // Not applied while the plug is more than SnagNear past the stick point.
            float t = Geom.Axial(w, rail.PlugT.position);
            if (t > rail.SnagT + SnagNear)
                return false;

            Vector3 axis = Geom.AxisW(w);
            // The limit centre goes SnagSpan behind the stick point along the axis, with a limit
            // of SnagSpan, so the mag slides out freely but cannot go in past SnagT. Zero bounce,
            // spring and damper make it a hard stop.
            Vector3 anchorW = rail.MagT.TransformPoint(joint.anchor) + axis * (rail.SnagT - t - SnagSpan);
            if (!Safe.Finite(anchorW))
                return false;
            joint.connectedAnchor = w.GunRb.transform.InverseTransformPoint(anchorW);

            SoftJointLimit limit = default(SoftJointLimit);
            limit.limit = SnagSpan;
            limit.bounciness = 0f;
            limit.contactDistance = 0f;
            joint.linearLimit = limit;

            SoftJointLimitSpring spring = default(SoftJointLimitSpring);
            spring.spring = 0f;
            spring.damper = 0f;
            joint.linearLimitSpring = spring;

            joint.xMotion = ConfigurableJointMotion.Limited;
            rail.SnagLimitOn = true;
            rail.SnagLimitJoint = joint.Pointer;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ReSnag(Well w, Rail rail)
    {
        if (!rail.Snag || rail.SnagPassed || rail.Parked)
            return;
        // Clears the applied flag so SnagLimit rebuilds the stop on the current joint.
        rail.SnagLimitOn = false;
        SnagLimit(w, rail);
    }

    private static void PassSnag(Well w, Rail rail, string why, bool unheld)
    {
        rail.SnagPassed = true;
        rail.SnagLimitOn = false;
        Stats.StuckThrough++;
        try
        {
            // The slide is freed again unless parked. An unheld mag is then driven home by
            // DriveHome and may not park for 0.25 s; the pop reaches both hands when held and only
            // the gun hand otherwise.
            if (rail.Joint != null && !rail.Parked)
                rail.Joint.xMotion = ConfigurableJointMotion.Free;
        }
        catch
        {
        }
        if (unheld)
        {
            rail.SnagDrive = true;
            rail.PushedAt = Now;
            rail.NoParkUntil = Now + 0.25f;
        }
        Pop(unheld ? null : Grips.HandOf(rail.Plug), Grips.GunHand(w));
        if (L.Tracing)
        {
            L.T($"SNAG     '{Names.Of(w.Socket)}' {why} after {(Now - rail.LatchTime) * 1000f:F0}ms on the rail"
                + (rail.SnagPushMax > 0f ? $", pushed up to {rail.SnagPushMax * 1000f:F0} mm" : "")
                + $", pressed {Mathf.Max(0f, rail.SnagDeep) * 1000f:F1} mm past it");
        }
    }

    private static void DriveHome(Well w, Rail rail, bool held, float t)
    {
        if (!rail.SnagDrive)
            return;
        // Driving stops once the mag is held, parked or at the click; until then its axial speed
        // is set to SnagPopIn each step.
        if (held || rail.Parked || t >= CompleteAt(w))
        {
            rail.SnagDrive = false;
            return;
        }
        SetRailSpeed(w, rail, SnagPopIn);
        rail.PushedAt = Now;
    }

    private static void CaptureHands(Well w, Rail rail)
    {
        try
        {
            Hand magHand = Grips.HandOf(rail.Plug);
            Transform magCtrl = Grips.ControllerOf(magHand);
            if (magCtrl == null)
            {
                rail.SnagCtrlOk = false;
                return;
            }

            Transform frame;
            Hand gunHand = Grips.GunHand(w);
            // Positions are stored in the frame of the gun hand's controller when that hand is
            // local, otherwise in the gun body's frame; SnagGunCtrlOk and SnagGunHand record
            // which.
            Transform gunCtrl = gunHand != null && Grips.IsLocalHand(gunHand) ? Grips.ControllerOf(gunHand) : null;
            if (gunCtrl != null)
            {
                frame = gunCtrl;
                rail.SnagGunCtrlOk = true;
                rail.SnagGunHand = gunHand.Pointer;
            }
            else
            {
                frame = w.GunRb.transform;
                rail.SnagGunCtrlOk = false;
                rail.SnagGunHand = 0;
            }

            Quaternion toFrame = Quaternion.Inverse(frame.rotation);
            Vector3 origin = frame.position;
            rail.SnagCtrlInG = toFrame * (magCtrl.position - origin);
            rail.SnagPlugInG = toFrame * (rail.PlugT.position - origin);
            rail.SnagBaseInG = toFrame * (Geom.BaseW(w) - origin);
            rail.SnagAxisInG = toFrame * Geom.AxisW(w);
            rail.SnagMagHand = magHand.Pointer;
            // The capture counts only if every stored vector is finite.
            rail.SnagCtrlOk = Safe.Finite(rail.SnagCtrlInG) && Safe.Finite(rail.SnagPlugInG) && Safe.Finite(rail.SnagBaseInG) && Safe.Finite(rail.SnagAxisInG);
        }
        catch
        {
            rail.SnagCtrlOk = false;
        }
    }

    private static float AxialForce(Well w, Rail rail)
    {
        try
        {
            if (rail.Joint == null)
                return 0f;
            // Size of the joint's current force along the well axis; 0 without a joint or on
            // error.
            return Mathf.Abs(Vector3.Dot(rail.Joint.currentForce, Geom.AxisW(w)));
        }
        catch
        {
            return 0f;
        }
    }

    private static void SetRailSpeed(Well w, Rail rail, float speed)
    {
        try
        {
            Vector3 axis = Geom.AxisW(w);
            Vector3 plugPos = rail.PlugT.position;
            // Sets the mag's axial speed relative to the gun at the plug by adding the difference,
            // ignoring gaps of 5 mm/s or less: a target of 0.8 with 0.2 now adds 0.6 m/s along the
            // axis. Sideways velocity is untouched.
            float current = Vector3.Dot(rail.MagRb.GetPointVelocity(plugPos) - w.GunRb.GetPointVelocity(plugPos), axis);
            if (Mathf.Abs(current - speed) > 0.005f)
                rail.MagRb.velocity += axis * (speed - current);
        }
        catch
        {
        }
    }

    // ---- haptics ---------------------------------------------------------------

    private static void Thunk(Hand magHand, Hand gunHand)
    {
        // Skipped only when the click-vibe setting exists and is off; the gun hand feels half
        // strength.
        if (Prefs.ClickVibe != null && !Prefs.ClickVibe.Value)
            return;
        Send(magHand, ThunkTime, ThunkHz, ThunkAmp);
        Send(gunHand, ThunkTime, ThunkHz, ThunkAmp * 0.5f);
    }

    private static void Pop(Hand magHand, Hand gunHand)
    {
        if (Prefs.ClickVibe != null && !Prefs.ClickVibe.Value)
            return;
        Send(magHand, PopTime, PopHz, PopAmp);
        Send(gunHand, PopTime, PopHz, PopAmp * 0.5f);
    }

    private static void Send(Hand hand, float seconds, float hz, float amp)
    {
        if (hand == null)
            return;
        try
        {
            // Amplitude is clamped to 0–1; hands without a controller or haptor get nothing.
            BaseController controller = hand.Controller;
            Haptor haptor = controller == null ? null : controller.haptor;
            if (haptor != null)
                haptor.SENDHAPTIC(0f, seconds, hz, Mathf.Clamp01(amp));
        }
        catch
        {
        }
    }

    private static void GentleSlideOut(Well w, Rail rail)
    {
        // A negative speed is outward along the axis.
        SetRailSpeed(w, rail, -GentleOutSpeed);
    }

    private static void ShellHome(Well w, Rail rail, AmmoPlug plug, AmmoSocket socket, Hand clickHand, string how)
    {
        float now = Now;
        float t = rail.LastT;
        try
        {
            t = Geom.Axial(w, rail.PlugT.position);
        }
        catch
        {
        }

        // The rail ends first, with collision restore deferred 0.4 s, and then the game's own
        // insert is requested.
        Release(w, $"{how} after {(now - rail.LatchTime) * 1000f:F0}ms (shell into the port)", 0.4f);
        Stats.Loaded++;
        Stats.Shells++;
        w.ClickHand = 0;
        w.ClickOwnPalm = false;
        w.OurInsertAt = now;
        try
        {
            plug.InsertPlug(socket);
        }
        catch
        {
        }

        // taken when the socket now holds this plug, or the shell is gone, inactive or inserted.
        bool taken = false;
        try
        {
            Plug locked = socket.LockedPlug;
            Magazine mag = plug.magazine;
            taken = (locked != null && locked.Pointer == plug.Pointer)
                || mag == null
                || !mag.gameObject.activeInHierarchy
                || mag.isMagazineInserted;
        }
        catch
        {
        }

        // Not taken: a 0.3 s cooldown before it can be caught again. Taken and pushed more than
        // ShellHideOver past the game's port depth: the shell is hidden for the last bit, for
        // example at 0.035 m against a port depth of 0.03 m.
        if (!taken)
            SetCooldown(plug, now + 0.3f);
        else if (rail.Mag != null)
            QueueShellLate(w, plug, rail.Mag, t > w.PortTravel + ShellHideOver);

        Grips.ClickTap(clickHand);

        if (L.Tracing)
        {
            string tube = "?";
            try
            {
                MagazineState state = socket.gun == null ? null : socket.gun.MagazineState;
                if (state != null)
                    tube = $"{state.AmmoCount}/{(state.magazineData != null ? state.magazineData.rounds : -1)}";
            }
            catch
            {
            }
            L.T($"SHELL    '{Names.Of(socket)}' {how} at {t * 1000f:F0} mm (the game's own depth {w.PortTravel * 1000f:F0} mm): {(taken ? "into the tube" : "NOT taken (the port was busy)")}, tube {tube}");
        }
    }

    // ---- records ---------------------------------------------------------------

    private sealed class PassRestore
    {
        /// <summary>
        /// Mag colliders whose ignores are waiting to be dropped.
        /// </summary>
        public Collider[] MagCols;
        public List<Collider[]> Others;
        /// <summary>
        /// Next overlap check time, pushed back by PassRetry while still overlapping.
        /// </summary>
        public float At;
        /// <summary>
        /// Time after which the pairs are restored even if they still overlap.
        /// </summary>
        public float GiveUpAt;
    }

    private sealed class ShellIn
    {
        public AmmoPlug Plug;
        public Magazine Mag;
        public Transform Host;
        /// <summary>
        /// Parent at insert time; ShellLate acts only while the host is still under it.
        /// </summary>
        public Transform Parent;
        public Vector3 LocalPos;
        public bool Hide;
        /// <summary>
        /// Host's local rotation at insert time.
        /// </summary>
        public Quaternion LocalRot = Quaternion.identity;
    }

    private sealed class HiddenShell
    {
        public AmmoPlug Plug;
        public Magazine Mag;
        /// <summary>
        /// Renderers this record turned off, and the only ones it turns back on.
        /// </summary>
        public List<Renderer> Rs;
        public float Until;
        /// <summary>
        /// Frame the shell was hidden on; a reveal by plug state waits for a later frame.
        /// </summary>
        public int Frame;
    }

    private struct Bid
    {
        public Well W;
        public AmmoPlug Plug;
        public float T;
        public float Score;
        /// <summary>
        /// Set once ResolveBids has taken this bid.
        /// </summary>
        public bool Taken;
    }

    private struct Cand
    {
        public AmmoPlug Plug;
        public Magazine Mag;
        /// <summary>
        /// Plug position sampled once in BeginTick and reused by every well's tests that step.
        /// </summary>
        public Vector3 PosW;
        public int Id;
    }

    private struct MagInfo
    {
        public string Platform;
        /// <summary>
        /// -1 when unknown; 1 marks a single-round mag.
        /// </summary>
        public int Rounds;
    }
}
