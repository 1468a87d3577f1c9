/*
 * Keeps per-session usage counters and logs them as one summary line, checks vectors and
 * quaternions for unusable values, and guards a gun's loaded magazine against being swapped out by
 * a slow new one. The guard is a Harmony prefix on AmmoSocket.OnPlugEnter: returning false skips
 * the game's swap and raises a flag that TakeTurnedAway hands out once and clears. It reads
 * per-socket state from the Well record, namely the foreign-system marker, the gun's Rigidbody and
 * a recent-plug tracker, and it bumps the shared Stats counters. Report logs the counters together
 * with the settings, then zeroes them.
 */
using System;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace MagSlide
{
    /// <summary>
    /// Counters are bumped from anywhere in the mod and only cleared by Report or Reset, so each
    /// report covers the span since the last one.
    /// </summary>
    internal static class Stats
    {
        internal static int Catches, Loaded, PulledOff, Ejects, SlidOut, Parks, Breakouts, SwingsIgnored;
        internal static int NativeLoads, Evicted, Regrips;
        internal static int Shells, Stuck, StuckThrough, GentleDrops;
        internal static int SwapsGuarded, HandsKept, HoldsLeftToGun, Regrabs;
        internal static int Palmed, PouchPalms, PalmHandOffs, PalmHandOffsFailed, PalmDrops, PulledIntoKept, PalmTakes, OldMagsDropped;

        internal static void Report(string when)
        {
            // When none of these eight counters has moved, the method returns early: it logs
            // nothing and resets nothing. Counts such as Loaded or Stuck alone therefore carry
            // over to the next report.
            if (Catches + Ejects + Parks + NativeLoads + SwapsGuarded + Palmed + PulledIntoKept + GentleDrops == 0) return;
            L.M($"rails {when}: {Catches} catches, {Loaded} loaded, {PulledOff} came back off | " +
                $"{Ejects} out of the gun onto the rail, {SlidOut} slid out | " +
                $"{Parks} parked, {Breakouts} pushed loose by hand, {SwingsIgnored} gun swings ignored | " +
                $"{NativeLoads} loaded by the game's own magnet, {Evicted} hovering mags let go, {Regrips} grips re-seated | " +
                $"{SwapsGuarded} swaps guarded, {HandsKept} hands kept on the mag, {Regrabs} grabbed back into the hold, {HoldsLeftToGun} left to the gun's own mag hold | " +
                $"{Palmed} mags palmed ({PouchPalms} from the pouch), {PalmHandOffs} palmed mags put in the hand, {PalmHandOffsFailed} could not be, {PalmDrops} dropped with an open hand, {PulledIntoKept} kept hands let go for a mag pulled into them, {PalmTakes} taken out of the palm by the other hand, {OldMagsDropped} old mags dropped out for a new one | " +
                $"{Shells} shells slid in, {Stuck} mags stuck ({StuckThrough} pushed through), {GentleDrops} ejects dropped gently");
            L.M("settings: " + Prefs.Summary());
            // Zeroing right after logging keeps a later report from counting the same events
            // twice.
            Reset();
        }

        internal static void Reset()
        {
            Catches = Loaded = PulledOff = Ejects = SlidOut = Parks = Breakouts = SwingsIgnored = 0;
            NativeLoads = Evicted = Regrips = 0;
            Shells = Stuck = StuckThrough = GentleDrops = 0;
            SwapsGuarded = HandsKept = HoldsLeftToGun = Regrabs = 0;
            Palmed = PouchPalms = PalmHandOffs = PalmHandOffsFailed = PalmDrops = PulledIntoKept = PalmTakes = OldMagsDropped = 0;
        }
    }

    internal static class Safe
    {
        internal static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        internal static bool Finite(Quaternion q)
        {
            if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w)) return false;
            // Identity gives m = 1 and passes, while an all-zero quaternion gives 0 and fails. An
            // infinite component squares to infinity, which fails the upper bound, so only NaN
            // needs its own test above.
            float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return m > 0.5f && m < 2f;
        }
    }

    internal static class SwapGuard
    {
        /// <summary>
        /// Set only when the prefix refuses a swap, and cleared at every prefix entry and by
        /// TakeTurnedAway.
        /// </summary>
        private static bool _turnedAway;

        internal static bool Installed { get; private set; }

        internal static void Install()
        {
            // Installed records whether the prefix could be attached. When it is false, the game's
            // normal swap behaviour stays in place.
            Installed = Hooks.Prefix(typeof(AmmoSocket), "OnPlugEnter", typeof(SwapGuard), nameof(BeforePlugEnter));
            if (!Installed)
            {
                L.W("Loaded Mag Stays In could not hook the mag well. A new mag touched to a loaded gun will still swap it.");
                Hooks.Lost("keeping the loaded mag in");
            }
        }

        /// <summary>
        /// Read-and-clear, so each refusal is seen by at most one caller.
        /// </summary>
        internal static bool TakeTurnedAway()
        {
            bool v = _turnedAway;
            _turnedAway = false;
            return v;
        }

        private static bool Enabled => Prefs.Guard != null && Prefs.Guard.Value;

        /// <summary>
        /// Harmony prefix: returning true lets OnPlugEnter run as usual, and false skips it, so the
        /// loaded mag stays. Every early exit and any exception return true and fall back to the
        /// game.
        /// </summary>
        public static bool BeforePlugEnter(AmmoSocket __instance, Plug plug)
        {
            // Cleared first so a refusal from an earlier call never leaks into this one.
            _turnedAway = false;
            if (!Enabled || __instance == null || plug == null) return true;
            try
            {
                Plug held = LoadedPlug(__instance);
                // Nothing is locked in, or the same plug is re-entering, so there is no swap to
                // guard.
                if (held == null || held.Pointer == plug.Pointer) return true;

                Well w = Wells.Get(__instance);
                if (w != null && w.ForeignSystem) return true;

                int plugId = IdOf(plug);

                AmmoPlug ap = plug.TryCast<AmmoPlug>();
                if (ap != null && Builtins.MagHasOwnSlide(ap.magazine, plugId)) return true;

                // fresh only decides whether this refusal is counted and traced, never whether the
                // swap happens. With no Well it is always true.
                bool fresh = w == null || w.GuardSeen.Saw(plugId, Time.unscaledTime);
                float speed = ArrivalSpeed(plug, w);

                // The test is strictly greater. With SlamSpeed 2.0, a mag arriving at 2.5 m/s
                // swaps, while one at exactly 2.0 or at 1.2 m/s is turned away.
                if (speed > Prefs.SlamSpeed)
                {
                    if (fresh && L.Tracing)
                        L.T($"GUARD    '{Names.Of(__instance)}' slammed in at {speed:F1} m/s: the swap goes ahead");
                    return true;
                }

                if (fresh)
                {
                    Stats.SwapsGuarded++;
                    if (L.Tracing)
                        L.T($"GUARD    '{Names.Of(__instance)}' loaded mag stays in (new mag at {speed:F1} m/s, slam is {Prefs.SlamSpeed:F1})");
                }

                _turnedAway = true;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A socket reports its LockedPlug only while _isMagazineInserted is set. Otherwise null is
        /// returned, which lets the prefix pass.
        /// </summary>
        private static Plug LoadedPlug(AmmoSocket s)
        {
            if (!s._isMagazineInserted) return null;
            return s.LockedPlug;
        }

        /// <summary>
        /// A failed lookup yields 0, so every such plug shares one id in the recent-plug tracker.
        /// </summary>
        private static int IdOf(Plug p)
        {
            try { return p.GetInstanceID(); } catch { return 0; }
        }

        /// <summary>
        /// Measures the mag's speed relative to the gun at the plug's position. A mag and a gun
        /// both moving at 3 m/s together give about 0, so swinging the gun into a held mag does not
        /// count as a slam. Without a gun body the absolute speed is used. With no mag body the
        /// result is 0, which is treated as slow.
        /// </summary>
        private static float ArrivalSpeed(Plug plug, Well w)
        {
            Rigidbody plugBody = BodyOf(plug);
            if (plugBody == null) return 0f;

            Vector3 at = plug.transform.position;
            Vector3 v = plugBody.GetPointVelocity(at);
            Rigidbody pistol = w == null ? null : w.GunRb;
            if (pistol != null) v -= pistol.GetPointVelocity(at);

            return v.magnitude;
        }

        /// <summary>
        /// Tries the interactable host's Rigidbody first, then the nearest Rigidbody up the
        /// hierarchy. Exceptions from either lookup give null instead of escaping.
        /// </summary>
        private static Rigidbody BodyOf(Plug plug)
        {
            try
            {
                var host = plug.host;
                if (host != null && host.Rb != null) return host.Rb;
            }
            catch { }
            try { return plug.GetComponentInParent<Rigidbody>(); } catch { return null; }
        }
    }

    /// <summary>
    /// Mutable state for one AmmoSocket, shared by the mod's per-well logic. In the code shown, the
    /// guard reads ForeignSystem, GunRb and GuardSeen.
    /// </summary>
    internal class Well
    {
        public Il2CppSLZ.Marrow.AmmoSocket Socket;
        public int Id;
        public float AppliedRadius = -1f;
        public bool AppliedOn = true;
        public SphereCollider Trigger;
        public float OrigTriggerRadius;
        public float NextTrigSync;
        public bool Asleep;
        public float OrigInfluence, OrigEndDistance;
        public bool WasLocked;
        public bool PlugCaptured;
        public float CapturedAt, CapturedIdleSince;
        public int CapturedPlugId;
        public int CaptureCount;
        public bool HasGeom;
        public string GeomSource = "?";
        /// <summary>
        /// Two separate trackers, so the guard's sightings and the capture sightings never mark
        /// each other's plugs as already seen.
        /// </summary>
        public readonly RecentPlugs GuardSeen = new RecentPlugs();
        public readonly RecentPlugs CaptureSeen = new RecentPlugs();
        /// <summary>
        /// When null, ArrivalSpeed cannot subtract the gun's motion and uses the mag's absolute
        /// speed.
        /// </summary>
        public Rigidbody GunRb;
        public Vector3 AxisSL;
        public float RailLen;
        public bool GeomChecked;
        public float MouthOffset = 0f;
        public Vector3 MouthShiftDirSL;
        public float MouthShiftLen = 0f;
        public bool SeatAtSocket;
        public bool SignChecked;
        public int PistolFlag = -1;
        public string LastFailWhy;
        public bool RigRefused;
        public bool SingleRound;
        public bool ShellPort;
        public float PortTravel;
        public int TrigSig = -1;
        public bool GentleRelatch;
        /// <summary>
        /// When set, the guard steps aside entirely and the game's own swap runs.
        /// </summary>
        public bool ForeignSystem;
        public bool ForeignByDetect;
        public bool SelfLoaderNear;
        public string GunPlatform;
        public string ModelKey, ModelName;
        public bool ModelPrimed;
        public bool HoldScanned;
        public Transform HoldPart;
        public bool OwnHoldLearned;
        public float OurInsertAt;
        public bool PendingEvict;
        public float NextHoverCheck;
        public int ForeignHovers;
        public float NextGeomTry;
        public int RootId;
        public float GeomScale;
        public float NextRootCheck;
        public int RigRefusedRoot;
        public bool StuckKindKnown;
        public GunKind StuckKind;
        public Collider[] GunCols;
        public float GunColsAt;
        public bool ColCapWarned;
        public Magazine LastMag;
        public Rail Rail;
        public float LetGoUntil;
        public bool HostOffByUs;
        /// <summary>
        /// These native-pointer fields use IntPtr.Zero for "none", matching how the guard compares
        /// objects by their Pointer rather than by reference.
        /// </summary>
        public IntPtr ClickHand = IntPtr.Zero;
        public float ClickHandAt;
        public bool ClickOwnPalm;
        public IntPtr KeptHand = IntPtr.Zero;
        public float KeptSince;
        public Rigidbody KeptRb;
        public ConfigurableJoint KeptJoint;
        public Transform KeptCtrl;
        public Vector3 KeptCtrlOff;
        public Magazine KeptMag;
        public bool KeepProxy;
        public Grip KeptProxy;
        public AmmoPlug KeptPlug;
        public IntPtr KeptPlugPtr = IntPtr.Zero;
        public InteractableHost KeptGunHost;
        public float KeptCheckAt;
        public bool KeptEjecting;
        public float KeptEjectAt;
        public float NoClickUntil;
        public IntPtr RegrabPlugPtr = IntPtr.Zero;
        public IntPtr RegrabRefusedPtr = IntPtr.Zero;
        public Grip RegrabProxy;
        public IntPtr RegrabProxyPtr = IntPtr.Zero;
        public bool KeepPending;
        public float KeepPendingSince;
        public bool KeepFromRegrab;
        public IntPtr LateKeepHand = IntPtr.Zero;
        public float LateKeepAt, LateKeepGiveUp;
        public IntPtr GunHoldGO = IntPtr.Zero, GunHoldHand = IntPtr.Zero;
        public float Struggle;
        public bool FallbackNative;
        public float JointRefusedSince;
        public float JointRefusedLast;
        public int Faults;
    }
}
