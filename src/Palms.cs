/*
 * Keeps a spare magazine pinned kinematically beside the mag a hand is loading, bends that hand's
 * fingers around it, and passes it into a normal grip once the loaded mag leaves the hand. Tick
 * drives the state each step: it settles pending pulls, hand-offs, well ignores and pouch
 * requests, runs Step on every Palm in _palms, then scans both hands. Step follows the main mag,
 * anchors to the hand when the hand grabs something else, and starts the grip hand-off or the drop
 * when the hand empties. Frame and Draw move the spare along its glide and spring sway, and
 * PoseHands fits finger bones using box distance tests over the shared scratch arrays. Sizes,
 * collider shapes, clips and hand colliders are cached by Il2Cpp pointer, and Clear empties every
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Il2CppCysharp.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityEngine.Audio;
using NVector3 = System.Numerics.Vector3;
using NQuaternion = System.Numerics.Quaternion;

namespace MagSlide
{
    /// <summary>
    /// Mag Palming: a spare magazine held in the same hand as the mag being loaded, so once that mag is in the gun the
    /// spare is already in hand. The spare stops being a physics body: it is a kinematic marker that follows the held
    /// mag (or the hand), at a spot the palming style gives and a short search refines, and the fingers are posed around
    /// it every frame. When the first mag leaves the hand, the spare glides into the hand's grip and is grabbed normally;
    /// if the hand opens first, the spare is dropped. The Palm Pouch spawns a fresh mag from the ammo pouch straight into
    /// the palm.
    /// </summary>
    internal static partial class Palms
    {
        /// <summary>
        /// Gates finger fitting. Take builds a Fit only while this is set, and Draw falls back to
        /// the animator's CurlOverride wrap only while it is clear.
        /// </summary>
        internal static bool HandHookOk;
        /// <summary>
        /// Finger clearances in metres. A finger closer than Contact (1 mm) to the spare counts as
        /// pressed into it, and SolveWrap leaves one within Reach (4 mm) unbent because it already
        /// touches.
        /// </summary>
        private const float Contact = 0.001f;
        private const float Reach = 0.004f;
        /// <summary>
        /// Finger angles in degrees. BaseStep is the base-joint sweep step, the Open, Close and
        /// Curl values bound how far SolveWrap and SolveRound may open or bend a finger, and
        /// KeepBase is taken off the cost of reusing last frame's base angle so a finger does not
        /// flip between equal answers.
        /// </summary>
        private const float BaseStep = 5f;
        private const float BaseOpen = 40f;
        private const float ThumbBaseOpen = 25f;
        private const float BaseClose = 10f;
        private const float StuckOpen = 20f;
        private const float OuterOpen = 40f;
        private const float OuterCurl = 35f;
        private const float OuterCloseOnto = 30f;
        private const float KeepBase = 6f;
        /// <summary>
        /// Time constant in seconds of the ease on applied finger angles. Each frame moves 1 -
        /// exp(-dt/0.07) of the way, about 15% at 90 fps (dt 0.011 s).
        /// </summary>
        private const float BendEase = 0.07f;
        /// <summary>
        /// Palm seating in metres. A spare sunk into the palm is pushed out by its depth plus
        /// SeatGap, capped at SeatMax, and a gap of 3 mm up to SeatReach is closed down to SeatGap.
        /// </summary>
        private const float SeatGap = 0.0015f;
        private const float SeatMax = 0.05f;
        private const float SeatReach = 0.03f;
        /// <summary>
        /// Fist-style solving. SolveRound only runs while a finger is within RoundNear (30 mm) of
        /// the spare, opens at most RoundOpenNear degrees when not pressed, curls up to RoundCurl,
        /// and does its full base sweep every RoundFullEvery seconds with a narrow sweep in
        /// between.
        /// </summary>
        private const float RoundNear = 0.03f;
        private const float RoundOpenNear = 20f;
        private const float RoundCurl = 60f;
        private const float RoundFullEvery = 0.25f;
        /// <summary>
        /// Base seconds of a finger fade after a hand-off. FadeT divides it by PalmSpeedK.
        /// </summary>
        private const float FadeTime = 0.24f;
        /// <summary>
        /// Spot search budget per PosePalm call: at most four candidates, and none after the first
        /// once 1.5 ms have gone since the call began.
        /// </summary>
        private const int SearchPerFrame = 4;
        private const float SearchBudgetMs = 1.5f;
        /// <summary>
        /// Seconds Draw waits for a pending seat before Unseated re-solves the spot without the
        /// hand's colliders.
        /// </summary>
        private const float SeatWait = 0.3f;
        /// <summary>
        /// PouchReach is how near a dropped pouch spare must be to a pouch, beyond its own half
        /// length, to go back in. PouchWait is how long a spawn request may run before it is
        /// refused.
        /// </summary>
        private const float PouchReach = 0.07f;
        private const float PouchArm = 0.15f;
        private const float PouchCos = 0.766f;
        private const float PouchDwell = 0.25f;
        private const float PouchWait = 2f;
        private const float PouchClipVolume = 0.6f;
        /// <summary>
        /// The single spawn request in flight. Landed compares its request to this by reference, so
        /// a request that timed out or was replaced is despawned when its mag arrives.
        /// </summary>
        private static PouchReq _pouchReq;
        /// <summary>
        /// Pouches found in the scene, refreshed at most every 5 s by NearestPouch, or sooner once
        /// any entry has been destroyed.
        /// </summary>
        private static InventoryAmmoReceiver[] _pouches;
        private static float _nextPouchFind;
        /// <summary>
        /// Reason the last pouch palm was refused, shown by PouchState and cleared on the next
        /// pouch palm that works.
        /// </summary>
        private static string _pouchNo;
        /// <summary>
        /// One-time reflection lookup for InLobby: whether it has looked, whether the assembly was
        /// found, and the static property it reads.
        /// </summary>
        private static bool _fusionLooked;
        private static bool _fusionThere;
        private static PropertyInfo _hasServer;
        private const float HeldMin = 0.35f;
        private const float ScanInterval = 0.05f;
        private const float HandCooldown = 0.5f;
        private const float BusyWait = 0.5f;
        /// <summary>
        /// Base glide times in seconds, each divided by PalmSpeedK. ApproachOut is the 15 mm
        /// outward bow of the glide into the palm.
        /// </summary>
        private const float GlideTime = 0.22f;
        private const float ApproachOut = 0.015f;
        private const float GripGlideTime = 0.26f;
        /// <summary>
        /// Clearance the spare at its grip spot needs from the main mag before it may glide into
        /// the grip. HandingMax is how long StepHanding waits for that before gliding anyway.
        /// </summary>
        private const float GunClear = 0.006f;
        private const float HandingMax = 1.5f;
        /// <summary>
        /// Rumble strength and seconds: TouchTap when a spare is palmed or taken, SettleTap when
        /// the glide ends or the hand-off lands.
        /// </summary>
        private const float TouchTap = 0.1f;
        private const float TouchTapTime = 0.05f;
        private const float SettleTap = 0.06f;
        private const float SettleTapTime = 0.05f;
        /// <summary>
        /// Volume of the touch clack and the pitch randomness passed to Audio3dManager.PlayAtPoint.
        /// </summary>
        private const float ClackVolume = 0.32f;
        private const float ClackPitchRange = 0.06f;
        /// <summary>
        /// Spring sway of the spare: 7 Hz natural frequency, 0.85 damping ratio, 0.2 of the hand's
        /// acceleration as drive, and a soft 6 mm cap on the tilt offset.
        /// </summary>
        private const float SwayHz = 7f;
        private const float SwayDamp = 0.85f;
        private const float SwayGain = 0.2f;
        private const float SwayMax = 0.006f;
        /// <summary>
        /// Base seconds over which a new spot from MoveLocal is blended in by LocalNow.
        /// </summary>
        private const float SetTime = 0.16f;
        /// <summary>
        /// Unscaled time before which Tick skips the hand scans, so they run every ScanInterval (50
        /// ms) rather than each step.
        /// </summary>
        private static float _nextScan;
        private static nint _leftMain;
        private static nint _rightMain;
        private static float _leftSince;
        private static float _rightSince;
        private static nint _leftGo;
        private static nint _rightGo;
        private static Magazine _leftGoMag;
        private static Magazine _rightGoMag;
        /// <summary>
        /// Counts of takes and grip hand-offs in the current Tick. Tick zeroes them first.
        /// </summary>
        internal static int StepTakes;
        internal static int StepHandOffs;
        private static Il2CppReferenceArray<Collider> _hits;
        /// <summary>
        /// Last reason a touch did not palm, for LastReport and Diagnose.
        /// </summary>
        private static string _lastRefusal;
        /// <summary>
        /// Refusal feel: NoTicks gives one rumble of NoTick strength for NoTickTime, and SecondTick
        /// gives the second NoTickGap seconds later on the hand stored here.
        /// </summary>
        private const float NoTick = 0.12f;
        private const float NoTickTime = 0.018f;
        private const float NoTickGap = 0.09f;
        private static nint _noTickHand;
        /// <summary>
        /// Margin in metres FistRaise adds below the lowest finger when it lifts a fist spot.
        /// </summary>
        private const float FistLip = 0.004f;
        /// <summary>
        /// The last palm's report and the Palm it came from. StepSearch and Ended only touch the
        /// report while the Palm still matches.
        /// </summary>
        private static LastPalm _last;
        private static Palm _lastPalm;
        /// <summary>
        /// Il2Cpp nullables built lazily for PlayAtPoint: an empty one and one holding
        /// ClackPitchRange.
        /// </summary>
        private static Il2CppSystem.Nullable<float> _noFloat;
        private static Il2CppSystem.Nullable<float> _pitchRng;
        /// <summary>
        /// Unscaled time before which Clack stays silent, so touches less than 0.1 s apart give one
        /// sound.
        /// </summary>
        private static float _nextClack;
        /// <summary>
        /// Furthest PushOut may move the spare from its solved spot. Longer moves are cut back to
        /// 80 mm along the same direction.
        /// </summary>
        private const float UnclipMax = 0.08f;
        /// <summary>
        /// Seconds a hand's collider list stays cached in HandColliders before being collected
        /// again.
        /// </summary>
        private const float HandColsMaxAge = 20f;
        private static float _nextVetoLog;
        /// <summary>
        /// A fallback pull gets 0.8 s to land before TickPulls tries a direct grab, and only while
        /// the spare is within 0.3 m of the hand.
        /// </summary>
        private const float PullBackstop = 0.8f;
        private const float PullBackstopReach = 0.3f;
        private const float WellIgnoreMax = 3f;
        /// <summary>
        /// Extra metres AwayFrom adds to a well trigger's radius before spare colliders count as
        /// clear of it.
        /// </summary>
        private const float WellIgnoreClear = 0.02f;
        /// <summary>
        /// Seconds after a grip hand-off during which BlocksPull still guards that hand, kept in
        /// _handOffHand with _handOffAt.
        /// </summary>
        private const float HandOffShield = 0.5f;
        private static nint _handOffHand;
        private static float _nextBlockLog;
        /// <summary>
        /// Furthest in metres the other hand's palm may be from a spare's colliders for TryTake to
        /// pick it.
        /// </summary>
        private const float TakeReach = 0.055f;
        /// <summary>
        /// Closed state of each hand at the previous TickTakes, so a take starts only on the step a
        /// hand closes.
        /// </summary>
        private static bool _closedL;
        private static bool _closedR;

        internal static bool HandsBusy
        {
            // True while any palm is held or any finger fade is still running.
            get { return _palms.Count > 0 || _fades.Count > 0; }
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: the fingers.

        internal static void PoseHands(ArtRig art)
        {
            // Both hand animators are read inside a try, and an exception ends the call with
            // nothing posed.
            HandPoseAnimator left = null;
            HandPoseAnimator right = null;
            try
            {
                left = art._leftAnimatorHand;
                right = art._rightAnimatorHand;
            }
            catch
            {
                return;
            }
            // Palms are matched to an animator by Il2Cpp pointer, because each Fit keeps only its
            // animator's pointer.
            nint leftPtr = left == null ? IntPtr.Zero : left.Pointer;
            nint rightPtr = right == null ? IntPtr.Zero : right.Pointer;
            if (leftPtr == IntPtr.Zero && rightPtr == IntPtr.Zero)
                return;
            float now = Time.unscaledTime;
            // A missing preference counts as on for finger fitting.
            bool fingers = Prefs.PalmFingers == null || Prefs.PalmFingers.Value;
            for (int i = 0; i < _palms.Count; i++)
            {
                Palm palm = _palms[i];
                Fit fit = palm.Fit;
                if (fit == null || fit.Anim == IntPtr.Zero)
                    continue;
                // A palm whose animator is neither hand of this rig is skipped.
                HandPoseAnimator an = fit.Anim == leftPtr ? left : fit.Anim == rightPtr ? right : null;
                if (an == null)
                    continue;
                // An exception fitting one palm is swallowed so the other palm and the fades still
                // pose.
                try
                {
                    PosePalm(palm, an, now, fingers);
                }
                catch
                {
                }
            }
            // Fades run after the palms. PoseFades drops any fade whose animator has a live palm
            // again.
            if (_fades.Count > 0)
                PoseFades(left, leftPtr, right, rightPtr, now);
        }

        /// <summary>
        /// Decides what the fingers of one palm do this frame. Fingers fit the spare while it rides
        /// on the live main mag, while it is being handed to the grip, or while the main mag is
        /// going in. Otherwise the spot search is dropped and the fingers ease open. NeedSeat
        /// starts StartSearch once, and StepSearch then advances it a few candidates per call. The
        /// pose fitted against is the glide pose during a restyle glide, else the anchored target,
        /// so on a new take the fingers aim at where the spare will end and Ramp blends them in.
        /// </summary>
        private static void PosePalm(Palm p, HandPoseAnimator an, float now, bool fingers)
        {
            bool onMain = p.AnchorMain && !p.MainIn && p.Main != null && p.Main.gameObject.activeInHierarchy;
            if (!(onMain || p.Handing || (p.AnchorMain && p.MainIn)))
            {
                p.Search = null;
                if (fingers)
                    LetGoFingers(p.Fit, an);
                return;
            }
            if (onMain && p.NeedSeat)
            {
                p.NeedSeat = false;
                StartSearch(p, an, fingers);
            }
            if (onMain && p.Search != null)
                StepSearch(p, an);
            else if (!onMain)
                p.Search = null;
            if (!fingers)
                return;
            Vector3 pos;
            Quaternion rot;
            // Take sets Fit.Start and Since to the same time, so gliding is true only after
            // Restyle moved Since past Start.
            bool gliding = p.Fit.Start < p.Since && now - p.Since < GlideT;
            if (onMain && gliding)
                WorldPose(p, out pos, out rot);
            else
                FitPose(p, out pos, out rot);
            if (!Safe.Finite(pos) || !Safe.Finite(rot))
                return;
            if (onMain)
            {
                Transform mainT = p.Main.transform;
                // Settled means no search running, the last MoveLocal blend over and the glide
                // done. FitFingers uses it only to log the fit once.
                bool settled = p.Search == null && now - p.SetAt > SetT && now - p.Since > GlideT;
                FitFingers(p, p.Fit, an, N(pos), N(rot), p.Fit.Main, N(mainT.position), N(mainT.rotation), Ramp(p.Fit.Start, now), settled);
                return;
            }
            // Away from the main mag (handing or the mag going in), the fingers fit the spare
            // alone at full strength.
            FitFingers(p, p.Fit, an, N(pos), N(rot), null, NVector3.Zero, NQuaternion.Identity, 1f, false);
        }

        /// <summary>
        /// Smoothstep of the time since start over GlideT, or 1 at once when smoothing is turned
        /// off. Half the glide gives 0.5, and a quarter gives 0.25 * 0.25 * 2.5 = 0.156.
        /// </summary>
        private static float Ramp(float start, float now)
        {
            if (Prefs.SmoothPalm != null && !Prefs.SmoothPalm.Value)
                return 1f;
            float t = Mathf.Clamp01((now - start) / GlideT);
            return t * t * (3f - 2f * t);
        }

        private static void LetGoFingers(Fit f, HandPoseAnimator an)
        {
            // Eases each finger's stored offsets toward zero and applies what is left, so the
            // fingers relax over a few frames instead of snapping open. Fingers already under 0.05
            // degrees are skipped.
            if (f == null)
                return;
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            float k = 1f - Mathf.Exp(-dt / BendEase);
            for (int i = 0; i < 5; i++)
            {
                if (Mathf.Abs(f.Base[i]) < 0.05f && Mathf.Abs(f.Outer[i]) < 0.05f)
                    continue;
                Bones(an, i, out Transform t1, out Transform t2, out Transform t3);
                if (t1 == null || t2 == null || t3 == null)
                    continue;
                f.Base[i] = Ease(f.Base[i], 0f, k);
                f.Outer[i] = Ease(f.Outer[i], 0f, k);
                ApplyBend(t1, t2, t3, i == 0, f.Base[i], f.Outer[i]);
            }
        }

        /// <summary>
        /// Bends all five fingers toward the spare (and the main mag, when given) for one frame.
        /// Place copies both shapes into the _sp and _mn scratch, where Clears reads them. Fist
        /// styles try SolveRound, or with no main mag keep last frame's angles while KeepsFist
        /// holds. Everything else, and any fist finger SolveRound cannot solve, goes through
        /// SolveWrap. Each result is scaled by ramp and eased into Fit.Base and Fit.Outer before
        /// ApplyBend.
        /// </summary>
        private static void FitFingers(Palm p, Fit f, HandPoseAnimator an, NVector3 sP, NQuaternion sQ, Shape main, NVector3 mP, NQuaternion mQ, float ramp, bool settled)
        {
            // No spare shape means no distance test is possible, so the fingers keep whatever they
            // had.
            int ns = Place(f.Spare, sP, sQ, _sp);
            if (ns == 0)
                return;
            float styleThumb = PalmStyles.For(p.Style, p.Kind).ThumbOpen;
            // The thumb's opening limit for this frame comes from the style, or ThumbBaseOpen when
            // the style gives none.
            _thumbOpen = styleThumb > 0f ? styleThumb : ThumbBaseOpen;
            int nm = Place(main, mP, mQ, _mn);
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            float k = 1f - Mathf.Exp(-dt / BendEase);
            float now = Time.unscaledTime;
            bool round = Round(p);
            NVector3 sc = NVector3.Zero;
            NVector3 outDir = NVector3.Zero;
            // A fist needs the direction from the main mag out to the spare. When RoundFrame
            // cannot build it, this frame falls back to SolveWrap.
            if (round && main != null && !RoundFrame(p, sP, sQ, mP, mQ, out sc, out outDir))
                round = false;
            // The wide base sweep runs at most every RoundFullEvery seconds. In between,
            // SolveRound only searches one step either side of each finger's last base angle.
            bool full = now >= f.NextFull;
            if (round && main != null && full)
                f.NextFull = now + RoundFullEvery;
            for (int i = 0; i < 5; i++)
            {
                Bones(an, i, out Transform t1, out Transform t2, out Transform t3);
                if (t1 == null || t2 == null || t3 == null || !ReadChain(t1, t2, t3, i == 0, out Chain chain))
                    continue;
                float baseDeg = 0f;
                float outerDeg = 0f;
                float clear = 0f;
                bool stuck = false;
                bool solved = false;
                if (round && main != null)
                {
                    solved = SolveRound(in chain, ns, nm, sc, outDir, full, ref f.LastBase[i], out baseDeg, out outerDeg, out clear);
                }
                else if (round && KeepsFist(in chain, ns, f.Base[i], f.Outer[i]))
                {
                    baseDeg = f.Base[i];
                    outerDeg = f.Outer[i];
                    clear = Contact;
                    solved = true;
                }
                if (!solved)
                    SolveWrap(in chain, ns, nm, ref f.LastBase[i], out baseDeg, out outerDeg, out stuck, out clear);
                // Stuck marks a finger pressed into the spare with no bend that clears it, shown
                // as "*" in the trace.
                f.Stuck[i] = stuck;
                f.Base[i] = Ease(f.Base[i], baseDeg * ramp, k);
                f.Outer[i] = Ease(f.Outer[i], outerDeg * ramp, k);
                ApplyBend(t1, t2, t3, i == 0, f.Base[i], f.Outer[i]);
            }
            // Logged once per Fit, when the spare has settled and the ramp is done. Restyle clears
            // Logged so a new style logs again.
            if (!f.Logged && settled && ramp >= 1f && L.Tracing)
            {
                f.Logged = true;
                L.T($"PALM     fingers round the spare (base/outer deg, + closed, * pressed in): thumb {f.Base[0]:F0}/{f.Outer[0]:F0}{S(f, 0)}, " + $"index {f.Base[1]:F0}/{f.Outer[1]:F0}{S(f, 1)}, middle {f.Base[2]:F0}/{f.Outer[2]:F0}{S(f, 2)}, " + $"ring {f.Base[3]:F0}/{f.Outer[3]:F0}{S(f, 3)}, pinky {f.Base[4]:F0}/{f.Outer[4]:F0}{S(f, 4)} " + $"({(f.Spare.FromColliders ? "its colliders" : "its mesh box")})");
            }
        }

        private static string S(Fit f, int i)
        {
            // Trace marker for a finger SolveWrap could not free from the spare.
            return f.Stuck[i] ? "*" : "";
        }

        private static float Ease(float from, float to, float k)
        {
            // A NaN or infinite result becomes 0, so one bad frame cannot leave a finger stuck at
            // a bad angle.
            float v = from + (to - from) * k;
            if (float.IsNaN(v) || float.IsInfinity(v))
                return 0f;
            return v;
        }

        private static void Bones(HandPoseAnimator an, int i, out Transform t1, out Transform t2, out Transform t3)
        {
            // Finger index order used everywhere: 0 thumb, 1 index, 2 middle, 3 ring, and any
            // other value the pinky.
            switch (i)
            {
                case 0:
                    t1 = an.thumb1;
                    t2 = an.thumb2;
                    t3 = an.thumb3;
                    return;
                case 1:
                    t1 = an.index1;
                    t2 = an.index2;
                    t3 = an.index3;
                    return;
                case 2:
                    t1 = an.middle1;
                    t2 = an.middle2;
                    t3 = an.middle3;
                    return;
                case 3:
                    t1 = an.ring1;
                    t2 = an.ring2;
                    t3 = an.ring3;
                    return;
                default:
                    t1 = an.pinky1;
                    t2 = an.pinky2;
                    t3 = an.pinky3;
                    return;
            }
        }

        private static bool ReadChain(Transform t1, Transform t2, Transform t3, bool thumb, out Chain c)
        {
            // Turns three finger bones into a chain for the bend tests. Bones under 4 mm or over
            // 30 cm fail it. The tip is placed 0.8 of the middle segment beyond the last joint.
            // The bend axes are the first two bones' forward vectors, since ApplyBend turns bones
            // about local forward. R, the finger's radius, is 22% of the first bone clamped to 3
            // to 30 mm: a 45 mm bone gives 9.9 mm.
            c = default(Chain);
            c.P1 = N(t1.position);
            c.P2 = N(t2.position);
            c.P3 = N(t3.position);
            float firstLen = (c.P2 - c.P1).Length();
            NVector3 second = c.P3 - c.P2;
            float secondLen = second.Length();
            if (firstLen < 0.004f || firstLen > 0.3f || secondLen < 0.004f || secondLen > 0.3f)
                return false;
            c.T = c.P3 + second * 0.8f;
            c.A1 = Unit(N(t1.forward));
            c.A2 = Unit(N(t2.forward));
            // Forward vectors that Unit shrinks to zero (too short) make the chain unusable.
            if (c.A1.LengthSquared() < 0.5f || c.A2.LengthSquared() < 0.5f)
                return false;
            c.R = Mathf.Clamp(0.22f * firstLen, 0.003f, 0.03f);
            c.Thumb = thumb;
            return true;
        }

        private static void Angles(bool thumb, float a, float b, out float j1, out float j2, out float j3)
        {
            // Spreads a base angle a and an outer angle b over three joints. The last joint gets
            // 0.75 of b, or 0.8 on the thumb: b = 40 gives 30 degrees, or 32 on the thumb.
            if (thumb)
            {
                j1 = a;
                j2 = b;
                j3 = 0.8f * b;
                return;
            }
            j1 = a;
            j2 = b;
            j3 = 0.75f * b;
        }

        private static void ApplyBend(Transform t1, Transform t2, Transform t3, bool thumb, float a, float b)
        {
            // Offsets under 0.05 degrees are left out, so an idle finger keeps the animator's pose
            // exactly.
            if (Mathf.Abs(a) < 0.05f && Mathf.Abs(b) < 0.05f)
                return;
            // Each joint turns about its own local forward axis and is multiplied onto its current
            // local rotation, so the bend is added on top of the animator's pose.
            Angles(thumb, a, b, out float j1, out float j2, out float j3);
            if (j1 != 0f)
                t1.localRotation = t1.localRotation * Quaternion.AngleAxis(j1, Vector3.forward);
            if (j2 != 0f)
                t2.localRotation = t2.localRotation * Quaternion.AngleAxis(j2, Vector3.forward);
            if (j3 != 0f)
                t3.localRotation = t3.localRotation * Quaternion.AngleAxis(j3, Vector3.forward);
        }

        private static void SolveWrap(in Chain c, int ns, int nm, ref float lastBase, out float a, out float b, out bool stuck, out float clear)
        {
            // Finds the least bend that lays a finger on the spare. With rest clearance under
            // Contact the finger is pressed: the base may open up to BaseOpen (the thumb up to
            // _thumbOpen) and the outer joints may open or curl. Otherwise the base may close up
            // to BaseClose (thumb not at all) and the outer joints curl up to OuterCloseOnto. Each
            // base step goes to MaxCurl, and the pose with the lowest total angle wins, KeepBase
            // cheaper when it repeats last frame's base. A pressed finger with no solution opens
            // its base to get as much clearance as it can.
            a = 0f;
            b = 0f;
            stuck = false;
            Clears(in c, 0f, 0f, ns, nm, out float spareClear, out float mainClear);
            clear = spareClear;
            // The main-mag floor: a bend may sink into the main mag no deeper than the finger
            // already sits at rest, plus 1 mm. With 2 mm at rest inside the main the floor is -3
            // mm; with the main clear at rest it is -1 mm.
            float floor = nm > 0 ? Math.Min(mainClear, 0f) - Contact : float.MinValue;
            bool pressed = spareClear < Contact;
            // A finger already within Reach of the spare without pressing into it needs no bend.
            if (!pressed && spareClear <= Reach)
            {
                lastBase = 0f;
                return;
            }
            float baseLo, baseHi, outerLo, outerHi;
            if (pressed)
            {
                baseLo = -(c.Thumb ? _thumbOpen : BaseOpen);
                baseHi = 0f;
                outerLo = -OuterOpen;
                outerHi = OuterCurl;
            }
            else
            {
                baseLo = 0f;
                baseHi = c.Thumb ? 0f : BaseClose;
                outerLo = 0f;
                outerHi = OuterCloseOnto;
            }
            float bestCost = float.MaxValue;
            float bestBase = 0f;
            float bestOuter = 0f;
            bool found = false;
            // Steps run outward from zero by BaseStep in both signs, and those outside the range
            // are skipped. Pressed, non-thumb: range -40..0, steps = 8, base tried at 0, -5, -10
            // ... -40. Not pressed: range 0..10, steps = 2, base tried at 0, +5, +10.
            int steps = (int)Math.Round(Math.Max(-baseLo, baseHi) / BaseStep);
            for (int step = 0; step <= steps; step++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    if (step == 0 && sign > 0)
                        continue;
                    float baseDeg = step * BaseStep * sign;
                    // Any cost is at least |base| - KeepBase, so once that reaches the best cost
                    // found no larger step can win and it is skipped.
                    if (baseDeg < baseLo - 0.01f || baseDeg > baseHi + 0.01f || Math.Abs(baseDeg) - KeepBase >= bestCost)
                        continue;
                    // A step counts only if MaxCurl ends with the finger stopped by the spare, not
                    // by the main mag or the end of its range.
                    if (!MaxCurl(in c, baseDeg, outerLo, outerHi, ns, nm, floor, out float outerDeg, out bool onSpare) || !onSpare)
                        continue;
                    float cost = Math.Abs(baseDeg) + Math.Abs(outerDeg);
                    if (Math.Abs(baseDeg - lastBase) < 0.01f)
                        cost -= KeepBase;
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestBase = baseDeg;
                        bestOuter = outerDeg;
                        found = true;
                    }
                }
            }
            if (found)
            {
                a = bestBase;
                b = bestOuter;
                lastBase = bestBase;
                clear = Contact;
                return;
            }
            // Not pressed and nothing reached: leave the finger unbent.
            if (!pressed)
            {
                lastBase = 0f;
                return;
            }
            // Pressed and no pose lays it on the spare: open the base in quarters of the open
            // limit (-5, -10, -15, -20 for a finger) and keep the first angle that gains more than
            // 0.5 mm over the best so far.
            stuck = true;
            float bestClear = spareClear;
            float open = c.Thumb ? Math.Min(StuckOpen, _thumbOpen) : StuckOpen;
            for (int i = 1; i <= 4; i++)
            {
                float baseDeg = -open * i / 4f;
                Clears(in c, baseDeg, 0f, ns, nm, out float tryClear, out _);
                if (tryClear > bestClear + 0.0005f)
                {
                    bestClear = tryClear;
                    a = baseDeg;
                }
            }
            clear = bestClear;
            lastBase = a;
        }

        private static bool Round(Palm p)
        {
            // Fist styles are the ones SolveRound handles.
            return p != null && PalmStyles.For(p.Style, p.Kind).Fist;
        }

        private static bool RoundFrame(Palm p, NVector3 sP, NQuaternion sQ, NVector3 mP, NQuaternion mQ, out NVector3 sc, out NVector3 outDir)
        {
            // Builds what SolveRound scores against: the spare's mesh center in world space, and
            // the direction from the main mag's center to it with the main's long axis removed. A
            // spare sitting straight above or below the main has no sideways direction, and false
            // sends the finger to SolveWrap.
            sc = NVector3.Zero;
            outDir = NVector3.Zero;
            try
            {
                if (p.Main == null)
                    return false;
                Transform mainT = p.Main.transform;
                NVector3 spareCenter = N(Vector3.Scale(p.SpareScale, p.Sb.Center));
                NVector3 mainCenter = N(Vector3.Scale(mainT.lossyScale, p.Mb.Center));
                NVector3 upLocal = N(Quaternion.LookRotation(p.FrontL, p.Mb.Up) * Vector3.up);
                sc = sP + NVector3.Transform(spareCenter, sQ);
                NVector3 mc = mP + NVector3.Transform(mainCenter, mQ);
                NVector3 up = Unit(NVector3.Transform(upLocal, mQ));
                NVector3 off = sc - mc;
                off -= up * NVector3.Dot(off, up);
                outDir = Unit(off);
                return outDir.LengthSquared() > 0.5f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps a finger around the far side of the spare for fist styles. It runs only while the
        /// finger is within RoundNear of the spare. For each base angle MaxCurl curls the finger
        /// until it meets the spare, and the pose whose fingertip reaches furthest past the spare's
        /// center along outDir wins, less 0.4 mm for each 5 degrees of total bend. Pass 0 tries
        /// only last frame's base and one step either side; pass 1 sweeps the whole range and runs
        /// alone on a full frame or when pass 0 finds nothing.
        /// </summary>
        private static bool SolveRound(in Chain c, int ns, int nm, NVector3 sc, NVector3 outDir, bool full, ref float lastBase, out float a, out float b, out float clear)
        {
            a = 0f;
            b = 0f;
            Clears(in c, 0f, 0f, ns, nm, out float spareClear, out float mainClear);
            clear = spareClear;
            if (spareClear >= RoundNear)
                return false;
            float floor = nm > 0 ? Math.Min(mainClear, 0f) - Contact : float.MinValue;
            bool pressed = spareClear < Contact;
            // The base may open BaseOpen when pressed but only RoundOpenNear otherwise; the thumb
            // always uses _thumbOpen and never closes.
            float baseLo = c.Thumb ? -_thumbOpen : pressed ? -BaseOpen : -RoundOpenNear;
            float baseHi = c.Thumb ? 0f : BaseClose;
            float outerLo = -OuterOpen;
            float outerHi = c.Thumb ? (pressed ? OuterCurl : OuterCloseOnto) : RoundCurl;
            for (int pass = full ? 1 : 0; pass < 2; pass++)
            {
                float lo = baseLo;
                float hi = baseHi;
                if (pass == 0)
                {
                    lo = lastBase - BaseStep;
                    hi = lastBase + BaseStep;
                }
                float bestReach = float.MinValue;
                float bestBase = 0f;
                float bestOuter = 0f;
                bool found = false;
                for (float baseDeg = baseLo; baseDeg <= baseHi + 0.01f; baseDeg += BaseStep)
                {
                    if (baseDeg < lo - 0.01f || baseDeg > hi + 0.01f)
                        continue;
                    if (!MaxCurl(in c, baseDeg, outerLo, outerHi, ns, nm, floor, out float outerDeg, out bool onSpare) || !onSpare)
                        continue;
                    // BendPoints refills _pts for the chosen bend, so _pts[5] is the fingertip for
                    // this candidate.
                    BendPoints(in c, baseDeg, outerDeg);
                    float reach = NVector3.Dot(_pts[5] - sc, outDir) - 0.0004f * (Math.Abs(baseDeg) + Math.Abs(outerDeg)) / BaseStep;
                    if (reach > bestReach)
                    {
                        bestReach = reach;
                        bestBase = baseDeg;
                        bestOuter = outerDeg;
                        found = true;
                    }
                }
                if (found)
                {
                    a = bestBase;
                    b = bestOuter;
                    lastBase = bestBase;
                    clear = Contact;
                    return true;
                }
            }
            return false;
        }

        private static bool KeepsFist(in Chain c, int ns, float a, float b)
        {
            // A finger with no stored bend has no fist to keep.
            if (Mathf.Abs(a) < 0.05f && Mathf.Abs(b) < 0.05f)
                return false;
            // The stored bend is kept while the fingertip is between 0.5 mm and Reach off the
            // spare; touching or drifted away means re-solve.
            Clears(in c, a, b, ns, 0, out float spareClear, out _);
            return spareClear >= 0.0005f && spareClear <= Reach;
        }

        private static bool MaxCurl(in Chain c, float a, float bLo, float bHi, int ns, int nm, float floor, out float b, out bool onSpare)
        {
            // Curls the outer joints from bLo toward bHi until the finger would enter the spare or
            // break the main-mag floor. It fails when bLo already collides. A free bHi is taken
            // whole, with onSpare false because nothing stopped the finger. Otherwise seven
            // halvings narrow the limit, about 0.23 degrees for a 30 degree range, and b is the
            // last free angle. onSpare tells whether the spare, and not the main mag, is what
            // blocks the step just past it.
            b = bLo;
            onSpare = false;
            Clears(in c, a, bLo, ns, nm, out float spareClear, out float mainClear);
            if (spareClear < Contact || mainClear < floor)
                return false;
            Clears(in c, a, bHi, ns, nm, out spareClear, out mainClear);
            if (spareClear >= Contact && mainClear >= floor)
            {
                b = bHi;
                return true;
            }
            float lo = bLo;
            float hi = bHi;
            for (int i = 0; i < 7; i++)
            {
                float mid = 0.5f * (lo + hi);
                Clears(in c, a, mid, ns, nm, out spareClear, out mainClear);
                if (spareClear >= Contact && mainClear >= floor)
                    lo = mid;
                else
                    hi = mid;
            }
            b = lo;
            Clears(in c, a, hi, ns, nm, out spareClear, out mainClear);
            onSpare = spareClear < Contact;
            return true;
        }

        private static void Clears(in Chain c, float a, float b, int ns, int nm, out float cs, out float cm)
        {
            // Signed clearance of the finger, as sphere sweeps over the six sample points, from
            // the spare shapes in _sp and the main shapes in _mn. Each point is treated as a ball
            // of the finger's radius, and the tip as 85% of it. Both values start at
            // float.MaxValue, and cm stays there when nm is 0.
            BendPoints(in c, a, b);
            cs = float.MaxValue;
            cm = float.MaxValue;
            for (int i = 0; i < _pts.Length; i++)
            {
                float radius = i == _pts.Length - 1 ? c.R * 0.85f : c.R;
                float d = SdAll(_sp, ns, _pts[i]) - radius;
                if (d < cs)
                    cs = d;
                if (nm > 0)
                {
                    d = SdAll(_mn, nm, _pts[i]) - radius;
                    if (d < cm)
                        cm = d;
                }
            }
        }

        private static void BendPoints(in Chain c, float a, float b)
        {
            // Forward kinematics for a trial bend. j1 turns the whole finger about the first axis
            // at the first joint and carries the second axis with it; j2 and j3 both turn about
            // that carried axis, at the second and third joints. The six samples are the middle of
            // each bone plus its end and the tip.
            Angles(c.Thumb, a, b, out float j1, out float j2, out float j3);
            NVector3 p2 = c.P2;
            NVector3 p3 = c.P3;
            NVector3 tip = c.T;
            NVector3 axis2 = c.A2;
            if (j1 != 0f)
            {
                NQuaternion q1 = NQuaternion.CreateFromAxisAngle(c.A1, j1 * Mathf.Deg2Rad);
                p2 = c.P1 + NVector3.Transform(c.P2 - c.P1, q1);
                p3 = c.P1 + NVector3.Transform(c.P3 - c.P1, q1);
                tip = c.P1 + NVector3.Transform(c.T - c.P1, q1);
                axis2 = NVector3.Transform(c.A2, q1);
            }
            if (j2 != 0f)
            {
                NQuaternion q2 = NQuaternion.CreateFromAxisAngle(axis2, j2 * Mathf.Deg2Rad);
                p3 = p2 + NVector3.Transform(p3 - p2, q2);
                tip = p2 + NVector3.Transform(tip - p2, q2);
            }
            if (j3 != 0f)
            {
                NQuaternion q3 = NQuaternion.CreateFromAxisAngle(axis2, j3 * Mathf.Deg2Rad);
                tip = p3 + NVector3.Transform(tip - p3, q3);
            }
            _pts[0] = NVector3.Lerp(c.P1, p2, 0.5f);
            _pts[1] = p2;
            _pts[2] = NVector3.Lerp(p2, p3, 0.5f);
            _pts[3] = p3;
            _pts[4] = NVector3.Lerp(p3, tip, 0.5f);
            _pts[5] = tip;
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: finger fades.

        private static float FadeT
        {
            // Seconds of a finger fade, shorter when PalmSpeedK is larger.
            get { return FadeTime / Prefs.PalmSpeedK; }
        }

        private static void FadeFingers(Fit f, float now)
        {
            // Keeps a copy of a fit's last finger angles so PoseFades can unwind them after the
            // Fit is gone. Fingers bent under 0.5 degrees are not worth a fade. An older fade on
            // the same animator is replaced so two fades never stack on one hand.
            if (f == null || f.Anim == IntPtr.Zero)
                return;
            float most = 0f;
            for (int i = 0; i < 5; i++)
                most = Math.Max(most, Math.Max(Math.Abs(f.Base[i]), Math.Abs(f.Outer[i])));
            if (most < 0.5f)
                return;
            for (int i = _fades.Count - 1; i >= 0; i--)
            {
                if (_fades[i].Anim == f.Anim)
                    _fades.RemoveAt(i);
            }
            Fade fade = new Fade { Anim = f.Anim, At = now };
            Array.Copy(f.Base, fade.Base, 5);
            Array.Copy(f.Outer, fade.Outer, 5);
            _fades.Add(fade);
        }

        private static void PoseFades(HandPoseAnimator la, nint lp, HandPoseAnimator ra, nint rp, float now)
        {
            // Scales each fade's angles by 1 - smoothstep(t): at half the fade time a finger keeps
            // half its bend. A fade ends when the time is up, when a palm is live on the same
            // animator again, or when posing throws. It goes backwards so RemoveAt does not skip
            // entries.
            for (int i = _fades.Count - 1; i >= 0; i--)
            {
                Fade fade = _fades[i];
                float t = (now - fade.At) / FadeT;
                if (t >= 1f || PalmOnAnim(fade.Anim))
                {
                    _fades.RemoveAt(i);
                    continue;
                }
                // A fade whose animator is not on this rig waits without posing until it times
                // out.
                HandPoseAnimator an = fade.Anim == lp ? la : fade.Anim == rp ? ra : null;
                if (an == null)
                    continue;
                t = Mathf.Clamp01(t);
                float k = 1f - t * t * (3f - 2f * t);
                try
                {
                    for (int finger = 0; finger < 5; finger++)
                    {
                        Bones(an, finger, out Transform t1, out Transform t2, out Transform t3);
                        if (t1 != null && t2 != null && t3 != null)
                            ApplyBend(t1, t2, t3, finger == 0, fade.Base[finger] * k, fade.Outer[finger] * k);
                    }
                }
                catch
                {
                    _fades.RemoveAt(i);
                }
            }
        }

        private static bool PalmOnAnim(nint anim)
        {
            // True while any palm's Fit is posing this animator.
            for (int i = 0; i < _palms.Count; i++)
            {
                Fit fit = _palms[i].Fit;
                if (fit != null && fit.Anim == anim)
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: grip spot.

        private static void StartSearch(Palm p, HandPoseAnimator an, bool fingers)
        {
            // Builds the candidate list for the spot search. With fingers off there is nothing to
            // score, so the spot is seated against the palm at once. Fist styles get 12 candidates
            // or fewer: splay 1 and the style's minimum (default 0.6), 0 or 8 mm up, and 0 or one
            // eighth of the main's depth back or forward. Other styles get up to 32: four back
            // offsets (0, a sixth and a third of the depth back, a sixth forward), one or two
            // heights (0 and half the grip height), splay 1 and 0.5, and both pivot ends when the
            // style meets level.
            p.Search = null;
            PalmPose pose = PalmStyles.For(p.Style, p.Kind);
            if (!fingers)
            {
                SeatPalm(p, an);
                SetApproach(p);
                return;
            }
            // Full depth of the main mag in metres, from its box half depth times its average
            // scale.
            float depth = 2f * p.Mb.HalfFront * Uniform(p.Main.transform);
            if (pose.Fist)
            {
                List<PalmNudge> fistCands = new List<PalmNudge>(12);
                float minSplay = pose.MinSplayK > 0f ? pose.MinSplayK : 0.6f;
                foreach (float splay in minSplay >= 1f ? new float[] { 1f } : new float[] { 1f, minSplay })
                {
                    foreach (float up in new float[] { 0f, 0.008f })
                    {
                        foreach (float back in new float[] { 0f, -depth / 8f, depth / 8f })
                            fistCands.Add(new PalmNudge { Shift = new Vector3(0f, up, back), SplayK = splay, Raise = p.Raise });
                    }
                }
                p.Search = new Search { Pose = pose, Cands = fistCands.ToArray() };
                return;
            }
            float[] backs = new float[] { 0f, -depth / 6f, -depth / 3f, depth / 6f };
            float[] ups = Mathf.Abs(p.GripY) < 0.002f ? new float[1] : new float[] { 0f, 0.5f * p.GripY };
            float[] splays = pose.Splay <= 0f ? new float[] { 1f } : new float[] { 1f, 0.5f };
            float[] asides = new float[1];
            bool gripTop = p.GripY > 0f;
            bool[] pivots = pose.EndsLevel ? new bool[] { gripTop, !gripTop } : new bool[1];
            List<PalmNudge> cands = new List<PalmNudge>(32);
            foreach (bool pivot in pivots)
            {
                foreach (float splay in splays)
                {
                    foreach (float up in ups)
                    {
                        foreach (float back in backs)
                        {
                            foreach (float aside in asides)
                                cands.Add(new PalmNudge { Shift = new Vector3(aside, up, back), SplayK = splay, PivotTop = pivot });
                        }
                    }
                }
            }
            p.Search = new Search { Pose = pose, Cands = cands.ToArray() };
        }

        private static void StepSearch(Palm p, HandPoseAnimator an)
        {
            // Scores up to SearchPerFrame candidate spots against the live hand. Each spot is
            // unclipped from the main mag, lifted out of the palm if it sinks in, and given the
            // seat move when that does not cost fingers. It is then ranked by fingers holding it,
            // then fewest stuck, then lowest cost. When every candidate is done, the best spot is
            // stored in main-local space through MoveLocal, or the style's spot is seated as a
            // fallback, and SetApproach updates the glide bow.
            Search search = p.Search;
            Fit fit = p.Fit;
            if (search == null || fit == null || fit.Spare == null || fit.Main == null)
            {
                p.Search = null;
                return;
            }
            // The budget clock covers the hand reads below as well as the candidates.
            _searchSw.Restart();
            ReadChains(an);
            bool palmOk = TryPalm(p, an, out PalmFrame pf, out float thick);
            ThumbSeg thumb = ReadThumb(an);
            Transform mainT = p.Main.transform;
            NVector3 mP = N(mainT.position);
            NQuaternion mQ = N(mainT.rotation);
            Quaternion toLocal = Quaternion.Inverse(mainT.rotation);
            NVector3 mMid = N(mainT.TransformPoint(p.Mb.Center));
            NVector3 sCenter = N(Vector3.Scale(p.SpareScale, p.Sb.Center));
            bool gripTop = p.GripY > 0f;
            NVector3 sideDir = Unit(N(mainT.rotation * Quaternion.LookRotation(p.FrontL, p.Mb.Up) * Vector3.right * (p.Thumb < 0f ? -1f : 1f)));
            // search.Next survives between calls, so each call carries on where the last one
            // stopped.
            for (int end = Math.Min(search.Cands.Length, search.Next + SearchPerFrame); search.Next < end; search.Next++)
            {
                // Only the search's very first candidate is exempt from the 1.5 ms budget.
                if (search.Next > 0 && _searchSw.Elapsed.TotalMilliseconds > SearchBudgetMs)
                    break;
                PalmNudge nudge = search.Cands[search.Next];
                if (!SpotFor(p, search.Pose, nudge, out Vector3 spot, out Quaternion spotRot))
                    continue;
                NVector3 sp = N(spot);
                NQuaternion sq = N(spotRot);
                // A fist spare is pushed sideways along the thumb side; other styles are pushed
                // straight away from the main mag's center.
                NVector3 dir = search.Pose.Fist ? sideDir : Unit(sp + NVector3.Transform(sCenter, sq) - mMid);
                if (dir.LengthSquared() < 0.5f || !Unclip(fit.Spare, ref sp, sq, fit.Main, mP, mQ, dir))
                    continue;
                if (palmOk)
                {
                    _ptsB.Clear();
                    ShapePoints(fit.Spare, sp, sq, _ptsB);
                    float pen = PalmPen(in pf, _ptsB, NVector3.Zero, out float gap, out bool over);
                    // Spare points sunk into the palm are lifted along the palm normal, then
                    // unclipped again. A spot still 2 mm inside the palm after that is dropped.
                    if (over && pen > 0.0005f)
                    {
                        sp += pf.N * Math.Min(pen + SeatGap, SeatMax);
                        if (!Unclip(fit.Spare, ref sp, sq, fit.Main, mP, mQ, dir))
                            continue;
                        _ptsB.Clear();
                        ShapePoints(fit.Spare, sp, sq, _ptsB);
                        pen = PalmPen(in pf, _ptsB, NVector3.Zero, out gap, out over);
                        if (over && pen > 0.002f)
                            continue;
                    }
                }
                EvalFingers(p, fit, sp, sq, mP, mQ, out int held, out int stuck, out float dev, out bool thumbStuck);
                if (palmOk)
                {
                    NVector3 move = SeatMove(p, in pf, thick, in thumb, sp, sq, mP, mQ, mMid, sCenter, out string how);
                    if (move.LengthSquared() > 1e-08f)
                    {
                        EvalFingers(p, fit, sp + move, sq, mP, mQ, out int movedHeld, out int movedStuck, out float movedDev, out bool movedThumbStuck);
                        // The seat move is kept only if it holds at least as many fingers with no
                        // more stuck, and does not newly trap the thumb.
                        if (movedHeld >= held && movedStuck <= stuck && (!movedThumbStuck || thumbStuck))
                        {
                            sp += move;
                            held = movedHeld;
                            stuck = movedStuck;
                            dev = movedDev;
                            thumbStuck = movedThumbStuck;
                        }
                    }
                }
                // Cost is bend degrees plus 0.3 per mm of shift, 20 per unit of lost splay and 10
                // for meeting at the wrong end. A 5 mm shift at splay 0.5 adds 1.5 + 10.
                float cost = dev + 300f * nudge.Shift.magnitude + 20f * (1f - nudge.SplayK) + (search.Pose.EndsLevel && nudge.PivotTop != gripTop ? 10f : 0f);
                // A candidate needs a cost more than 0.5 lower to replace an equal one, so ties
                // keep the earlier, smaller nudge.
                bool better = !search.Have || held > search.Held || held == search.Held && (stuck < search.Stuck || stuck == search.Stuck && cost < search.Cost - 0.5f);
                if (better)
                {
                    search.Have = true;
                    search.Held = held;
                    search.Stuck = stuck;
                    search.ThumbStuck = thumbStuck;
                    search.Cost = cost;
                    search.Best = search.Next;
                    // The best spot is kept relative to the main mag so it stays valid while the
                    // hand moves during the search.
                    search.Lp = toLocal * (U(sp) - mainT.position);
                    search.Lr = toLocal * UQ(sq);
                }
            }
            if (search.Next < search.Cands.Length)
                return;
            p.Search = null;
            if (search.Have)
                MoveLocal(p, search.Lp, search.Lr);
            else
                SeatPalm(p, an);
            SetApproach(p);
            // The result goes into the last-palm report only while the report still belongs to
            // this palm.
            if (search.Have && _lastPalm == p && _last != null)
            {
                _last.Held = search.Held;
                _last.Stuck = search.Stuck;
            }
            if (L.Tracing)
            {
                if (!search.Have)
                {
                    L.T($"PALM     spot: none of {search.Cands.Length} spots fit; the style's own spot kept");
                    return;
                }
                PalmNudge best = search.Cands[search.Best];
                L.T($"PALM     spot: {search.Held} of 5 fingers on the spare, {search.Stuck} stuck{(search.ThumbStuck ? " (the thumb)" : "")} " + $"(best of {search.Cands.Length}: {-best.Shift.z * 1000f:F0}mm back, {best.Shift.y * 1000f:F0}mm up, {best.Shift.x * 1000f:F0}mm aside, lean x{best.SplayK:F1}{(search.Pose.EndsLevel ? best.PivotTop ? ", meeting at the top" : ", meeting at the bottom" : "")})");
            }
        }

        private static void ReadChains(HandPoseAnimator an)
        {
            // Fills _chains and _chainOk for EvalFingers, so many candidate spots are scored
            // against one snapshot of the hand.
            for (int i = 0; i < 5; i++)
            {
                Bones(an, i, out Transform t1, out Transform t2, out Transform t3);
                _chainOk[i] = t1 != null && t2 != null && t3 != null && ReadChain(t1, t2, t3, i == 0, out _chains[i]);
            }
        }

        private static void EvalFingers(Palm p, Fit f, NVector3 P, NQuaternion Q, NVector3 mP, NQuaternion mQ, out int held, out int stuck, out float dev, out bool thumbStuck)
        {
            // Scores a trial spare pose: how many fingers land within Reach, how many are stuck
            // pressed, and the total bend in degrees. Solving starts from a last base of 0 each
            // time, so the score does not depend on frame history. It overwrites _sp, _mn, _pts
            // and _thumbOpen, so no other distance query may be half done when it is called.
            held = 0;
            stuck = 0;
            dev = 0f;
            thumbStuck = false;
            float styleThumb = PalmStyles.For(p.Style, p.Kind).ThumbOpen;
            _thumbOpen = styleThumb > 0f ? styleThumb : ThumbBaseOpen;
            int ns = Place(f.Spare, P, Q, _sp);
            int nm = Place(f.Main, mP, mQ, _mn);
            if (ns == 0)
                return;
            NVector3 sc = NVector3.Zero;
            NVector3 outDir = NVector3.Zero;
            bool round = Round(p) && RoundFrame(p, P, Q, mP, mQ, out sc, out outDir);
            for (int i = 0; i < 5; i++)
            {
                if (!_chainOk[i])
                    continue;
                float lastBase = 0f;
                float baseDeg;
                float outerDeg;
                float clear;
                bool fingerStuck = false;
                if (!round || !SolveRound(in _chains[i], ns, nm, sc, outDir, true, ref lastBase, out baseDeg, out outerDeg, out clear))
                    SolveWrap(in _chains[i], ns, nm, ref lastBase, out baseDeg, out outerDeg, out fingerStuck, out clear);
                if (fingerStuck)
                {
                    stuck++;
                    if (i == 0)
                        thumbStuck = true;
                }
                else if (clear < Reach)
                {
                    held++;
                }
                dev += Math.Abs(baseDeg) + Math.Abs(outerDeg);
            }
        }

        private static bool Unclip(Shape a, ref NVector3 aP, NQuaternion aQ, Shape b, NVector3 bP, NQuaternion bQ, NVector3 dir)
        {
            // Pushes shape a along dir by its deepest overlap plus 0.5 mm, up to eight times,
            // until the overlap is 0.3 mm or less. After the eighth push, 1 mm of overlap is still
            // accepted.
            for (int i = 0; i < 8; i++)
            {
                float depth = Depth(a, aP, aQ, b, bP, bQ);
                if (depth <= 0.0003f)
                    return true;
                aP = aP + dir * (depth + 0.0005f);
            }
            return Depth(a, aP, aQ, b, bP, bQ) <= Contact;
        }

        private static float Depth(Shape a, NVector3 aP, NQuaternion aQ, Shape b, NVector3 bP, NQuaternion bQ)
        {
            // Largest penetration between the two placed shapes, tested both ways: each shape's
            // sample points against the other's boxes. An empty shape gives 0.
            int na = Place(a, aP, aQ, _sp);
            int nb = Place(b, bP, bQ, _mn);
            if (na == 0 || nb == 0)
                return 0f;
            float depth = 0f;
            _ptsC.Clear();
            ShapePoints(a, aP, aQ, _ptsC);
            for (int i = 0; i < _ptsC.Count; i++)
                depth = Math.Max(depth, -SdAll(_mn, nb, _ptsC[i]));
            _ptsC.Clear();
            ShapePoints(b, bP, bQ, _ptsC);
            for (int i = 0; i < _ptsC.Count; i++)
                depth = Math.Max(depth, -SdAll(_sp, na, _ptsC[i]));
            return depth;
        }

        private static void Unseated(Palm p)
        {
            // Fallback when the seat waited past SeatWait. The spot is solved again without the
            // hand's colliders and put in place at once, without a search.
            p.NeedSeat = false;
            if (!p.AnchorMain)
                return;
            if (!Solve(p, p.Style, true, out Vector3 localPos, out Quaternion localRot, out Vector3 approach, out PalmPose _))
                return;
            p.LocalPos = localPos;
            p.LocalRot = localRot;
            p.ApproachL = approach;
            if (L.Tracing)
                L.T("PALM     the hand was not drawn in time: spare kept out of the physics hand instead");
        }

        private static void SeatPalm(Palm p, HandPoseAnimator an)
        {
            // Moves the spare to touch the palm without any candidate search: one SeatMove from
            // the current target, kept only if EvalFingers says the hand holds it at least as
            // well. The result goes through MoveLocal, so it blends in over SetT.
            Fit fit = p.Fit;
            if (fit == null || fit.Spare == null || fit.Main == null)
                return;
            if (!TryPalm(p, an, out PalmFrame pf, out float thick))
                return;
            ThumbSeg thumb = ReadThumb(an);
            Transform mainT = p.Main.transform;
            NVector3 mP = N(mainT.position);
            NQuaternion mQ = N(mainT.rotation);
            NVector3 mMid = N(mainT.TransformPoint(p.Mb.Center));
            NVector3 sCenter = N(Vector3.Scale(p.SpareScale, p.Sb.Center));
            TargetPose(p, out Vector3 target, out Quaternion targetRot);
            if (!Safe.Finite(target) || !Safe.Finite(targetRot))
                return;
            NVector3 sp = N(target);
            NQuaternion sq = N(targetRot);
            NVector3 move = SeatMove(p, in pf, thick, in thumb, sp, sq, mP, mQ, mMid, sCenter, out string how);
            if (move.LengthSquared() < 1e-08f)
                return;
            ReadChains(an);
            EvalFingers(p, fit, sp, sq, mP, mQ, out int held, out int stuck, out float dev, out bool thumbStuck);
            EvalFingers(p, fit, sp + move, sq, mP, mQ, out int movedHeld, out int movedStuck, out float movedDev, out bool movedThumbStuck);
            if (movedHeld < held || movedStuck > stuck || movedThumbStuck && !thumbStuck)
            {
                if (L.Tracing)
                    L.T($"PALM     not moving the spare {move.Length() * 1000f:F0}mm {how}: the hand would hold it worse");
                return;
            }
            Vector3 moved = target + U(move);
            if (!Safe.Finite(moved))
                return;
            // The moved spot is stored relative to the main mag, as LocalPos always is while
            // anchored there.
            Vector3 local = Quaternion.Inverse(mainT.rotation) * (moved - mainT.position);
            if (!Safe.Finite(local))
                return;
            MoveLocal(p, local, p.LocalRot);
            SetApproach(p);
            if (L.Tracing)
                L.T($"PALM     spare moved {move.Length() * 1000f:F0}mm {how}");
        }

        private static NVector3 SeatMove(Palm p, in PalmFrame pf, float thick, in ThumbSeg th, NVector3 P, NQuaternion Q, NVector3 mP, NQuaternion mQ, NVector3 mMid, NVector3 sCenter, out string how)
        {
            // Works out one move that seats the spare on the palm. Points sunk in are lifted along
            // the palm normal and unclipped from the main mag. A gap between 3 mm and the smaller
            // of SeatReach and half the main's thickness is closed down to SeatGap: a 10 mm gap
            // moves 8.5 mm. When the full move hits the main mag or sinks into the palm, six
            // halvings find the free fraction.
            how = null;
            Fit fit = p.Fit;
            _ptsB.Clear();
            ShapePoints(fit.Spare, P, Q, _ptsB);
            float pen = PalmPen(in pf, _ptsB, NVector3.Zero, out float gap, out bool over);
            if (over && pen > 0f)
            {
                NVector3 outPos = P + pf.N * Math.Min(pen + SeatGap, SeatMax);
                NVector3 dir = Unit(outPos + NVector3.Transform(sCenter, Q) - mMid);
                if (dir.LengthSquared() < 0.5f || !Unclip(fit.Spare, ref outPos, Q, fit.Main, mP, mQ, dir))
                    return NVector3.Zero;
                how = "out of the palm";
                return outPos - P;
            }
            NVector3 move = NVector3.Zero;
            // Gaps under 3 mm are left, and gaps wider than half the main's thickness are treated
            // as not palm contact.
            if (over && gap > 0.003f && gap < Math.Min(SeatReach, 0.5f * thick))
            {
                move = -pf.N * (gap - SeatGap);
                how = "in against the palm";
            }
            if (move.LengthSquared() < 1e-08f)
                return NVector3.Zero;
            float part = 1f;
            if (!SeatFree(fit, P + move, Q, mP, mQ, in pf, move))
            {
                float lo = 0f;
                float hi = 1f;
                for (int i = 0; i < 6; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (SeatFree(fit, P + move * mid, Q, mP, mQ, in pf, move * mid))
                        lo = mid;
                    else
                        hi = mid;
                }
                part = lo;
            }
            return move * part;
        }

        private static ThumbSeg ReadThumb(HandPoseAnimator an)
        {
            // Thumb base segment and a radius of a quarter of its length, clamped to 5..30 mm. Ok
            // stays false for a missing bone or a length outside 5 mm..30 cm.
            ThumbSeg seg = default(ThumbSeg);
            try
            {
                Transform t1 = an.thumb1;
                Transform t2 = an.thumb2;
                if (t1 != null && t2 != null)
                {
                    seg.A = N(t1.position);
                    seg.B = N(t2.position);
                    float len = (seg.B - seg.A).Length();
                    if (len > 0.005f && len < 0.3f)
                    {
                        seg.R = Mathf.Clamp(0.25f * len, 0.005f, 0.03f);
                        seg.Ok = true;
                    }
                }
            }
            catch
            {
            }
            return seg;
        }

        private static void SetApproach(Palm p)
        {
            // The approach bow points from the hand toward the spare's target center, 15 mm long
            // and stored in main-local space, so RigidPose can bend the glide outward and not
            // through the palm.
            try
            {
                TargetPose(p, out Vector3 pos, out Quaternion rot);
                Vector3 toSpare = pos + rot * Vector3.Scale(p.SpareScale, p.Sb.Center) - p.Hand.transform.position;
                if (toSpare.sqrMagnitude > 1e-06f)
                    p.ApproachL = Quaternion.Inverse(p.Main.transform.rotation) * (toSpare.normalized * ApproachOut);
            }
            catch
            {
            }
        }

        private static bool TryPalm(Palm p, HandPoseAnimator an, out PalmFrame pf, out float thick)
        {
            // Builds a palm plane from the hand bones. The wrist is the first parent of index1
            // that also holds pinky1. Along runs wrist to middle knuckle, across runs pinky to
            // index knuckle made square to it, and the normal is their cross product, flipped to
            // face the main mag. The main mag's lowest point along the normal stands in for the
            // palm surface (H0), and thick is its extent along the normal. The covered area runs
            // from 15% behind the wrist to 110% of the hand length, and half the knuckle width
            // plus 12 mm to each side.
            pf = default(PalmFrame);
            thick = 0f;
            Fit fit = p.Fit;
            if (fit == null || fit.Main == null)
                return false;
            Transform index1 = an.index1;
            Transform middle1 = an.middle1;
            Transform pinky1 = an.pinky1;
            if (index1 == null || middle1 == null || pinky1 == null)
                return false;
            Transform wrist = index1.parent;
            while (wrist != null && !pinky1.IsChildOf(wrist))
                wrist = wrist.parent;
            if (wrist == null)
                return false;
            NVector3 w = N(wrist.position);
            NVector3 index = N(index1.position);
            NVector3 middle = N(middle1.position);
            NVector3 pinky = N(pinky1.position);
            NVector3 along = middle - w;
            float length = along.Length();
            // Hands under 3 cm or over 50 cm long, or under 1.5 cm or over 40 cm wide, are taken
            // as bad bone data.
            if (length < 0.03f || length > 0.5f)
                return false;
            along /= length;
            NVector3 across = index - pinky;
            across -= along * NVector3.Dot(across, along);
            float width = across.Length();
            if (width < 0.015f || width > 0.4f)
                return false;
            across /= width;
            NVector3 normal = Unit(NVector3.Cross(along, across));
            if (normal.LengthSquared() < 0.5f)
                return false;
            Transform mainT = p.Main.transform;
            _ptsA.Clear();
            ShapePoints(fit.Main, N(mainT.position), N(mainT.rotation), _ptsA);
            if (_ptsA.Count == 0)
                return false;
            NVector3 mid = NVector3.Zero;
            for (int i = 0; i < _ptsA.Count; i++)
                mid += _ptsA[i];
            mid /= _ptsA.Count;
            if (NVector3.Dot(mid - w, normal) < 0f)
                normal = -normal;
            float low = float.MaxValue;
            float high = float.MinValue;
            for (int i = 0; i < _ptsA.Count; i++)
            {
                float h = NVector3.Dot(_ptsA[i], normal);
                if (h < low)
                    low = h;
                if (h > high)
                    high = h;
            }
            thick = high - low;
            pf = new PalmFrame { W = w, U = along, V = across, N = normal, Mid = (index + pinky) * 0.5f, H0 = low, UMin = -0.15f * length, UMax = 1.1f * length, VMax = 0.5f * width + 0.012f };
            return true;
        }

        private static float PalmPen(in PalmFrame pf, List<NVector3> pts, NVector3 delta, out float gap, out bool over)
        {
            // Only points over the palm area count, and over says whether any did. pen is the
            // deepest point below H0, and gap is the lowest height above it; a negative gap means
            // something is below. delta shifts every point first, so one point list can be tested
            // at trial offsets.
            float pen = float.MinValue;
            gap = float.MaxValue;
            over = false;
            for (int i = 0; i < pts.Count; i++)
            {
                NVector3 pt = pts[i] + delta;
                float u = NVector3.Dot(pt - pf.W, pf.U);
                float v = NVector3.Dot(pt - pf.Mid, pf.V);
                if (u < pf.UMin || u > pf.UMax || Math.Abs(v) > pf.VMax)
                    continue;
                over = true;
                float h = NVector3.Dot(pt, pf.N) - pf.H0;
                if (-h > pen)
                    pen = -h;
                if (h < gap)
                    gap = h;
            }
            return pen;
        }

        private static bool SeatFree(Fit f, NVector3 P, NQuaternion Q, NVector3 mP, NQuaternion mQ, in PalmFrame pf, NVector3 delta)
        {
            // The seat is free when the spare does not overlap the main mag and sinks no more than
            // 0.5 mm into the palm. The palm test reuses _ptsB, which SeatMove filled at the
            // unmoved pose, shifted by delta.
            if (Overlaps(f.Spare, P, Q, f.Main, mP, mQ))
                return false;
            float pen = PalmPen(in pf, _ptsB, delta, out float gap, out bool over);
            return !over || pen <= 0.0005f;
        }

        private static bool Apart(Shape a, NVector3 aP, NQuaternion aQ, Shape b, NVector3 bP, NQuaternion bQ, float gap)
        {
            // True when every sample point of each shape is at least gap from the other shape. A
            // missing shape counts as apart.
            int na = Place(a, aP, aQ, _sp);
            int nb = Place(b, bP, bQ, _mn);
            if (na == 0 || nb == 0)
                return true;
            _ptsC.Clear();
            ShapePoints(a, aP, aQ, _ptsC);
            for (int i = 0; i < _ptsC.Count; i++)
            {
                if (SdAll(_mn, nb, _ptsC[i]) < gap)
                    return false;
            }
            _ptsC.Clear();
            ShapePoints(b, bP, bQ, _ptsC);
            for (int i = 0; i < _ptsC.Count; i++)
            {
                if (SdAll(_sp, na, _ptsC[i]) < gap)
                    return false;
            }
            return true;
        }

        private static bool Overlaps(Shape a, NVector3 aP, NQuaternion aQ, Shape b, NVector3 bP, NQuaternion bQ)
        {
            // True when either shape's sample points sit more than 0.5 mm inside the other. A
            // missing shape never overlaps.
            int na = Place(a, aP, aQ, _sp);
            int nb = Place(b, bP, bQ, _mn);
            if (na == 0 || nb == 0)
                return false;
            _ptsC.Clear();
            ShapePoints(a, aP, aQ, _ptsC);
            for (int i = 0; i < _ptsC.Count; i++)
            {
                if (SdAll(_mn, nb, _ptsC[i]) < -0.0005f)
                    return true;
            }
            _ptsC.Clear();
            ShapePoints(b, bP, bQ, _ptsC);
            for (int i = 0; i < _ptsC.Count; i++)
            {
                if (SdAll(_sp, na, _ptsC[i]) < -0.0005f)
                    return true;
            }
            return false;
        }

        private static Fit MakeFit(Hand hand, Magazine spare, Rigidbody spareRb, Box sb, Magazine main, Rigidbody mainRb, Box mb, float now)
        {
            // Pairs a palm with its hand's animator pointer and the box shapes of both mags.
            // Shapes are cached per mag, so a second palm with the same mag reuses them.
            Fit fit = new Fit { Start = now };
            try
            {
                HandPoseAnimator an = hand.Animator;
                fit.Anim = an == null ? IntPtr.Zero : an.Pointer;
            }
            catch
            {
            }
            fit.Spare = ShapeOf(spare, spareRb, sb);
            fit.Main = ShapeOf(main, mainRb, mb);
            return fit;
        }

        private static Shape ShapeOf(Magazine mag, Rigidbody own, Box box)
        {
            // Turns a mag into up to eight oriented boxes in its own local space, from its solid
            // colliders when they fit its mesh box. A collider reaching more than 15 mm past the
            // mesh box is left out. When the kept colliders do not span 60% of the box along each
            // axis, or nothing fits, a single box from the mesh size is used and FromColliders is
            // false. Results are cached by pointer, and the cache is emptied past 128 entries.
            if (mag == null)
                return null;
            nint key = mag.Pointer;
            if (_shapes.TryGetValue(key, out Shape shape))
                return shape;
            List<Obb> boxes = new List<Obb>(4);
            Transform magT = null;
            try
            {
                magT = mag.transform;
                List<Collider> solids = new List<Collider>(8);
                MagSolids(mag, own, solids);
                Quaternion toLocal = Quaternion.Inverse(magT.rotation);
                Vector3 origin = magT.position;
                // The mag's average scale, used by WithinBox to compare world-sized boxes with the
                // unscaled mesh box.
                float scale = Uniform(magT);
                for (int i = 0; i < solids.Count && boxes.Count < _sp.Length; i++)
                {
                    Collider col = solids[i];
                    if (!LocalBox(col, out Vector3 center, out Vector3 half))
                        continue;
                    Transform colT = col.transform;
                    Vector3 lossy = colT.lossyScale;
                    Obb obb = new Obb { C = N(toLocal * (colT.TransformPoint(center) - origin)), R = N(toLocal * colT.rotation), H = new NVector3(Mathf.Abs(half.x * lossy.x), Mathf.Abs(half.y * lossy.y), Mathf.Abs(half.z * lossy.z)) };
                    if (WithinBox(obb, box, scale))
                        boxes.Add(obb);
                }
                // Colliders that cover only a part of the mag would make fingers pass through its
                // other parts, so partial sets are thrown away.
                if (boxes.Count > 0 && !CoversBox(boxes, box, scale))
                    boxes.Clear();
            }
            catch
            {
                boxes.Clear();
            }
            bool fromColliders = boxes.Count > 0;
            if (!fromColliders && magT != null)
            {
                try
                {
                    Vector3 lossy = magT.lossyScale;
                    float scale = Uniform(magT);
                    boxes.Add(new Obb { C = N(Vector3.Scale(lossy, box.Center)), R = N(Quaternion.LookRotation(box.Front, box.Up)), H = new NVector3(box.HalfSide * scale, box.HalfLen * scale, box.HalfFront * scale) });
                }
                catch
                {
                }
            }
            shape = boxes.Count != 0 ? new Shape { Boxes = boxes.ToArray(), FromColliders = fromColliders } : null;
            if (_shapes.Count > 128)
                _shapes.Clear();
            if (shape != null)
                _shapes[key] = shape;
            return shape;
        }

        private static bool LocalBox(Collider c, out Vector3 center, out Vector3 half)
        {
            // The collider's local center and half size as a box. A sphere becomes a cube of its
            // radius. A capsule is its radius across and the larger of half its height and its
            // radius along its direction axis (0 x, 1 y, 2 z). A convex mesh uses its mesh bounds.
            // Any other collider gives false.
            center = Vector3.zero;
            half = Vector3.zero;
            BoxCollider boxCol = c.TryCast<BoxCollider>();
            if (boxCol != null)
            {
                Vector3 size = boxCol.size;
                center = boxCol.center;
                half = new Vector3(size.x * 0.5f, size.y * 0.5f, size.z * 0.5f);
                return true;
            }
            SphereCollider sphere = c.TryCast<SphereCollider>();
            if (sphere != null)
            {
                float r = sphere.radius;
                center = sphere.center;
                half = new Vector3(r, r, r);
                return true;
            }
            CapsuleCollider capsule = c.TryCast<CapsuleCollider>();
            if (capsule != null)
            {
                float r = capsule.radius;
                float h = Mathf.Max(capsule.height * 0.5f, r);
                center = capsule.center;
                int dir = capsule.direction;
                half = new Vector3(dir == 0 ? h : r, dir == 1 ? h : r, dir == 2 ? h : r);
                return true;
            }
            MeshCollider mesh = c.TryCast<MeshCollider>();
            if (mesh != null && mesh.convex && mesh.sharedMesh != null)
            {
                Bounds bounds = mesh.sharedMesh.bounds;
                center = bounds.center;
                half = bounds.extents;
                return true;
            }
            return false;
        }

        private static bool WithinBox(Obb o, Box box, float us)
        {
            // True when all eight corners of the box stay within the mesh box plus 15 mm of slack
            // in world terms. Slack and corners are divided by the scale so they compare with the
            // unscaled box.
            if (us <= 0f)
                return false;
            NVector3 up = N(box.Up);
            NVector3 front = N(box.Front);
            NVector3 side = Unit(NVector3.Cross(up, front));
            NVector3 center = N(box.Center);
            float slack = 0.015f / us;
            for (int i = 0; i < 8; i++)
            {
                NVector3 corner = new NVector3((i & 1) == 0 ? -o.H.X : o.H.X, (i & 2) == 0 ? -o.H.Y : o.H.Y, (i & 4) == 0 ? -o.H.Z : o.H.Z);
                NVector3 off = (o.C + NVector3.Transform(corner, o.R)) / us - center;
                if (Math.Abs(NVector3.Dot(off, up)) > box.HalfLen + slack)
                    return false;
                if (Math.Abs(NVector3.Dot(off, front)) > box.HalfFront + slack)
                    return false;
                if (Math.Abs(NVector3.Dot(off, side)) > box.HalfSide + slack)
                    return false;
            }
            return true;
        }

        private static bool CoversBox(List<Obb> boxes, Box box, float us)
        {
            // True when the boxes together span at least 1.2 half sizes, 60% of the full size, on
            // each mesh axis. A mag 100 mm long needs a 60 mm span along its length.
            if (us <= 0f)
                return false;
            NVector3 up = N(box.Up);
            NVector3 front = N(box.Front);
            NVector3 side = Unit(NVector3.Cross(up, front));
            float upMin = float.MaxValue;
            float upMax = float.MinValue;
            float frontMin = float.MaxValue;
            float frontMax = float.MinValue;
            float sideMin = float.MaxValue;
            float sideMax = float.MinValue;
            for (int i = 0; i < boxes.Count; i++)
            {
                Obb o = boxes[i];
                for (int k = 0; k < 8; k++)
                {
                    NVector3 corner = new NVector3((k & 1) == 0 ? -o.H.X : o.H.X, (k & 2) == 0 ? -o.H.Y : o.H.Y, (k & 4) == 0 ? -o.H.Z : o.H.Z);
                    NVector3 pt = (o.C + NVector3.Transform(corner, o.R)) / us;
                    float u = NVector3.Dot(pt, up);
                    float f = NVector3.Dot(pt, front);
                    float s = NVector3.Dot(pt, side);
                    if (u < upMin)
                        upMin = u;
                    if (u > upMax)
                        upMax = u;
                    if (f < frontMin)
                        frontMin = f;
                    if (f > frontMax)
                        frontMax = f;
                    if (s < sideMin)
                        sideMin = s;
                    if (s > sideMax)
                        sideMax = s;
                }
            }
            return upMax - upMin >= 1.2f * box.HalfLen && frontMax - frontMin >= 1.2f * box.HalfFront && sideMax - sideMin >= 1.2f * box.HalfSide;
        }

        private static int Place(Shape s, NVector3 P, NQuaternion Q, WObb[] into)
        {
            // Puts a shape's boxes in world space for SdAll, storing the inverse rotation so each
            // distance query needs only one transform. At most into.Length boxes are placed, and
            // the count is returned.
            if (s == null || s.Boxes == null)
                return 0;
            int n = Math.Min(s.Boxes.Length, into.Length);
            for (int i = 0; i < n; i++)
            {
                Obb o = s.Boxes[i];
                into[i] = new WObb { C = P + NVector3.Transform(o.C, Q), Inv = NQuaternion.Conjugate(NQuaternion.Normalize(NQuaternion.Multiply(Q, o.R))), H = o.H };
            }
            return n;
        }

        private static void ShapePoints(Shape s, NVector3 P, NQuaternion Q, List<NVector3> into)
        {
            // Fifteen sample points per box: the center, the six face centers and the eight
            // corners.
            if (s == null || s.Boxes == null)
                return;
            for (int i = 0; i < s.Boxes.Length; i++)
            {
                Obb o = s.Boxes[i];
                NQuaternion rot = NQuaternion.Normalize(NQuaternion.Multiply(Q, o.R));
                NVector3 c = P + NVector3.Transform(o.C, Q);
                NVector3 x = NVector3.Transform(new NVector3(o.H.X, 0f, 0f), rot);
                NVector3 y = NVector3.Transform(new NVector3(0f, o.H.Y, 0f), rot);
                NVector3 z = NVector3.Transform(new NVector3(0f, 0f, o.H.Z), rot);
                into.Add(c);
                into.Add(c + x);
                into.Add(c - x);
                into.Add(c + y);
                into.Add(c - y);
                into.Add(c + z);
                into.Add(c - z);
                for (int k = 0; k < 8; k++)
                    into.Add(c + ((k & 1) == 0 ? -x : x) + ((k & 2) == 0 ? -y : y) + ((k & 4) == 0 ? -z : z));
            }
        }

        private static float SdAll(WObb[] boxes, int n, NVector3 x)
        {
            // Signed distance from x to the nearest of n boxes: positive outside, negative inside.
            // A point 20 mm along x from a cube with 10 mm halves gives +0.01; its center gives
            // -0.01.
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                NVector3 local = NVector3.Transform(x - boxes[i].C, boxes[i].Inv);
                float dx = Math.Abs(local.X) - boxes[i].H.X;
                float dy = Math.Abs(local.Y) - boxes[i].H.Y;
                float dz = Math.Abs(local.Z) - boxes[i].H.Z;
                float ox = dx > 0f ? dx : 0f;
                float oy = dy > 0f ? dy : 0f;
                float oz = dz > 0f ? dz : 0f;
                float d = MathF.Sqrt(ox * ox + oy * oy + oz * oz) + Math.Min(Math.Max(dx, Math.Max(dy, dz)), 0f);
                if (d < best)
                    best = d;
            }
            return best;
        }

        private static NVector3 N(Vector3 v)
        {
            // Copies Unity vectors and quaternions into System.Numerics form for the shape maths;
            // U and UQ convert back.
            return new NVector3(v.x, v.y, v.z);
        }

        private static NQuaternion N(Quaternion q)
        {
            return new NQuaternion(q.x, q.y, q.z, q.w);
        }

        private static Vector3 U(NVector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        private static Quaternion UQ(NQuaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        private static NVector3 Unit(NVector3 v)
        {
            // Unit vector, or zero when the length is 1e-6 or less or NaN, so callers test
            // LengthSquared against 0.5 to catch a failure.
            float len = v.Length();
            if (!(len > 1e-06f))
                return NVector3.Zero;
            return v / len;
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: the Palm Pouch.

        private static bool PouchOn
        {
            // A missing preference counts as on for the Palm Pouch.
            get { return Prefs.PouchPalm == null || Prefs.PouchPalm.Value; }
        }

        private static void Ask(Hand hand, bool left, Magazine main, InteractableHost mainHost, Rigidbody mainRb, Box mb, InventoryAmmoReceiver pouch, float now)
        {
            // Asks the pouch for a fresh mag of the kind it has ready, for a hand that holds main.
            // It is refused in multiplayer, with no mag ready or no ammo for it, or when the pouch
            // mag's platform differs from the main's. The spawn is asynchronous; Landed finishes
            // it when the awaiter completes. Each refusal goes through PouchRefused for the log,
            // the report and a double rumble.
            UniTask<Poolee>.Awaiter awaiter;
            string why = null;
            MagazineData data = null;
            CartridgeData cart = null;
            int rounds = 0;
            try
            {
                if (InLobby())
                {
                    why = "palming from the pouch is off in multiplayer";
                }
                else
                {
                    data = pouch._selectedMagazineData;
                    cart = pouch._selectedCartridgeData;
                    if (data == null || cart == null || data.spawnable == null)
                    {
                        why = "the pouch has no mag ready (hold a gun first)";
                    }
                    else
                    {
                        AmmoInventory inventory = AmmoInventory.Instance;
                        // With no AmmoInventory instance the count is taken as 999, so the spawn
                        // is not refused for ammo.
                        rounds = inventory == null ? 999 : inventory.GetCartridgeCount(cart);
                        if (rounds <= 0)
                            why = "you are out of ammo for it";
                        else if (!SameKind(main, data))
                            why = "the pouch has mags for a different gun";
                    }
                }
            }
            catch (Exception e)
            {
                why = "the pouch could not be read (" + e.Message + ")";
            }
            if (why != null)
            {
                PouchRefused(why, hand);
                return;
            }
            // The request is published before the spawn starts, so Landed and TickPouch can tell
            // whether it is still the current one.
            PouchReq req = new PouchReq { HandPtr = hand.Pointer, Left = left, Main = main, MainPtr = main.Pointer, MainHost = mainHost, MainRb = mainRb, Mb = mb, Pouch = pouch, Cart = cart, Count = rounds, At = now };
            _pouchReq = req;
            try
            {
                Spawnable spawnable = data.spawnable;
                Transform pouchT = pouch.transform;
                AssetSpawner.Register(spawnable);
                // Empty Il2Cpp nullables (hasValue false) pass no scale and no group to
                // SpawnAsync.
                Il2CppSystem.Nullable<Vector3> noScale = new Il2CppSystem.Nullable<Vector3>(Vector3.zero) { hasValue = false };
                Il2CppSystem.Nullable<int> noGroup = new Il2CppSystem.Nullable<int>(0) { hasValue = false };
                awaiter = AssetSpawner.SpawnAsync(spawnable, pouchT.position, pouchT.rotation, noScale, null, true, noGroup, null, null, null).GetAwaiter();
                // The completion callback swallows every error; a spawn that fails reaches Landed
                // with no Poolee.
                Action onDone = () =>
                {
                    Poolee got = null;
                    try
                    {
                        got = awaiter.GetResult();
                    }
                    catch
                    {
                    }
                    try
                    {
                        Landed(req, got);
                    }
                    catch
                    {
                    }
                };
                awaiter.OnCompleted(onDone);
                if (L.Tracing)
                    L.T($"POUCH    a '{SafeName(data)}' mag asked for from the pouch ({rounds} rounds of ammo)");
            }
            catch (Exception e)
            {
                // A spawn that throws withdraws the request before refusing.
                _pouchReq = null;
                PouchRefused("the pouch could not give a mag (" + e.Message + ")", hand);
            }
        }

        private static void Landed(PouchReq req, Poolee got)
        {
            // Finishes a pouch spawn. Only the current request may palm its mag, and only while
            // palming is on, the hand has no palm yet, the hand still holds the unloaded main mag
            // and less than PouchWait has passed. Otherwise the mag is despawned. A usable mag is
            // filled from the request's cartridge and count, claimed and registered with the
            // pouch, then palmed through Take with fromPouch set. The pouch's grab sound replaces
            // the touch clack.
            GameObject go = got == null ? null : got.gameObject;
            bool current = _pouchReq == req;
            if (current)
                _pouchReq = null;
            if (go == null)
            {
                // A missing mag is reported only for the current request; stale ones end quietly.
                if (current)
                    PouchRefused("the pouch could not give a mag", Grips.LocalHandByPtr(req.HandPtr));
                return;
            }
            Magazine mag = null;
            Rigidbody rb = null;
            try
            {
                mag = go.GetComponent<Magazine>();
                if (mag == null)
                    mag = go.GetComponentInChildren<Magazine>();
                if (mag != null)
                {
                    rb = mag.GetComponent<Rigidbody>();
                    if (rb == null)
                        rb = mag.GetComponentInParent<Rigidbody>();
                }
            }
            catch
            {
            }
            Hand hand = Grips.LocalHandByPtr(req.HandPtr);
            bool ok = current && On && PouchOn && mag != null && rb != null && hand != null && !Has(req.HandPtr) && Time.unscaledTime - req.At < PouchWait;
            if (ok)
            {
                try
                {
                    ok = req.Main != null && !req.Main.isMagazineInserted && Grips.HostHeldBy(req.MainHost, req.HandPtr);
                }
                catch
                {
                    ok = false;
                }
            }
            if (!ok)
            {
                Despawn(got);
                return;
            }
            float now = Time.unscaledTime;
            try
            {
                mag.Initialize(req.Cart, req.Count);
                mag.Claim();
                try
                {
                    req.Pouch.RegisterMagazine(mag);
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                Despawn(got);
                PouchRefused("the new mag could not be filled (" + e.Message + ")", hand);
                return;
            }
            Vector3 at = PouchPoint(req.Pouch);
            // The mag spawns at the pouch point, so that is where the glide into the palm starts.
            if (!Take(hand, req.Left, req.Main, req.MainHost, req.MainRb, mag, rb, req.Mb, at, now, true))
            {
                try
                {
                    // A mag that could not be palmed is unregistered and despawned, so nothing is
                    // left lying at the pouch.
                    req.Pouch.UnregisterMagazine(mag);
                }
                catch
                {
                }
                Despawn(got);
                PouchRefused("the new mag could not be put in your palm", hand);
                return;
            }
            Stats.PouchPalms++;
            _pouchNo = null;
            PouchSound(req.Pouch, mag, req.Main, at);
            if (L.Tracing)
                L.T("POUCH    '" + Names.Of(mag) + "' palmed out of the pouch");
        }

        private static bool BackIntoPouch(Palm p)
        {
            // A pouch spare released near a pouch is despawned rather than dropped. It must be
            // within PouchReach plus its own half length of the nearest active pouch and have a
            // Poolee. The palm is forgotten before the despawn.
            try
            {
                Magazine spare = p.Spare;
                if (spare == null)
                    return false;
                InventoryAmmoReceiver pouch = NearestPouch(p.SpareT.TransformPoint(p.Sb.Center), out float dist);
                if (pouch == null || dist > PouchReach + p.Sb.HalfLen * Uniform(p.SpareT))
                    return false;
                Poolee poolee = spare.GetComponentInParent<Poolee>();
                if (poolee == null)
                    return false;
                Forget(p, "put back in the pouch", false);
                try
                {
                    pouch.UnregisterMagazine(spare);
                }
                catch
                {
                }
                Despawn(poolee);
                if (L.Tracing)
                    L.T("POUCH    the spare went back into the pouch");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TickPouch(float now)
        {
            // A request older than PouchWait is refused here even if its mag still arrives later;
            // Landed then finds it stale.
            PouchReq req = _pouchReq;
            if (req != null && now - req.At > PouchWait)
            {
                _pouchReq = null;
                PouchRefused("the pouch took too long", Grips.LocalHandByPtr(req.HandPtr));
            }
        }

        private static void ClearPouch()
        {
            _pouchReq = null;
            _pouches = null;
            _nextPouchFind = 0f;
            _armL.Main = _armR.Main = IntPtr.Zero;
            _armL.Armed = _armR.Armed = false;
            _armL.NearSince = _armR.NearSince = -1f;
        }

        private static string PouchState()
        {
            int found = 0;
            try
            {
                if (_pouches != null)
                {
                    for (int i = 0; i < _pouches.Length; i++)
                    {
                        if (_pouches[i] != null)
                            found++;
                    }
                }
            }
            catch
            {
            }
            // One-line pouch summary for Diagnose: on or off, live pouches found, whether a
            // request is waiting, and the last refusal.
            return $"{(PouchOn ? "on" : "off")} (pouches found {found}, waiting for one={_pouchReq != null}{(_pouchNo == null ? "" : ", last: " + _pouchNo)})";
        }

        private static void PouchRefused(string why, Hand hand)
        {
            // Remembers the reason for PouchState and LastReport, logs it and plays the two-tick
            // refusal rumble on the hand.
            _pouchNo = why;
            _lastRefusal = "the ammo pouch: " + why;
            L.M("could not palm a mag from the pouch: " + why);
            NoTicks(hand);
        }

        private static InventoryAmmoReceiver NearestPouch(Vector3 at, out float dist)
        {
            // Nearest active pouch to a point, by distance to each pouch's PouchPoint. The list is
            // found again every 5 s, or when any cached pouch has been destroyed. Inactive pouches
            // and ones that throw are skipped.
            dist = float.MaxValue;
            float now = Time.unscaledTime;
            bool refind = _pouches == null || now >= _nextPouchFind;
            if (!refind)
            {
                for (int i = 0; i < _pouches.Length; i++)
                {
                    if (_pouches[i] == null)
                    {
                        refind = true;
                        break;
                    }
                }
            }
            if (refind)
            {
                _nextPouchFind = now + 5f;
                _pouches = FindPouches();
            }
            InventoryAmmoReceiver nearest = null;
            for (int i = 0; _pouches != null && i < _pouches.Length; i++)
            {
                InventoryAmmoReceiver pouch = _pouches[i];
                if (pouch == null)
                    continue;
                try
                {
                    if (!pouch.isActiveAndEnabled)
                        continue;
                    float d = (PouchPoint(pouch) - at).magnitude;
                    if (d < dist)
                    {
                        dist = d;
                        nearest = pouch;
                    }
                }
                catch
                {
                }
            }
            return nearest;
        }

        private static Vector3 PouchPoint(InventoryAmmoReceiver r)
        {
            // The pouch's validateTarget position when it has one, else its own transform.
            try
            {
                Transform target = r.validateTarget;
                if (target != null)
                    return target.position;
            }
            catch
            {
            }
            return r.transform.position;
        }

        private static bool SameKind(Magazine main, MagazineData md)
        {
            // Compares the main mag's platform with the pouch mag's. Either one missing or empty
            // counts as a match, so only two known, different platforms refuse.
            string mainPlatform = null;
            string pouchPlatform = null;
            try
            {
                MagazineState state = main.magazineState;
                MagazineData data = state == null ? null : state.magazineData;
                mainPlatform = data == null ? null : data.platform;
            }
            catch
            {
            }
            try
            {
                pouchPlatform = md.platform;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(mainPlatform) || string.IsNullOrEmpty(pouchPlatform))
                return true;
            return mainPlatform == pouchPlatform;
        }

        private static string SafeName(MagazineData md)
        {
            try
            {
                // A label for logs: platform, else the asset name, else "?".
                return md.platform ?? md.name;
            }
            catch
            {
                return "?";
            }
        }

        private static void Despawn(Poolee p)
        {
            try
            {
                // Despawns through the pool and ignores any error.
                if (p != null)
                    p.Despawn();
            }
            catch
            {
            }
        }

        private static void PouchSound(InventoryAmmoReceiver pouch, Magazine spare, Magazine main, Vector3 at)
        {
            // Plays the pouch's own grab clips at the pouch point, falling back to the mag clack
            // when it has none. It stays silent when palm sounds are off.
            if (Prefs.PalmSound != null && !Prefs.PalmSound.Value)
                return;
            try
            {
                Il2CppReferenceArray<AudioClip> clips = pouch.grabClips;
                if (clips != null && clips.Length > 0)
                {
                    AudioMixerGroup group = Audio3dManager.softInteraction;
                    if (group == null)
                        group = Audio3dManager.hardInteraction;
                    if (_noFloat == null)
                        _noFloat = new Il2CppSystem.Nullable<float>(0f) { hasValue = false };
                    if (_pitchRng == null)
                        _pitchRng = new Il2CppSystem.Nullable<float>(ClackPitchRange);
                    Audio3dManager.PlayAtPoint(clips, at, group, PouchClipVolume, 1f, _pitchRng, _noFloat, _noFloat);
                    return;
                }
            }
            catch
            {
            }
            Clack(spare, main, at);
        }

        internal static bool InLobby()
        {
            // Multiplayer check by reflection, done once: whether the assembly named here is
            // loaded, and its static HasServer property. With the assembly absent it is always
            // false. With it present but the property missing, or a read that throws, it reports
            // true, so pouch palming stays off whenever the state is unknown.
            if (!_fusionLooked)
            {
                _fusionLooked = true;
                try
                {
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name != "LabFusion")
                            continue;
                        _fusionThere = true;
                        Type info = asm.GetType("LabFusion.Network.NetworkInfo");
                        _hasServer = info == null ? null : info.GetProperty("HasServer", BindingFlags.Static | BindingFlags.Public);
                        break;
                    }
                }
                catch
                {
                }
            }
            if (!_fusionThere)
                return false;
            if (_hasServer == null)
                return true;
            try
            {
                return (bool)_hasServer.GetValue(null);
            }
            catch
            {
                return true;
            }
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: following the hand.

        private static float TouchReach
        {
            // Touch reach in metres straight from the preference.
            get { return Prefs.PalmReachM; }
        }

        private static float GlideT
        {
            get { return GlideTime / Prefs.PalmSpeedK; }
        }

        private static float GripGlideT
        {
            get { return GripGlideTime / Prefs.PalmSpeedK; }
        }

        private static float SetT
        {
            get { return SetTime / Prefs.PalmSpeedK; }
        }

        private static void LocalNow(Palm p, out Vector3 lp, out Quaternion lr)
        {
            // LocalPos and LocalRot blended from SetFromPos and SetFromRot by smoothstep over SetT
            // since SetAt, so a spot moved by the search or seating slides over instead of
            // jumping.
            lp = p.LocalPos;
            lr = p.LocalRot;
            float t = (Time.unscaledTime - p.SetAt) / SetT;
            if (t >= 1f)
                return;
            t = Mathf.Clamp01(t);
            t = t * t * (3f - 2f * t);
            lp = Vector3.Lerp(p.SetFromPos, p.LocalPos, t);
            lr = Quaternion.Slerp(p.SetFromRot, p.LocalRot, t);
        }

        private static void MoveLocal(Palm p, Vector3 lp, Quaternion lr)
        {
            // Starts a blend to a new main-local spot from wherever the current blend has reached,
            // so a second move mid-blend has no jump. Non-finite input is ignored.
            if (!Safe.Finite(lp) || !Safe.Finite(lr))
                return;
            LocalNow(p, out Vector3 fromPos, out Quaternion fromRot);
            p.SetFromPos = fromPos;
            p.SetFromRot = fromRot;
            p.SetAt = Time.unscaledTime;
            p.LocalPos = lp;
            p.LocalRot = lr;
        }

        private static void TargetPose(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // Where the spare will sit once every blend is done: LocalPos and LocalRot applied to
            // the anchor.
            AnchorOf(p, out pos, out Quaternion anchorRot);
            pos = pos + anchorRot * p.LocalPos;
            rot = anchorRot * p.LocalRot;
        }

        internal static bool On
        {
            // Palming is on only when the preference exists and is set.
            get { return Prefs.Palm != null && Prefs.Palm.Value; }
        }

        internal static int Count
        {
            get { return _palms.Count; }
        }

        private static bool Vibe
        {
            // Rumbles are on unless the preference exists and is cleared.
            get { return Prefs.PalmVibe == null || Prefs.PalmVibe.Value; }
        }

        internal static bool IsPalmed(Magazine mag)
        {
            // True when the mag is the spare of any live palm, matched by pointer.
            if (mag == null || _palms.Count == 0)
                return false;
            nint ptr = mag.Pointer;
            for (int i = 0; i < _palms.Count; i++)
            {
                if (_palms[i].SparePtr == ptr)
                    return true;
            }
            return false;
        }

        internal static bool Has(nint hand)
        {
            // True when this hand pointer owns a live palm; the zero pointer never does.
            if (hand == IntPtr.Zero)
                return false;
            for (int i = 0; i < _palms.Count; i++)
            {
                if (_palms[i].HandPtr == hand)
                    return true;
            }
            return false;
        }

        internal static void Tick()
        {
            // Per-step driver. Timed lists run first so they finish even while palming is switched
            // off, then turning palming off drops every palm. Each palm steps on its own, and an
            // exception forgets only that palm. The hand scans run at most every ScanInterval.
            StepTakes = StepHandOffs = 0;
            float now = Time.unscaledTime;
            if (_pulls.Count > 0)
                TickPulls(now);
            if (_handed.Count > 0)
                TickHanded(now);
            if (_wellIgnores.Count > 0)
                TickWellIgnores(now);
            if (_pouchReq != null)
                TickPouch(now);
            TickTakes(now);
            if (!On)
            {
                if (_palms.Count > 0)
                    DropAll("Mag Palming switched off");
                return;
            }
            // The list is walked backwards, and the index is checked against the current count
            // before use, because Step and Forget run inside the loop.
            for (int i = _palms.Count - 1; i >= 0; i--)
            {
                if (i >= _palms.Count)
                    continue;
                try
                {
                    Step(_palms[i], now);
                }
                catch (Exception e)
                {
                    if (i < _palms.Count)
                        Forget(_palms[i], "error: " + e.Message, false);
                }
            }
            if (now < _nextScan)
                return;
            _nextScan = now + ScanInterval;
            try
            {
                Scan(BoneLib.Player.LeftHand, true, now);
            }
            catch
            {
            }
            try
            {
                Scan(BoneLib.Player.RightHand, false, now);
            }
            catch
            {
            }
        }

        private static void Step(Palm p, float now)
        {
            // Advances one palm. While the hand still holds the unloaded main mag, its
            // hand-relative pose and grip are recorded and the spare follows. After that, an empty
            // closed hand starts the hand-off and an empty open hand drops the spare. A hand
            // holding something else parks the spare on the hand for BusyWait, then the palm is
            // forgotten.
            if (!SpareStillOurs(p))
            {
                Forget(p, "the spare was taken", false);
                return;
            }
            Hand hand = p.Hand;
            if (hand == null)
            {
                Forget(p, "the hand is gone", true);
                return;
            }
            bool holdsMain = false;
            try
            {
                holdsMain = p.Main != null && p.Main.gameObject.activeInHierarchy && !p.Main.isMagazineInserted && Grips.HostHeldBy(p.MainHost, p.HandPtr);
            }
            catch
            {
            }
            if (holdsMain)
            {
                p.BusySince = -1f;
                // MainIn is cleared again if the main mag was pulled back before it locked in.
                if (p.MainIn && !MainGoingIn(p))
                    p.MainIn = false;
                if (!p.MainIn)
                {
                    try
                    {
                        Transform handT = hand.transform;
                        Quaternion toHand = Quaternion.Inverse(handT.rotation);
                        // The main's pose in the hand is kept fresh each step, so AnchorOf and
                        // HandGripFrame can still use it after the main mag has gone.
                        p.MainPos = toHand * (p.Main.transform.position - handT.position);
                        p.MainRot = toHand * p.Main.transform.rotation;
                    }
                    catch
                    {
                    }
                    ReadMainGrip(p, hand);
                }
                Follow(p);
                return;
            }
            if (p.Handing)
            {
                StepHanding(p, now);
                return;
            }
            if (Grips.HandEmpty(hand))
            {
                if (Grips.HandClosed(hand))
                {
                    // The reason string tells whether the main mag went into the gun or just left
                    // the hand.
                    StartHanding(p, now, p.MainIn || MainGoingIn(p) ? "the mag went in" : "the first mag left the hand");
                    return;
                }
                Dropped(p, "the hand opened");
                return;
            }
            // The first busy step anchors the spare to the hand and starts the BusyWait clock;
            // BusySince goes back to -1 once the main is held again.
            if (p.BusySince < 0f)
            {
                p.BusySince = now;
                AnchorToHand(p);
            }
            if (now - p.BusySince > BusyWait)
            {
                Forget(p, "the hand is holding '" + Grips.AttachedName(hand) + "'", true);
                return;
            }
            Follow(p);
        }

        private static bool SpareStillOurs(Palm p)
        {
            // False when the spare is gone, inactive, inserted in a gun, held by any hand through
            // its host, or parented under another rigidbody. An exception also counts as not ours.
            try
            {
                Magazine spare = p.Spare;
                if (spare == null || p.SpareRb == null || p.SpareT == null)
                    return false;
                if (!spare.gameObject.activeInHierarchy || spare.isMagazineInserted)
                    return false;
                AmmoPlug plug = spare.magazinePlug;
                InteractableHost host = plug == null ? null : plug.host;
                if (host != null && (host.GetHand(0) != null || host.GetHand(1) != null))
                    return false;
                if (InSomething(p.SpareT))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool MainGoingIn(Palm p)
        {
            // True once the main mag is inserted, or while its plug is locked or in its enter
            // transition.
            try
            {
                if (p.Main == null)
                    return false;
                if (p.Main.isMagazineInserted)
                    return true;
                AmmoPlug plug = p.Main.magazinePlug;
                return plug != null && (plug._isLocked || plug._isEnterTransition);
            }
            catch
            {
                return false;
            }
        }

        internal static void OnMainInto(AlignPlug plug)
        {
            // Called when a plug goes into a socket. A plug belonging to any palm's main mag flags
            // MainIn, so that spare keeps its hand-relative spot.
            AmmoPlug ammoPlug = plug == null ? null : plug.TryCast<AmmoPlug>();
            Magazine mag = ammoPlug == null ? null : ammoPlug.magazine;
            if (mag == null)
                return;
            nint ptr = mag.Pointer;
            for (int i = 0; i < _palms.Count; i++)
            {
                if (_palms[i].MainPtr == ptr)
                    _palms[i].MainIn = true;
            }
        }

        private static void ReadMainGrip(Palm p, Hand hand)
        {
            // Records the hand's grip on the main mag in main-local space, for HandGripFrame to
            // rebuild after the mag is gone. The grip's live target is used when finite, a
            // unit-length rotation (squared norm 0.9..1.1) and within 20 cm of the hand. Otherwise
            // the grip's targetTransform is used; with neither, the previous value stays.
            try
            {
                Magazine main = p.Main;
                Grip grip = main == null ? null : main.grip;
                if (grip == null)
                    return;
                Transform mainT = main.transform;
                Transform handT = hand.transform;
                Vector3 gripPos = Vector3.zero;
                Quaternion gripRot = Quaternion.identity;
                bool found = false;
                try
                {
                    SimpleTransform target = grip.GetTargetInWorld(hand);
                    Quaternion rot = target.rotation;
                    float norm = rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w;
                    if (Safe.Finite(target.position) && Safe.Finite(rot) && norm > 0.9f && norm < 1.1f && (target.position - handT.position).sqrMagnitude < 0.04f)
                    {
                        gripPos = target.position;
                        gripRot = rot;
                        found = true;
                    }
                }
                catch
                {
                }
                if (!found)
                {
                    Transform targetT = grip.targetTransform;
                    if (targetT != null)
                    {
                        gripPos = targetT.position;
                        gripRot = targetT.rotation;
                        found = true;
                    }
                }
                if (!found)
                    return;
                Quaternion toMain = Quaternion.Inverse(mainT.rotation);
                p.MainGripPos = toMain * (gripPos - mainT.position);
                p.MainGripRot = toMain * gripRot;
                p.HaveMainGrip = true;
            }
            catch
            {
            }
        }

        // Ends a palm: it leaves the list, the spare gets its own body back, and with drop it is
        // kept clear of the hand it falls from.
        private static void Forget(Palm p, string why, bool drop)
        {
            if (p == null || !_palms.Remove(p)) return;
            try
            {
                if (p.SpareRb != null)
                {
                    p.SpareRb.isKinematic = p.WasKinematic;
                    p.SpareRb.detectCollisions = p.WasDetect;
                    p.SpareRb.interpolation = p.WasInterp;
                }
            }
            catch { }
            if (drop) ClearOfHand(p);
            if (why != null) Ended(p, why);
            if (why != null && L.Tracing) L.T("PALM     '" + Names.Of(p.Spare) + "' let go: " + why);
        }

        // The ammo pouches in the level.
        private static InventoryAmmoReceiver[] FindPouches() => UnityEngine.Object.FindObjectsOfType<InventoryAmmoReceiver>();

        // The solid colliders of a mag's body.
        private static void MagSolids(Magazine mag, Rigidbody rb, List<Collider> into)
        {
            if (mag == null) return;
            AddSolids(into, Grips.SolidColliders(rb != null ? rb.transform : mag.transform));
        }

        // Whether the fingers hold this palm's spare (Fingers Hold Spare, with the hand drawing hook).
        private static bool Seats(Palm p)
        {
            return HandHookOk && (Prefs.PalmFingers == null || Prefs.PalmFingers.Value) && p != null && p.Hand != null && p.Hand.Animator != null;
        }

        // The spare ignores the gun the main mag goes into (the gun held in either hand) while on
        // its way, and gets it back with on false.
        private static void IgnoreGunOnTheWay(Magazine main, Collider[] spareCols, Hand hand, bool on)
        {
            if (spareCols == null || spareCols.Length == 0) return;
            foreach (Hand h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                try
                {
                    GameObject go = h == null ? null : h.m_CurrentAttachedGO;
                    Gun gun = go == null ? null : go.GetComponentInParent<Gun>();
                    if (gun != null) Grips.Pairs(spareCols, Grips.SolidColliders(gun.transform), on);
                }
                catch { }
            }
        }

        // A grab by the hand that palms a spare, on the spare itself, is the game re-attaching it:
        // refused while the palm holds it.
        internal static bool VetoGrab(Grip grip, Hand hand)
        {
            if (grip == null || hand == null) return false;
            for (int i = 0; i < _palms.Count; i++)
            {
                Palm p = _palms[i];
                if (p.Spare != null && p.HandPtr == hand.Pointer && grip.transform.IsChildOf(p.Spare.transform)) return true;
            }
            return false;
        }

        // One hand's look for a spare: a hand holding a loose mag, not palming yet, palms another
        // loose mag touched to it within Palm Touch Range; touched to a pouch, it asks the pouch.
        private static void Scan(Hand hand, bool left, float now)
        {
            if (hand == null || Prefs.Palm == null || !Prefs.Palm.Value) return;
            for (int i = 0; i < _palms.Count; i++) if (_palms[i].HandPtr == hand.Pointer) return;
            GameObject go = hand.m_CurrentAttachedGO;
            Magazine main = go == null ? null : go.GetComponentInParent<Magazine>();
            if (main == null || main.isMagazineInserted) return;
            InteractableHost mainHost = main.magazinePlug == null ? null : main.magazinePlug.host;
            Rigidbody mainRb = main.GetComponent<Rigidbody>();
            if (mainRb == null || !BoxOf(main, out Box mb)) return;
            Vector3 mainAt = main.transform.TransformPoint(mb.Center);
            float reach = Prefs.PalmReach == null ? 0.03f : Prefs.PalmReach.Value;
            foreach (Magazine spare in UnityEngine.Object.FindObjectsOfType<Magazine>())
            {
                if (spare == null || spare.Pointer == main.Pointer || !BoxOf(spare, out Box sb)) continue;
                Vector3 spareAt = spare.transform.TransformPoint(sb.Center);
                float gap = Vector3.Distance(spareAt, mainAt) - mb.HalfSide - sb.HalfSide;
                if (gap > reach) continue;
                Rigidbody srb = spare.GetComponent<Rigidbody>();
                if (srb == null) continue;
                string why = CanTake(spare, srb, hand);
                if (why != null) { Refused(spare, why, now, hand); continue; }
                if (Take(hand, left, main, mainHost, mainRb, spare, srb, mb, (spareAt + mainAt) * 0.5f, now)) return;
            }
            if (!PouchOn || _pouchReq != null) return;
            _pouches ??= FindPouches();
            InventoryAmmoReceiver pouch = NearestPouch(mainAt, out float dist);
            if (PouchArmed(left ? _armL : _armR, main, mb, pouch, dist, now)) Ask(hand, left, main, mainHost, mainRb, mb, pouch, now);
        }

        // The hand's mag is armed near the pouch (within PouchArm, its bottom pointing in); the pouch
        // is asked once the mag has stayed within PouchReach for PouchDwell, once per arming.
        private static bool PouchArmed(PouchArming arm, Magazine main, Box mb, InventoryAmmoReceiver pouch, float dist, float now)
        {
            if (arm.Main != main.Pointer) { arm.Main = main.Pointer; arm.Armed = false; arm.NearSince = -1f; }
            Transform t = main.transform;
            Vector3 top = t.TransformPoint(mb.Center + mb.Up * mb.HalfLen);
            bool pointsIn = pouch != null && Vector3.Dot(-t.TransformDirection(mb.Up), (PouchPoint(pouch) - top).normalized) >= PouchCos;
            if (!pointsIn || dist > PouchArm) { arm.Armed = false; arm.NearSince = -1f; return false; }
            // Asked already in this arming: it waits for the mag to leave.
            if (!arm.Armed && arm.NearSince >= 0f) return false;
            arm.Armed = true;
            if (dist > PouchReach) { arm.NearSince = -1f; return false; }
            if (arm.NearSince < 0f) arm.NearSince = now;
            if (now - arm.NearSince < PouchDwell) return false;
            arm.Armed = false;
            return true;
        }

        private static void Dropped(Palm p, string why)
        {
            // A pouch spare near a pouch goes back in and does not count as a drop.
            if (p.FromPouch && BackIntoPouch(p))
                return;
            Stats.PalmDrops++;
            Forget(p, why, true);
        }

        private static bool InSomething(Transform body)
        {
            // True when any parent of the body carries a Rigidbody, as in a holster, slot or gun.
            // An exception counts as true, which refuses the palm.
            try
            {
                Transform parent = body == null ? null : body.parent;
                return parent != null && parent.GetComponentInParent<Rigidbody>() != null;
            }
            catch
            {
                return true;
            }
        }

        private static void Follow(Palm p)
        {
            // Places the spare rigidbody for this step: kinematic, collisions off, and body and
            // transform both set to the current world pose.
            try
            {
                WorldPose(p, out Vector3 pos, out Quaternion rot);
                if (!Safe.Finite(pos) || !Safe.Finite(rot))
                    return;
                Rigidbody rb = p.SpareRb;
                if (!rb.isKinematic)
                    rb.isKinematic = true;
                if (rb.detectCollisions)
                    rb.detectCollisions = false;
                rb.position = pos;
                rb.rotation = rot;
                p.SpareT.SetPositionAndRotation(pos, rot);
            }
            catch
            {
            }
        }

        internal static void Frame()
        {
            float now = Time.unscaledTime;
            // Render-frame work: the pending second refusal tick, then the spare poses.
            if (_noTickAt >= 0f)
                SecondTick(now);
            if (_palms.Count > 0)
                Draw();
        }

        internal static void Draw()
        {
            // Per-frame spare placement and glide feel. Arrived fires the settle tap once the
            // glide time has passed. A seat still pending after SeatWait is given up to Unseated.
            // Sway runs only on main-anchored, arrived spares and is reset otherwise. The
            // transform is then set from WorldPose. Without the finger hook, a wrap style blends
            // the animator's curl override to the style's WrapCurl over the glide.
            float now = Time.unscaledTime;
            bool fingers = Prefs.PalmFingers == null || Prefs.PalmFingers.Value;
            bool sway = Prefs.PalmSway != null && Prefs.PalmSway.Value;
            for (int i = 0; i < _palms.Count; i++)
            {
                Palm palm = _palms[i];
                try
                {
                    if (palm.Hand == null || palm.SpareT == null)
                        continue;
                    if (!palm.Arrived && now - palm.Since >= GlideT)
                    {
                        palm.Arrived = true;
                        if (Vibe)
                            Grips.Rumble(palm.Hand, SettleTap, SettleTapTime);
                    }
                    if (palm.NeedSeat && now - palm.SeatAt > SeatWait)
                        Unseated(palm);
                    if (sway && palm.AnchorMain && palm.Arrived)
                    {
                        StepSway(palm);
                    }
                    else if (palm.SwayLive)
                    {
                        palm.SwayLive = false;
                        palm.SwayX = palm.SwayV = Vector3.zero;
                    }
                    WorldPose(palm, out Vector3 pos, out Quaternion rot);
                    if (Safe.Finite(pos) && Safe.Finite(rot))
                        palm.SpareT.SetPositionAndRotation(pos, rot);
                    if (fingers && palm.Wrap && palm.AnchorMain && !HandHookOk)
                    {
                        HandPoseAnimator an = palm.Hand.Animator;
                        if (an != null)
                        {
                            float[] curl = PalmStyles.WrapCurl;
                            float t = Mathf.Clamp01((now - palm.Since) / GlideT);
                            if (Prefs.SmoothPalm != null && !Prefs.SmoothPalm.Value)
                                t = 1f;
                            t = t * t * (3f - 2f * t);
                            // At t = 1 the fixed wrap curl is set; before that each finger is
                            // lerped from its current animator curl.
                            if (t >= 1f)
                                an.CurlOverride(curl[0], curl[1], curl[2], curl[3], curl[4]);
                            else
                                an.CurlOverride(Mathf.Lerp(an._currentThumb, curl[0], t), Mathf.Lerp(an._currentIndex, curl[1], t), Mathf.Lerp(an._currentMiddle, curl[2], t), Mathf.Lerp(an._currentRing, curl[3], t), Mathf.Lerp(an._currentPinky, curl[4], t));
                        }
                    }
                }
                catch
                {
                }
            }
        }

        private static void WorldPose(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // The rigid glide pose plus any live sway tilt.
            RigidPose(p, out pos, out rot);
            if (p.SwayLive && p.SwayX.sqrMagnitude > 1e-10f)
                ApplySway(p, ref pos, ref rot);
        }

        private static void AnchoredPose(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // Anchor pose plus the local offset that fits the anchor: the blended main-local spot
            // on the main mag, the grip glide on the hand, or the fixed hand-local spot. The grip
            // glide uses unclamped interpolation, but GripGlideK stays within 0..1.
            AnchorOf(p, out pos, out Quaternion anchorRot);
            Vector3 localPos;
            Quaternion localRot;
            if (p.AnchorMain)
            {
                LocalNow(p, out localPos, out localRot);
            }
            else if (p.GripGliding)
            {
                float k = GripGlideK(p);
                localPos = Vector3.LerpUnclamped(p.HandPos, p.GlideToPos, k);
                localRot = Quaternion.SlerpUnclamped(p.HandRot, p.GlideToRot, k);
            }
            else
            {
                localPos = p.HandPos;
                localRot = p.HandRot;
            }
            pos = pos + anchorRot * localPos;
            rot = anchorRot * localRot;
        }

        private static float GripGlideK(Palm p)
        {
            // Quintic smootherstep of the grip glide time, 6t^5 - 15t^4 + 10t^3: half the time
            // gives 0.5, a quarter gives about 0.10.
            float t = Mathf.Clamp01((Time.unscaledTime - p.GripGlideAt) / GripGlideT);
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        private static void AnchorOf(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // Main-anchored spares follow the live main mag until it starts going in or goes
            // inactive. After that they follow the main's last pose recorded in the hand, so the
            // spare stays where it was beside the mag while the mag leaves. Hand-anchored spares
            // follow the hand.
            if (p.AnchorMain)
            {
                bool onMain = false;
                try
                {
                    onMain = !p.MainIn && p.Main != null && p.Main.gameObject.activeInHierarchy;
                }
                catch
                {
                }
                if (onMain)
                {
                    Transform mainT = p.Main.transform;
                    pos = mainT.position;
                    rot = mainT.rotation;
                    return;
                }
                Transform handT = p.Hand.transform;
                pos = handT.position + handT.rotation * p.MainPos;
                rot = handT.rotation * p.MainRot;
                return;
            }
            Transform t = p.Hand.transform;
            pos = t.position;
            rot = t.rotation;
        }

        private static void FitPose(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // The settled pose plus sway, with no glide; FitFingers aims at this outside a restyle
            // glide.
            AnchoredPose(p, out pos, out rot);
            if (p.SwayLive && p.SwayX.sqrMagnitude > 1e-10f)
                ApplySway(p, ref pos, ref rot);
        }

        private static void RigidPose(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // During the glide the spare follows a quadratic Bezier from where it was taken
            // (FromWPos) through the target pushed out by ApproachL, ending on the target.
            // Position uses a quintic ease. Rotation uses the same ease on 1.3 t, so the turn
            // finishes at about 77% of the glide. Past the glide, or with smoothing off, the
            // target is returned unchanged.
            AnchoredPose(p, out pos, out rot);
            float t = (Time.unscaledTime - p.Since) / GlideT;
            if (t >= 1f)
                return;
            if (Prefs.SmoothPalm != null && !Prefs.SmoothPalm.Value)
                return;
            t = Mathf.Clamp01(t);
            float turn = Mathf.Clamp01(t * 1.3f);
            turn = turn * turn * turn * (turn * (turn * 6f - 15f) + 10f);
            t = t * t * t * (t * (t * 6f - 15f) + 10f);
            AnchorOf(p, out Vector3 anchorPos, out Quaternion anchorRot);
            Vector3 via = pos + (p.AnchorMain ? anchorRot * p.ApproachL : Vector3.zero);
            float rest = 1f - t;
            pos = rest * rest * p.FromWPos + 2f * rest * t * via + t * t * pos;
            rot = Quaternion.Slerp(p.FromWRot, rot, turn);
        }

        private static void StepSway(Palm p)
        {
            // Damped spring driven by the spare center's acceleration: 7 Hz, damping ratio 0.85,
            // acceleration clamped to 60 m/s^2 and scaled by -0.2. The first call only seeds the
            // last position. Substeps keep omega*h at or under 0.5: 90 fps (dt 0.011, omega 44)
            // needs one, 30 fps needs three. The offset is held to 18 mm, and the speed halves
            // when it hits the limit.
            RigidPose(p, out Vector3 pos, out Quaternion rot);
            Vector3 center = pos + rot * Vector3.Scale(p.SpareScale, p.Sb.Center);
            // dt is clamped between 1/240 and 1/30 s, so a hitch cannot kick the spring.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 1f / 240f, 1f / 30f);
            if (!p.SwayLive)
            {
                p.SwayLive = true;
                p.SwayLastPos = center;
                p.SwayLastVel = Vector3.zero;
                p.SwayX = p.SwayV = Vector3.zero;
                return;
            }
            Vector3 vel = (center - p.SwayLastPos) / dt;
            Vector3 acc = Vector3.ClampMagnitude((vel - p.SwayLastVel) / dt, 60f);
            p.SwayLastPos = center;
            p.SwayLastVel = vel;
            float omega = 2f * Mathf.PI * SwayHz;
            int substeps = Mathf.Max(1, Mathf.CeilToInt(omega * dt / 0.5f));
            float h = dt / substeps;
            for (int i = 0; i < substeps; i++)
            {
                Vector3 force = -omega * omega * p.SwayX - 2f * SwayDamp * omega * p.SwayV - acc * SwayGain;
                p.SwayV += force * h;
                p.SwayX += p.SwayV * h;
            }
            if (p.SwayX.magnitude > 0.018f)
            {
                p.SwayX = p.SwayX.normalized * 0.018f;
                p.SwayV *= 0.5f;
            }
        }

        private static void ApplySway(Palm p, ref Vector3 pos, ref Quaternion rot)
        {
            // Tilts the spare about its bottom so its center moves by the sway offset. The offset
            // is softly capped at SwayMax: 6 mm of sway gives 4.2 mm, and far more approaches 6
            // mm.
            Vector3 bottom = pos + rot * Vector3.Scale(p.SpareScale, p.Sb.Bottom);
            Vector3 arm = pos + rot * Vector3.Scale(p.SpareScale, p.Sb.Center) - bottom;
            if (arm.sqrMagnitude < 1e-06f)
                return;
            float x = p.SwayX.magnitude;
            Vector3 offset = p.SwayX * (SwayMax / Mathf.Sqrt(SwayMax * SwayMax + x * x));
            Quaternion tilt = Quaternion.FromToRotation(arm, arm + offset);
            if (!Safe.Finite(tilt))
                return;
            pos = bottom + tilt * (pos - bottom);
            rot = tilt * rot;
        }

        private static void AnchorToHand(Palm p)
        {
            // Switches the spare to hand anchoring at its current world pose, so nothing jumps.
            // Since = -10 marks the glide long over, and sway is reset because it only runs on the
            // main mag.
            try
            {
                WorldPose(p, out Vector3 pos, out Quaternion rot);
                Transform handT = p.Hand.transform;
                Quaternion toHand = Quaternion.Inverse(handT.rotation);
                p.HandPos = toHand * (pos - handT.position);
                p.HandRot = toHand * rot;
                p.AnchorMain = false;
                p.Since = -10f;
                p.Arrived = true;
                p.SwayLive = false;
                p.SwayX = p.SwayV = Vector3.zero;
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: taking a spare into the palm.

        private static string CanTake(Magazine spare, Rigidbody srb, Hand hand)
        {
            // Returns why a touched mag cannot be palmed by this hand, or null when it can. It is
            // refused when inactive, inserted, without a plug or host, being railed into a gun,
            // carrying a palming part of its own, held by this hand or by a hand not on this rig,
            // parented under another rigidbody, or already palmed.
            if (!spare.gameObject.activeInHierarchy)
                return "it is not active";
            if (spare.isMagazineInserted)
                return "it is in a gun";
            AmmoPlug plug = spare.magazinePlug;
            if (plug == null)
                return "it cannot go into a gun";
            if (Rails.IsRailed(plug) && Rails.RailHeld(plug))
                return "it is being pushed into a gun";
            if (HasStakTac(spare))
                return "it has a palming system of its own";
            InteractableHost host = plug.host;
            if (host == null)
                return "it cannot be held";
            for (int i = 0; i < 2; i++)
            {
                Hand holder = null;
                try
                {
                    holder = host.GetHand(i);
                }
                catch
                {
                }
                if (holder == null)
                    continue;
                if (holder.Pointer == hand.Pointer)
                    return "this hand holds it";
                // A holder that is not a local hand belongs to someone else.
                if (Grips.LocalHandByPtr(holder.Pointer) == null)
                    return "someone else is holding it";
            }
            if (InSomething(srb.transform))
                return "it is in a holster, a slot or a gun";
            for (int i = 0; i < _palms.Count; i++)
            {
                if (_palms[i].SparePtr == spare.Pointer)
                    return "it is already palmed";
            }
            return null;
        }

        private static void Refused(Magazine spare, string why, float now, Hand hand)
        {
            // Each spare logs a refusal at most once per 5 s. The log is emptied past 64 entries.
            if (_refusedLog.TryGetValue(spare.Pointer, out float until) && now < until)
                return;
            if (_refusedLog.Count > 64)
                _refusedLog.Clear();
            _refusedLog[spare.Pointer] = now + 5f;
            string name = Names.Of(spare);
            _lastRefusal = Builtins.CleanName(name) + ": " + why;
            L.M("touched '" + name + "' with a mag but could not palm it: " + why);
            NoTicks(hand);
        }

        private static void NoTicks(Hand hand)
        {
            // First refusal rumble now; SecondTick gives the second NoTickGap later.
            if (hand == null || !Vibe)
                return;
            Grips.Rumble(hand, NoTick, NoTickTime);
            _noTickHand = hand.Pointer;
            _noTickAt = Time.unscaledTime + NoTickGap;
        }

        private static void SecondTick(float now)
        {
            // -1 means no second tick is pending.
            if (_noTickAt < 0f || now < _noTickAt)
                return;
            _noTickAt = -1f;
            Grips.Rumble(Grips.LocalHandByPtr(_noTickHand), NoTick, NoTickTime);
        }

        private static bool Take(Hand hand, bool left, Magazine main, InteractableHost mainHost, Rigidbody mainRb, Magazine spare, Rigidbody srb, Box mb, Vector3 touchAt, float now, bool fromPouch = false)
        {
            // Palms spare into hand beside main. Any hand holding the spare is made to let go, and
            // the take fails if one still does. Front directions are chosen so the main's front
            // points away from the hand unless the gun says otherwise. The spot is solved, the
            // spare's rigidbody state recorded and its motion stopped, and Follow pins it at once.
            // fromPouch skips the clack because the pouch plays its own sound. Returns false with
            // nothing changed when any step fails.
            Stopwatch watch = Stopwatch.StartNew();
            if (!BoxOf(spare, out Box sb))
                return false;
            try
            {
                InteractableHost spareHost = spare.magazinePlug == null ? null : spare.magazinePlug.host;
                if (spareHost != null && (spareHost.GetHand(0) != null || spareHost.GetHand(1) != null))
                {
                    Grips.LetGoOf(spare, IntPtr.Zero);
                    if (spareHost.GetHand(0) != null || spareHost.GetHand(1) != null)
                        return false;
                }
            }
            catch
            {
                return false;
            }
            Transform mainT = main.transform;
            Transform spareT = spare.transform;
            Transform handT = hand.transform;
            Quaternion mainRot = mainT.rotation;
            Vector3 front = mb.Front;
            float mainSign = FrontSign(main, mb, GunTypes.GunFor(hand, main, spare));
            // With the gun's direction unknown (sign 0), the main's front is flipped when the hand
            // sits on its front side, so front faces away from the hand.
            if (mainSign < 0f || mainSign == 0f && Vector3.Dot(mainT.InverseTransformPoint(handT.position) - mb.Center, front) > 0f)
                front = -front;
            Vector3 spareFront = sb.Front;
            float spareSign = FrontSign(spare, sb, GunTypes.GunFor(hand, spare, main));
            // With its own direction unknown, a spare of the same shape as a main of unknown front
            // copies the main's flip, so the two mags face the same way.
            if (spareSign < 0f || spareSign == 0f && !mb.FrontKnown && SameShape(mb, sb) && Vector3.Dot(front, mb.Front) < 0f)
                spareFront = -spareFront;
            Palm palm = new Palm { Hand = hand, HandPtr = hand.Pointer, Main = main, MainPtr = main.Pointer, MainHost = mainHost, MainRb = mainRb, Spare = spare, SparePtr = spare.Pointer, SpareT = spareT, SpareRb = srb, Since = now, Mb = mb, Sb = sb, FrontL = front, SpareFrontL = spareFront, Left = left };
            try
            {
                palm.SpareScale = spareT.lossyScale;
            }
            catch
            {
            }
            if (HandHookOk)
            {
                try
                {
                    palm.Fit = MakeFit(hand, spare, srb, sb, main, mainRb, mb, now);
                }
                catch
                {
                    palm.Fit = null;
                }
            }
            string gunName = null;
            string how = null;
            try
            {
                Quaternion frame = mainRot * Quaternion.LookRotation(front, mb.Up);
                Vector3 centerW = mainT.TransformPoint(mb.Center);
                float scale = Uniform(mainT);
                palm.Thumb = ThumbSide(hand, left, frame);
                palm.GripY = GripHeight(hand, centerW, frame, mb.HalfLen * scale);
                palm.Kind = GunTypes.Classify(hand, main, spare, mb.HalfLen * 2f * scale, mb.HalfFront * 2f * scale, mb.HalfSide * 2f * scale, out gunName, out how);
            }
            catch
            {
            }
            PalmStyle style = PalmStyles.Current;
            // Hand colliders join the unclip only when Seats reports no seating for this palm.
            if (!Solve(palm, style, !Seats(palm), out Vector3 localPos, out Quaternion localRot, out Vector3 approach, out PalmPose pose))
                return false;
            try
            {
                AmmoPlug plug = spare.magazinePlug;
                // A railed spare must also be free for palming according to Rails.
                if (plug != null && Rails.IsRailed(plug) && !Rails.FreeForPalm(plug))
                    return false;
            }
            catch
            {
                return false;
            }
            palm.LocalPos = localPos;
            palm.LocalRot = localRot;
            palm.ApproachL = approach;
            palm.Style = style;
            palm.Wrap = pose.Wrap;
            palm.NeedSeat = Seats(palm);
            palm.SeatAt = now;
            try
            {
                palm.FromWPos = spareT.position;
                palm.FromWRot = spareT.rotation;
                Quaternion toHand = Quaternion.Inverse(handT.rotation);
                palm.MainPos = toHand * (mainT.position - handT.position);
                palm.MainRot = toHand * mainRot;
                ReadMainGrip(palm, hand);
                // The rigidbody's kinematic, collision and interpolation settings are kept before
                // Follow changes them.
                palm.WasKinematic = srb.isKinematic;
                palm.WasDetect = srb.detectCollisions;
                palm.WasInterp = srb.interpolation;
                srb.velocity = Vector3.zero;
                srb.angularVelocity = Vector3.zero;
                // Interpolation is turned off while the spare is placed by hand each frame.
                srb.interpolation = RigidbodyInterpolation.None;
            }
            catch
            {
                return false;
            }
            // With smoothing off there is no glide, so the spare counts as arrived at once.
            if (Prefs.SmoothPalm != null && !Prefs.SmoothPalm.Value)
                palm.Arrived = true;
            palm.FromPouch = fromPouch;
            _palms.Add(palm);
            Follow(palm);
            Stats.Palmed++;
            StepTakes++;
            if (Vibe)
                Grips.Rumble(hand, TouchTap, TouchTapTime);
            if (!fromPouch)
                Clack(spare, main, touchAt);
            Remember(palm, main, gunName, how, style, true);
            watch.Stop();
            if (L.Tracing)
                L.T($"PALM     '{Names.Of(spare)}' palmed with '{Names.Of(main)}': {PalmStyles.KindName(palm.Kind)} " + $"({how}), {StyleLabel(style, palm.Kind)}, thumb {(palm.Thumb > 0f ? "+" : "-")}x, " + $"grip at {palm.GripY * 100f:F1} cm, {watch.Elapsed.TotalMilliseconds:F2} ms");
            return true;
        }

        private static bool Solve(Palm p, PalmStyle style, bool handCols, out Vector3 localPos, out Quaternion localRot, out Vector3 approachL, out PalmPose pose)
        {
            // Solves the spare's spot for a style in main-local space, with its approach bow. Fist
            // poses first set Raise: 0 for the original pose, the style's drop when it has one,
            // else FistRaise lifting the spare clear of the fingers. SpotFor places it, and
            // PushOut moves it out of the main mag and, when handCols is set, the hand.
            localPos = Vector3.zero;
            localRot = Quaternion.identity;
            approachL = Vector3.zero;
            pose = PalmStyles.For(style, p.Kind);
            try
            {
                Transform mainT = p.Main.transform;
                Quaternion mainRot = mainT.rotation;
                PalmNudge nudge = PalmNudge.None;
                if (pose.Fist)
                {
                    float drop = StyleDrop(p, pose);
                    p.Raise = pose.Original ? 0f : drop > 0f ? -drop : FistRaise(p);
                    nudge.Raise = p.Raise;
                }
                if (!SpotFor(p, pose, nudge, out Vector3 pos, out Quaternion rot))
                    return false;
                ClipSet clip = BuildClip(p, handCols);
                if (clip != null)
                    PushOut(clip, ref pos, rot, 6, true);
                if (!Safe.Finite(pos))
                    return false;
                Vector3 toSpare = pos + rot * Vector3.Scale(p.SpareScale, p.Sb.Center) - p.Hand.transform.position;
                Quaternion toMain = Quaternion.Inverse(mainRot);
                if (toSpare.sqrMagnitude > 1e-06f)
                    approachL = toMain * (toSpare.normalized * ApproachOut);
                localPos = toMain * (pos - mainT.position);
                localRot = toMain * rot;
                return Safe.Finite(localPos) && Safe.Finite(localRot);
            }
            catch
            {
                return false;
            }
        }

        private static bool SpotFor(Palm p, PalmPose pose, PalmNudge n, out Vector3 pos, out Quaternion rot)
        {
            // The style gives an offset and turn in the main mag's frame (front, up). The spare's
            // own frame is turned onto that, and the spare is moved so its mesh center lands at
            // the main's center plus the offset. Sizes passed to Resolve are world sizes, half
            // extents times average scale.
            pos = Vector3.zero;
            rot = Quaternion.identity;
            try
            {
                Transform mainT = p.Main.transform;
                Quaternion mainFrame = mainT.rotation * Quaternion.LookRotation(p.FrontL, p.Mb.Up);
                Quaternion spareFrame = Quaternion.LookRotation(p.SpareFrontL, p.Sb.Up);
                Vector3 mainCenter = mainT.TransformPoint(p.Mb.Center);
                float mainScale = Uniform(mainT);
                float spareScale = Uniform(p.SpareT);
                PalmStyles.Resolve(pose, p.Mb.HalfSide * mainScale, p.Mb.HalfLen * mainScale, p.Sb.HalfSide * spareScale, p.Sb.HalfLen * spareScale, p.Thumb, p.Left, p.GripY, n, out Vector3 offset, out Quaternion turn);
                rot = mainFrame * turn * Quaternion.Inverse(spareFrame);
                pos = mainCenter + mainFrame * offset - rot * Vector3.Scale(p.SpareScale, p.Sb.Center);
                return Safe.Finite(pos) && Safe.Finite(rot);
            }
            catch
            {
                return false;
            }
        }

        private static float FistRaise(Palm p)
        {
            // Height to lift a fist spare so its bottom clears the fingers: the lowest finger
            // bone, or tip projected 0.8 of the last bone past it, along the main's up, plus
            // FistLip. It is measured from the main's bottom end and clamped to 0..halfLen.
            // Fingers reaching 20 mm below the center of a 100 mm mag give -0.02 + 0.004 + 0.05 =
            // 0.034.
            try
            {
                HandPoseAnimator an = p.Hand == null ? null : p.Hand.Animator;
                if (an == null)
                    return 0f;
                Transform mainT = p.Main.transform;
                Vector3 center = mainT.TransformPoint(p.Mb.Center);
                Vector3 up = mainT.rotation * Quaternion.LookRotation(p.FrontL, p.Mb.Up) * Vector3.up;
                float halfLen = p.Mb.HalfLen * Uniform(mainT);
                float lowest = float.MaxValue;
                Transform[] bones = new Transform[] { an.index1, an.index2, an.index3, an.middle1, an.middle2, an.middle3, an.ring1, an.ring2, an.ring3, an.pinky1, an.pinky2, an.pinky3 };
                for (int i = 0; i < bones.Length; i++)
                {
                    Transform bone = bones[i];
                    if (bone == null)
                        continue;
                    lowest = Mathf.Min(lowest, Vector3.Dot(bone.position - center, up));
                    if (i % 3 == 2 && bones[i - 1] != null)
                        lowest = Mathf.Min(lowest, Vector3.Dot(bone.position + (bone.position - bones[i - 1].position) * 0.8f - center, up));
                }
                if (lowest == float.MaxValue)
                    return 0f;
                return Mathf.Clamp(lowest + FistLip + halfLen, 0f, halfLen);
            }
            catch
            {
                return 0f;
            }
        }

        private static float StyleDrop(Palm p, PalmPose pose)
        {
            // Style drop as a fraction of the main mag's world length, clamped to the style's
            // range; 0 when the style has no drop.
            if (pose.DropK <= 0f || pose.DropMax <= 0f)
                return 0f;
            float len = 2f * p.Mb.HalfLen;
            try
            {
                len *= Uniform(p.Main.transform);
            }
            catch
            {
            }
            return Mathf.Clamp(pose.DropK * len, pose.DropMin, pose.DropMax);
        }

        private static float ThumbSide(Hand hand, bool left, Quaternion frame)
        {
            // Compares the hand's right axis (negated for the right hand) with the main frame's
            // right. Beyond ±0.35 the sign decides; in between it falls back to +1 for the left
            // hand and -1 for the right.
            try
            {
                float side = Vector3.Dot(left ? hand.transform.right : -hand.transform.right, frame * Vector3.right);
                if (side >= 0.35f)
                    return 1f;
                if (side <= -0.35f)
                    return -1f;
            }
            catch
            {
            }
            return left ? 1f : -1f;
        }

        private static float GripHeight(Hand hand, Vector3 centerW, Quaternion frame, float halfLen)
        {
            // Height of the palm point above the main mag's center along its up, clamped to 90% of
            // half its length: ±45 mm on a 100 mm mag.
            Vector3 palm;
            try
            {
                Transform palmT = hand.palmPositionTransform;
                palm = palmT != null ? palmT.position : hand.transform.position;
            }
            catch
            {
                return 0f;
            }
            float height = Vector3.Dot(palm - centerW, frame * Vector3.up);
            float limit = Mathf.Max(0f, halfLen * 0.9f);
            return Mathf.Clamp(height, -limit, limit);
        }

        private static float Uniform(Transform t)
        {
            // Average absolute lossy scale, or 1 when it falls outside 0.01..100 or cannot be
            // read.
            try
            {
                Vector3 s = t.lossyScale;
                float avg = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
                return avg > 0.01f && avg < 100f ? avg : 1f;
            }
            catch
            {
                return 1f;
            }
        }

        internal static void Restyle()
        {
            // Applies the current style to every main-anchored palm at once. Each palm starts a
            // fresh glide from where it is now, with seating, search and the once-per-fit log
            // reset. Hand-anchored palms keep their spot.
            if (_palms.Count == 0)
                return;
            float now = Time.unscaledTime;
            PalmStyle style = PalmStyles.Current;
            for (int i = 0; i < _palms.Count; i++)
            {
                Palm palm = _palms[i];
                if (!palm.AnchorMain)
                    continue;
                try
                {
                    WorldPose(palm, out Vector3 pos, out Quaternion rot);
                    if (!Solve(palm, style, !Seats(palm), out Vector3 localPos, out Quaternion localRot, out Vector3 approach, out PalmPose pose))
                        continue;
                    palm.LocalPos = localPos;
                    palm.LocalRot = localRot;
                    palm.ApproachL = approach;
                    palm.Style = style;
                    palm.Wrap = pose.Wrap;
                    palm.NeedSeat = Seats(palm);
                    palm.SeatAt = now;
                    palm.Search = null;
                    palm.SetAt = -10f;
                    palm.FromWPos = pos;
                    palm.FromWRot = rot;
                    palm.Since = now;
                    palm.Arrived = Prefs.SmoothPalm != null && !Prefs.SmoothPalm.Value;
                    palm.SwayLive = false;
                    palm.SwayX = palm.SwayV = Vector3.zero;
                    if (palm.Fit != null)
                        palm.Fit.Logged = false;
                    Remember(palm, palm.Main, _last == null ? null : _last.Gun, _last == null ? null : _last.How, style, false);
                }
                catch
                {
                }
            }
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: diagnostics.

        private static void Ended(string how)
        {
            // Sets the end reason of the last report once; later reasons are ignored.
            LastPalm last = _last;
            if (last != null && last.End == null)
                last.End = how;
        }

        private static void Ended(Palm p, string how)
        {
            // Only the palm the last report belongs to may end it.
            if (p == _lastPalm)
                Ended(how);
        }

        private static void Remember(Palm p, Magazine main, string gunName, string how, PalmStyle style, bool announce = true)
        {
            try
            {
                // Starts a new last-palm report. The log line is given once per gun, kind and
                // style key; the key set is emptied past 64 entries.
                _last = new LastPalm { Mag = Builtins.CleanName(Names.Of(main)), Gun = gunName, How = how, Kind = p.Kind, Style = style, FromPouch = p.FromPouch };
                _lastPalm = p;
                string key = (gunName ?? _last.Mag) + "|" + p.Kind.ToString() + "|" + style.ToString();
                if (_announced.Count > 64)
                    _announced.Clear();
                if (announce && _announced.Add(key))
                    L.M($"palming '{_last.Mag}' mags: {PalmStyles.KindName(p.Kind)} ({how}), {StyleLabel(style, p.Kind)}");
            }
            catch
            {
            }
        }

        internal static string StyleLabel(PalmStyle style, GunKind kind)
        {
            // Label for a style in logs and reports.
            return PalmStyles.Name(style);
        }

        internal static string LastReport()
        {
            // Text for the last palm: mag, gun type and source, style with finger counts when a
            // search finished, and how it ended. The last refusal is added when there is one.
            LastPalm last = _last;
            string lastTouch = _lastRefusal == null ? "" : "\nLast touch that did not palm: " + _lastRefusal;
            if (last == null)
                return "Nothing palmed yet. Palm a mag, then press this again to see how it was held." + lastTouch;
            // Held is -1 until a search result reaches the report, so the finger count is left out
            // until then.
            string fingers = last.Held < 0 ? "" : $", {last.Held} of 5 fingers on it" + (last.Stuck > 0 ? $" ({last.Stuck} pressed into it)" : "");
            return $"Mag: {last.Mag}{(last.FromPouch ? " (spare from the pouch)" : "")}\n" + $"Gun type: {PalmStyles.KindName(last.Kind)}, from {last.How ?? "?"}\n" + $"Held with: {StyleLabel(last.Style, last.Kind)}{fingers}\n" + $"Ended: {last.End ?? "still in your hand"}" + lastTouch;
        }

        internal static string Diagnose()
        {
            // One line of state for diagnostics: switches, list sizes, the pouch state and each
            // palm's phase, then the last report with new lines turned into "; ".
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append($"palming: on={On} style={PalmStyles.Name(PalmStyles.Current)} hand drawing hook={HandHookOk} " + $"palmed now={_palms.Count} handing to the grip={_handed.Count} pulls={_pulls.Count} " + $"well ignores={_wellIgnores.Count} finger fades={_fades.Count} pouch={PouchState()}");
                for (int i = 0; i < _palms.Count; i++)
                {
                    Palm palm = _palms[i];
                    string state = palm.Handing ? palm.GripGliding ? "gliding into the grip" : "waiting to clear the gun" : palm.MainIn ? "first mag going in" : palm.AnchorMain ? "in the palm" : "hand busy";
                    sb.Append($" | '{Names.Of(palm.Spare)}' on '{Names.Of(palm.Main)}': {(palm.Left ? "left" : "right")} hand, " + $"{state}{(palm.FromPouch ? ", from the pouch" : "")}, hand closed={Grips.HandClosed(palm.Hand)} grip={Grips.SolvedGrip(palm.Hand):F2}");
                }
                if (_last != null)
                    sb.Append(" | last: " + LastReport().Replace("\n", "; "));
                else if (_lastRefusal != null)
                    sb.Append(" | last touch that did not palm: " + _lastRefusal);
                return sb.ToString();
            }
            catch
            {
                return "palming: ?";
            }
        }

        private static void Clack(Magazine spare, Magazine main, Vector3 at)
        {
            // Plays a soft impact clip at the touch point, rate-limited to one every 0.1 s. The
            // spare's clips are used, else the main's; the soft mixer group, else the hard one.
            if (Prefs.PalmSound != null && !Prefs.PalmSound.Value)
                return;
            float now = Time.unscaledTime;
            if (now < _nextClack)
                return;
            _nextClack = now + 0.1f;
            try
            {
                Il2CppReferenceArray<AudioClip> clips = ClipsOf(spare);
                if (clips == null || clips.Length == 0)
                    clips = ClipsOf(main);
                if (clips == null || clips.Length == 0)
                    return;
                AudioMixerGroup group = Audio3dManager.softInteraction;
                if (group == null)
                    group = Audio3dManager.hardInteraction;
                if (_noFloat == null)
                    _noFloat = new Il2CppSystem.Nullable<float>(0f) { hasValue = false };
                if (_pitchRng == null)
                    _pitchRng = new Il2CppSystem.Nullable<float>(ClackPitchRange);
                Audio3dManager.PlayAtPoint(clips, at, group, ClackVolume, 1f, _pitchRng, _noFloat, _noFloat);
            }
            catch
            {
            }
        }

        private static Il2CppReferenceArray<AudioClip> ClipsOf(Magazine mag)
        {
            // Impact clips of a mag: its ImpactSFX soft clips, else its hard ones. Null is cached
            // too, so a silent mag is not searched again. The cache is emptied past 128 entries.
            if (mag == null)
                return null;
            nint key = mag.Pointer;
            if (_clips.TryGetValue(key, out Il2CppReferenceArray<AudioClip> clips))
                return clips;
            clips = null;
            try
            {
                ImpactSFX sfx = mag.GetComponentInParent<ImpactSFX>();
                if (sfx == null)
                    sfx = mag.GetComponentInChildren<ImpactSFX>(true);
                if (sfx != null)
                {
                    clips = sfx.impactSoft;
                    if (clips == null || clips.Length == 0)
                        clips = sfx.impactHard;
                }
            }
            catch
            {
                clips = null;
            }
            if (_clips.Count > 128)
                _clips.Clear();
            _clips[key] = clips;
            return clips;
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: clip. The spare is pushed out of the hand's colliders and the main mag's.

        private static ClipSet BuildClip(Palm p, bool withHand)
        {
            // Gathers what PushOut needs: the spare's solid colliders with their offsets in spare
            // space and a bounding ball each, and the obstacles (hand colliders when withHand,
            // plus the main mag's solids) with their world bounds. Obstacle bounds are taken once
            // and the obstacles do not move during PushOut. Null when the spare has no solids or
            // there is nothing to push against.
            try
            {
                Transform spareT = p.SpareT;
                List<Collider> cols = new List<Collider>(8);
                MagSolids(p.Spare, p.SpareRb, cols);
                if (cols.Count == 0)
                    AddSolids(cols, spareT.GetComponentsInChildren<Collider>(false));
                if (cols.Count == 0)
                    return null;
                List<Collider> obstacles = new List<Collider>(16);
                if (withHand)
                {
                    Collider[] handCols = HandColliders(p.Hand);
                    if (handCols != null)
                        AddSolids(obstacles, handCols);
                }
                if (p.Main != null)
                    MagSolids(p.Main, p.MainRb, obstacles);
                if (obstacles.Count == 0)
                    return null;
                Quaternion toLocal = Quaternion.Inverse(spareT.rotation);
                ClipSet clip = new ClipSet { Cols = cols, Obstacles = obstacles, OffP = new Vector3[cols.Count], OffR = new Quaternion[cols.Count], BallC = new Vector3[cols.Count], BallR = new float[cols.Count], ObsMin = new Vector3[obstacles.Count], ObsMax = new Vector3[obstacles.Count] };
                for (int i = 0; i < cols.Count; i++)
                {
                    Transform colT = cols[i].transform;
                    clip.OffP[i] = toLocal * (colT.position - spareT.position);
                    clip.OffR[i] = toLocal * colT.rotation;
                    Bounds bounds = cols[i].bounds;
                    clip.BallC[i] = toLocal * (bounds.center - spareT.position);
                    clip.BallR[i] = bounds.extents.magnitude;
                }
                for (int i = 0; i < obstacles.Count; i++)
                {
                    Bounds bounds = obstacles[i].bounds;
                    clip.ObsMin[i] = bounds.center - bounds.extents;
                    clip.ObsMax[i] = bounds.center + bounds.extents;
                }
                return clip;
            }
            catch
            {
                return null;
            }
        }

        private static void PushOut(ClipSet c, ref Vector3 pos, Quaternion rot, int passes, bool log)
        {
            Vector3 start = pos;
            int tests = 0;
            // Moves the spare out of the obstacles in up to passes rounds. Each round finds the
            // deepest Physics.ComputePenetration over every spare collider and obstacle pair whose
            // bounds come within the collider's ball. It moves by that depth plus 0.7 mm and stops
            // once the deepest is under 0.5 mm. The total move is capped at UnclipMax, and an
            // exception puts the spare back where it started.
            try
            {
                for (int pass = 0; pass < passes; pass++)
                {
                    Vector3 pushDir = Vector3.zero;
                    float pushDepth = 0f;
                    for (int i = 0; i < c.Cols.Count; i++)
                    {
                        Collider col = c.Cols[i];
                        if (col == null)
                            continue;
                        Vector3 colPos = pos + rot * c.OffP[i];
                        Quaternion colRot = rot * c.OffR[i];
                        Vector3 ball = pos + rot * c.BallC[i];
                        float ballSqr = c.BallR[i] * c.BallR[i];
                        for (int k = 0; k < c.Obstacles.Count; k++)
                        {
                            if (BoxSqrDist(c.ObsMin[k], c.ObsMax[k], ball) > ballSqr)
                                continue;
                            Collider obstacle = c.Obstacles[k];
                            if (obstacle == null)
                                continue;
                            tests++;
                            if (Physics.ComputePenetration(col, colPos, colRot, obstacle, obstacle.transform.position, obstacle.transform.rotation, out Vector3 dir, out float depth) && depth > pushDepth)
                            {
                                pushDepth = depth;
                                pushDir = dir;
                            }
                        }
                    }
                    if (pushDepth < 0.0005f)
                        break;
                    pos = pos + pushDir * (pushDepth + 0.0007f);
                }
                Vector3 moved = pos - start;
                if (moved.magnitude > UnclipMax)
                    pos = start + moved.normalized * UnclipMax;
                if (log && L.Tracing && moved.sqrMagnitude > 1e-06f)
                    L.T($"PALM     spare moved {moved.magnitude * 1000f:F0}mm out of the hand / main mag ({tests} tests)");
            }
            catch
            {
                pos = start;
            }
        }

        private static float BoxSqrDist(Vector3 min, Vector3 max, Vector3 p)
        {
            // Squared distance from a point to an axis-aligned box; 0 inside.
            float dx = p.x < min.x ? min.x - p.x : p.x > max.x ? p.x - max.x : 0f;
            float dy = p.y < min.y ? min.y - p.y : p.y > max.y ? p.y - max.y : 0f;
            float dz = p.z < min.z ? min.z - p.z : p.z > max.z ? p.z - max.z : 0f;
            return dx * dx + dy * dy + dz * dz;
        }

        private static void AddSolids(List<Collider> into, Il2CppReferenceArray<Collider> src)
        {
            // Adds each usable collider of an Il2Cpp array through AddSolid.
            for (int i = 0; src != null && i < src.Length; i++)
                AddSolid(into, src[i]);
        }

        private static void AddSolids(List<Collider> into, Collider[] src)
        {
            // The same for a managed array.
            for (int i = 0; src != null && i < src.Length; i++)
                AddSolid(into, src[i]);
        }

        private static void AddSolid(List<Collider> into, Collider c)
        {
            // Keeps only enabled, active, non-trigger colliders, and mesh colliders only when
            // convex.
            try
            {
                if (c == null || c.isTrigger || !c.enabled || !c.gameObject.activeInHierarchy)
                    return;
                MeshCollider mesh = c.TryCast<MeshCollider>();
                if (mesh != null && !mesh.convex)
                    return;
                into.Add(c);
            }
            catch
            {
            }
        }

        private static Collider[] HandColliders(Hand hand)
        {
            // A hand's colliders, cached per hand pointer for HandColsMaxAge seconds. The list is
            // collected again when it is stale or any collider in it has been destroyed. The cache
            // is emptied past eight hands.
            if (hand == null)
                return null;
            float now = Time.unscaledTime;
            nint key;
            try
            {
                key = hand.Pointer;
            }
            catch
            {
                return null;
            }
            if (_handCols.TryGetValue(key, out HandCols cached) && now - cached.At < HandColsMaxAge && cached.Cols != null)
            {
                bool alive = true;
                for (int i = 0; i < cached.Cols.Length && alive; i++)
                {
                    try
                    {
                        if (cached.Cols[i] == null)
                            alive = false;
                    }
                    catch
                    {
                        alive = false;
                    }
                }
                if (alive)
                    return cached.Cols;
            }
            Collider[] cols = Grips.CollectHandColliders(hand);
            if (_handCols.Count > 8)
                _handCols.Clear();
            _handCols[key] = new HandCols { Cols = cols, At = now };
            return cols;
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: hand handoff.

        private static void StartHanding(Palm p, float now, string why)
        {
            // Begins the grip hand-off: the spare is parked on the hand where it is, seating
            // stops, and StepHanding runs at once in the same step.
            if (p.AnchorMain)
                AnchorToHand(p);
            p.Handing = true;
            p.HandingAt = now;
            p.GripGliding = false;
            p.BusySince = -1f;
            p.NeedSeat = false;
            if (L.Tracing)
                L.T($"PALM     {why}: spare '{Names.Of(p.Spare)}' waits in the palm until the hand is clear of the gun");
            StepHanding(p, now);
        }

        private static void StepHanding(Palm p, float now)
        {
            // The hand must stay empty and closed throughout; grabbing something forgets the palm
            // and opening drops the spare. The grip spot is found first. The spare waits in place
            // until it would clear the main mag there, or HandingMax passes, then glides over
            // GripGlideT and goes to GrabNormal.
            Hand hand = p.Hand;
            if (!Grips.HandEmpty(hand))
            {
                Forget(p, "the hand is holding '" + Grips.AttachedName(hand) + "'", true);
                return;
            }
            if (!Grips.HandClosed(hand))
            {
                Dropped(p, "the hand opened");
                return;
            }
            if (!p.GripGliding)
            {
                if (!GripLocal(p, out Vector3 gripPos, out Quaternion gripRot))
                {
                    GrabNormal(p, "no grip spot worked out");
                    return;
                }
                if (!ClearOfGun(p, gripPos, gripRot) && now - p.HandingAt < HandingMax)
                {
                    Follow(p);
                    return;
                }
                p.GlideToPos = gripPos;
                p.GlideToRot = gripRot;
                p.GripGliding = true;
                p.GripGlideAt = now;
            }
            if (GripGlideK(p) >= 1f)
            {
                GrabNormal(p, "clear of the gun");
                return;
            }
            Follow(p);
        }

        private static bool GripLocal(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // Grip spot from GripPose, in the hand's local space.
            pos = Vector3.zero;
            rot = Quaternion.identity;
            try
            {
                GripPose(p, out Vector3 worldPos, out Quaternion worldRot);
                Transform handT = p.Hand.transform;
                Quaternion toHand = Quaternion.Inverse(handT.rotation);
                pos = toHand * (worldPos - handT.position);
                rot = toHand * worldRot;
                return Safe.Finite(pos) && Safe.Finite(rot);
            }
            catch
            {
                return false;
            }
        }

        private static bool ClearOfGun(Palm p, Vector3 tp, Quaternion tr)
        {
            // Whether the spare at the grip spot clears the main mag. With Fit shapes it needs
            // GunClear (6 mm) between every sample point; without them its center must be further
            // from the main's center than the two half lengths together. A missing main mag or an
            // error counts as clear.
            try
            {
                if (p.Main == null || !p.Main.gameObject.activeInHierarchy)
                    return true;
                Transform handT = p.Hand.transform;
                Vector3 pos = handT.position + handT.rotation * tp;
                Quaternion rot = handT.rotation * tr;
                Transform mainT = p.Main.transform;
                Fit fit = p.Fit;
                if (fit != null && fit.Spare != null && fit.Main != null)
                    return Apart(fit.Spare, N(pos), N(rot), fit.Main, N(mainT.position), N(mainT.rotation), GunClear);
                Vector3 spareCenter = pos + rot * Vector3.Scale(p.SpareScale, p.Sb.Center);
                Vector3 mainCenter = mainT.TransformPoint(p.Mb.Center);
                float reach = p.Mb.HalfLen * Uniform(mainT) + p.Sb.HalfLen * Uniform(p.SpareT);
                return (spareCenter - mainCenter).magnitude > reach;
            }
            catch
            {
                return true;
            }
        }

        private static void GrabNormal(Palm p, string why)
        {
            // Makes the spare a dynamic body in the hand's grip. The palm is forgotten first and
            // its fingers fade, and the hand-off shield starts. The spare is placed at the grip
            // pose with the hand's point velocity, and its collisions with the gun on the way and
            // with the hand are ignored. Then it tries the grip frame, the vanilla grab and a
            // forced grab in turn, and a pull from its ForcePullGrip last. Ignored hand pairs are
            // tracked in _handed for restoring.
            Hand hand = p.Hand;
            Magazine spare = p.Spare;
            bool haveGrip = HandGripFrame(p, out Vector3 gripPos, out Quaternion gripRot);
            GripPose(p, out Vector3 pos, out Quaternion rot);
            ForcePullGrip puller = PullerOf(spare);
            // GripPose and the puller are read before Forget, while the palm still has everything
            // set.
            Forget(p, null, false);
            float now = Time.unscaledTime;
            FadeFingers(p.Fit, now);
            _handOffHand = p.HandPtr;
            _handOffAt = now;
            StepHandOffs++;
            bool grabbed = false;
            bool pulled = false;
            Collider[] spareCols = null;
            Collider[] handCols = null;
            try
            {
                if (p.SpareRb.isKinematic)
                    p.SpareRb.isKinematic = false;
                if (Safe.Finite(pos) && Safe.Finite(rot))
                {
                    p.SpareT.SetPositionAndRotation(pos, rot);
                    p.SpareRb.position = pos;
                    p.SpareRb.rotation = rot;
                }
                Rigidbody handRb = Grips.BodyOf(hand);
                if (handRb != null)
                {
                    p.SpareRb.velocity = handRb.GetPointVelocity(pos);
                    p.SpareRb.angularVelocity = handRb.angularVelocity;
                }
                spareCols = Grips.SolidColliders(spare.transform);
                IgnoreGunOnTheWay(p.Main, spareCols, hand, true);
                handCols = HandColliders(hand);
                Grips.Pairs(spareCols, handCols, true);
                if (haveGrip)
                    grabbed = GrabAt(hand, spare, gripPos, gripRot);
                if (!grabbed)
                    grabbed = Grips.VanillaGrab(hand, spare.grip);
                if (!grabbed)
                {
                    InteractableHost host = null;
                    try
                    {
                        AmmoPlug plug = spare.magazinePlug;
                        host = plug == null ? null : plug.host;
                    }
                    catch
                    {
                    }
                    grabbed = Grips.ForceGrab(spare, host, hand);
                }
                if (!grabbed && puller != null)
                {
                    puller.Pull(hand);
                    pulled = true;
                    // A pull gets a backstop in _pulls: TickPulls checks after PullBackstop
                    // whether it landed.
                    _pulls.Add(new PendingPull { Hand = hand, Spare = spare, Until = now + PullBackstop });
                }
            }
            catch
            {
            }
            if (spareCols != null && handCols != null)
                _handed.Add(new Handed { Spare = spare, HandPtr = p.HandPtr, SpareCols = spareCols, HandCols = handCols, Since = now });
            if (grabbed)
            {
                Stats.PalmHandOffs++;
                if (Vibe)
                    Grips.Rumble(hand, SettleTap, SettleTapTime);
            }
            else if (!pulled)
            {
                Stats.PalmHandOffsFailed++;
            }
            Ended(p, grabbed ? "went into your grip" : pulled ? "was pulled into your hand" : "could not be put in your hand, so it fell");
            if (L.Tracing)
                L.T($"PALM     {why}: spare '{Names.Of(spare)}' " + (grabbed ? "in the hand's grip" : pulled ? "pulled into the hand" : "could not be put in the hand"));
        }

        private static bool GrabAt(Hand hand, Magazine spare, Vector3 gp, Quaternion gr)
        {
            // Grabs the spare with its grip target set to gp and gr, for an empty hand only, with
            // any hover blend ended before and after. Success is judged by Grips.HandOnGrip, so
            // errors inside the grab are ignored. The trace shows how far the grip ended from the
            // asked point.
            Grip grip = spare == null ? null : spare.grip;
            if (hand == null || grip == null || !Grips.HandEmpty(hand))
                return false;
            if (!Safe.Finite(gp) || !Safe.Finite(gr))
                return false;
            try
            {
                Grips.EndHoverBlend(hand);
                hand.HoveringReceiver = grip;
                hand.farHoveringReciever = null;
                grip.SetTargetInWorld(hand, gp, gr);
                grip.OnGrabConfirm(hand, true);
                Grips.EndHoverBlend(hand);
            }
            catch
            {
            }
            if (!Grips.HandOnGrip(hand, grip))
                return false;
            float off = -1f;
            try
            {
                off = Vector3.Distance(grip.GetTargetInWorld(hand).position, gp);
            }
            catch
            {
            }
            if (L.Tracing)
                L.T($"PALM     grabbed in the grip: grip point off by {off * 1000f:F1}mm");
            return true;
        }

        private static void TickHanded(float now)
        {
            // Keeps hand and spare collisions ignored while the hand still holds the spare out of
            // the gun. One second after a hand-off, once it is no longer held, the entry is passed
            // to Rails.RestoreWhenClear.
            for (int i = _handed.Count - 1; i >= 0; i--)
            {
                Handed handed = _handed[i];
                bool held = false;
                try
                {
                    AmmoPlug plug = handed.Spare == null ? null : handed.Spare.magazinePlug;
                    InteractableHost host = plug == null ? null : plug.host;
                    held = host != null && Grips.HostHeldBy(host, handed.HandPtr) && !handed.Spare.isMagazineInserted;
                }
                catch
                {
                }
                if (!held && now - handed.Since >= 1f)
                {
                    _handed.RemoveAt(i);
                    Rails.RestoreWhenClear(handed.SpareCols, new List<Collider[]> { handed.HandCols });
                }
            }
        }

        private static void TickPulls(float now)
        {
            // Settles fallback pulls. A missing hand, spare or host counts as failed, and a spare
            // now held by the hand as a hand-off. Before the deadline the pull keeps waiting.
            // After it, a direct grab is tried if the hand is empty and closed, no hand holds the
            // spare, it is out of the gun and within PullBackstopReach; otherwise the pull failed.
            for (int i = _pulls.Count - 1; i >= 0; i--)
            {
                PendingPull pull = _pulls[i];
                bool done = true;
                try
                {
                    Hand hand = pull.Hand;
                    Magazine spare = pull.Spare;
                    InteractableHost host = null;
                    try
                    {
                        AmmoPlug plug = spare == null ? null : spare.magazinePlug;
                        host = plug == null ? null : plug.host;
                    }
                    catch
                    {
                    }
                    if (hand == null || spare == null || host == null)
                    {
                        Stats.PalmHandOffsFailed++;
                    }
                    else if (Grips.HostHeldBy(host, hand.Pointer))
                    {
                        Stats.PalmHandOffs++;
                    }
                    else if (now < pull.Until)
                    {
                        done = false;
                    }
                    else if (Grips.HandEmpty(hand) && Grips.HandClosed(hand) && spare.gameObject.activeInHierarchy && !spare.isMagazineInserted && host.GetHand(0) == null && host.GetHand(1) == null
                             && (spare.transform.position - hand.transform.position).magnitude < PullBackstopReach)
                    {
                        bool grabbed = Grips.VanillaGrab(hand, spare.grip);
                        if (!grabbed)
                            grabbed = Grips.ForceGrab(spare, host, hand);
                        if (grabbed)
                            Stats.PalmHandOffs++;
                        else
                            Stats.PalmHandOffsFailed++;
                        if (L.Tracing)
                            L.T($"PALM     the pull did not land the spare; put in the hand={grabbed}");
                    }
                    else
                    {
                        Stats.PalmHandOffsFailed++;
                    }
                }
                catch
                {
                }
                if (done)
                    _pulls.RemoveAt(i);
            }
        }

        private static ForcePullGrip PullerOf(Magazine mag)
        {
            // The mag's ForcePullGrip on itself or, inactive ones included, in its children.
            try
            {
                if (mag == null)
                    return null;
                ForcePullGrip puller = mag.GetComponent<ForcePullGrip>();
                if (puller == null)
                    puller = mag.GetComponentInChildren<ForcePullGrip>(true);
                return puller;
            }
            catch
            {
                return null;
            }
        }

        private static void TickWellIgnores(float now)
        {
            // Ends a collision ignore between spare and well trigger once the socket has no locked
            // plug, the spare is clear of the trigger, the trigger or socket is gone, or the time
            // runs out.
            for (int i = _wellIgnores.Count - 1; i >= 0; i--)
            {
                WellIgnore ignore = _wellIgnores[i];
                bool done = true;
                try
                {
                    if (ignore.Trigger != null && ignore.Socket != null && now < ignore.GiveUpAt)
                        done = ignore.Socket.LockedPlug == null || AwayFrom(ignore.SpareCols, ignore.Trigger);
                }
                catch
                {
                }
                if (done)
                {
                    _wellIgnores.RemoveAt(i);
                    Grips.Pairs(ignore.SpareCols, ignore.TrigCols, false);
                }
            }
        }

        private static bool AwayFrom(Collider[] cols, SphereCollider sphere)
        {
            // True when no active spare collider's bounds come within the trigger sphere's world
            // radius, scaled by its largest axis, plus WellIgnoreClear.
            Transform sphereT = sphere.transform;
            Vector3 center = sphereT.TransformPoint(sphere.center);
            Vector3 scale = sphereT.lossyScale;
            float radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))) + WellIgnoreClear;
            float radiusSqr = radius * radius;
            for (int i = 0; cols != null && i < cols.Length; i++)
            {
                Collider col = cols[i];
                if (col == null)
                    continue;
                try
                {
                    if (!col.enabled || !col.gameObject.activeInHierarchy)
                        continue;
                    if (col.bounds.SqrDistance(center) < radiusSqr)
                        return false;
                }
                catch
                {
                }
            }
            return true;
        }

        private static bool HandGripFrame(Palm p, out Vector3 gp, out Quaternion gr)
        {
            // Rebuilds the main mag's pose from its recorded place in the hand, then the hand's
            // grip on it. It returns false, with the main's pose, when no grip was recorded.
            Transform handT = p.Hand.transform;
            Vector3 mainPos = handT.position + handT.rotation * p.MainPos;
            Quaternion mainRot = handT.rotation * p.MainRot;
            gp = mainPos;
            gr = mainRot;
            if (!p.HaveMainGrip)
                return false;
            gp = mainPos + mainRot * p.MainGripPos;
            gr = mainRot * p.MainGripRot;
            return Safe.Finite(gp) && Safe.Finite(gr);
        }

        private static void GripPose(Palm p, out Vector3 pos, out Quaternion rot)
        {
            // World pose for the spare in the grip. With no grip recorded, or a spare the same
            // shape as the main, it goes exactly where the main mag was. Otherwise it is turned
            // and moved so its own grip target lines up with the hand's grip on the main.
            bool haveGrip = HandGripFrame(p, out Vector3 gripPos, out Quaternion gripRot);
            Transform handT = p.Hand.transform;
            pos = handT.position + handT.rotation * p.MainPos;
            rot = handT.rotation * p.MainRot;
            if (!haveGrip || SameShape(p.Mb, p.Sb))
                return;
            try
            {
                Transform target = p.Spare.grip == null ? null : p.Spare.grip.targetTransform;
                if (target == null)
                    return;
                Transform spareT = p.SpareT;
                Quaternion toSpare = Quaternion.Inverse(spareT.rotation);
                Vector3 localPos = toSpare * (target.position - spareT.position);
                Quaternion localRot = toSpare * target.rotation;
                rot = gripRot * Quaternion.Inverse(localRot);
                pos = gripPos - rot * localPos;
            }
            catch
            {
            }
        }

        private static void ClearOfHand(Palm p)
        {
            // Ignores collisions between the spare and the hand and queues them to come back when
            // clear. A spare that was handing or whose main was going in also has its way past the
            // gun cleared.
            Collider[] spareCols = Grips.SolidColliders(p.SpareT);
            if (spareCols == null || spareCols.Length == 0)
                return;
            Collider[] handCols = HandColliders(p.Hand);
            if (handCols != null && handCols.Length != 0)
            {
                Grips.Pairs(spareCols, handCols, true);
                Rails.RestoreWhenClear(spareCols, new List<Collider[]> { handCols });
            }
            if (p.Handing || p.MainIn)
                IgnoreGunOnTheWay(p.Main, spareCols, p.Hand, false);
        }

        internal static void DropAll(string why)
        {
            // Forgets every palm, walking backwards and checking the index against the count,
            // since Forget runs inside the loop.
            for (int i = _palms.Count - 1; i >= 0; i--)
            {
                if (i < _palms.Count)
                    Forget(_palms[i], why, false);
            }
        }

        internal static void FixStuck()
        {
            // Recovery: drops every palm and at once restores every collision pair ignored for
            // hand-offs and wells, then clears pulls and the pouch request.
            DropAll("Fix Stuck Hands");
            for (int i = 0; i < _handed.Count; i++)
            {
                try
                {
                    Grips.Pairs(_handed[i].SpareCols, _handed[i].HandCols, false);
                }
                catch
                {
                }
            }
            _handed.Clear();
            for (int i = 0; i < _wellIgnores.Count; i++)
            {
                try
                {
                    Grips.Pairs(_wellIgnores[i].SpareCols, _wellIgnores[i].TrigCols, false);
                }
                catch
                {
                }
            }
            _wellIgnores.Clear();
            _pulls.Clear();
            _pouchReq = null;
        }

        internal static void OnGrabbed(InteractableHost host)
        {
            // Another grab of a palmed spare's host forgets that palm.
            if (_palms.Count == 0 || host == null)
                return;
            for (int i = _palms.Count - 1; i >= 0; i--)
            {
                Palm palm = _palms[i];
                try
                {
                    AmmoPlug plug = palm.Spare == null ? null : palm.Spare.magazinePlug;
                    InteractableHost spareHost = plug == null ? null : plug.host;
                    if (spareHost != null && spareHost.Pointer == host.Pointer)
                        Forget(palm, "grabbed", false);
                }
                catch
                {
                }
            }
        }

        internal static bool BlocksPull(Component grip, Hand hand)
        {
            // Stops a pull onto a non-magazine grip for a hand that holds a palm, or handed one
            // off less than HandOffShield ago. Mags may still be pulled. The notice is logged at
            // most every 5 s unless tracing.
            if (grip == null || hand == null || !On)
                return false;
            float now = Time.unscaledTime;
            nint handPtr = hand.Pointer;
            if (!(Has(handPtr) || (handPtr == _handOffHand && now - _handOffAt < HandOffShield)))
                return false;
            Magazine mag = null;
            try
            {
                mag = grip.GetComponentInParent<Magazine>();
            }
            catch
            {
            }
            if (mag != null)
                return false;
            if (L.Tracing || now >= _nextBlockLog)
            {
                _nextBlockLog = now + 5f;
                L.M("kept the hand off '" + Names.Of(grip) + "': it carries a palmed mag");
            }
            return true;
        }

        internal static void OnPulled(Component grip)
        {
            // A palmed spare pulled by a force pull is forgotten.
            if (_palms.Count == 0 || grip == null)
                return;
            Magazine mag = null;
            try
            {
                mag = grip.GetComponentInParent<Magazine>();
            }
            catch
            {
            }
            if (mag == null)
                return;
            for (int i = _palms.Count - 1; i >= 0; i--)
            {
                if (_palms[i].SparePtr == mag.Pointer)
                    Forget(_palms[i], "pulled away", false);
            }
        }

        internal static void Clear()
        {
            // Level change: drops all palms, restores well ignores and empties every list, cache
            // and remembered pointer.
            DropAll("level change");
            _palms.Clear();
            _pulls.Clear();
            _handed.Clear();
            for (int i = 0; i < _wellIgnores.Count; i++)
            {
                try
                {
                    Grips.Pairs(_wellIgnores[i].SpareCols, _wellIgnores[i].TrigCols, false);
                }
                catch
                {
                }
            }
            _wellIgnores.Clear();
            ClearPouch();
            _fades.Clear();
            _cooldown.Clear();
            _boxes.Clear();
            _ownPalm.Clear();
            _stakTac.Clear();
            _refusedLog.Clear();
            _clips.Clear();
            _handCols.Clear();
            _shapes.Clear();
            _announced.Clear();
            GunTypes.Clear();
            _leftMain = _rightMain = IntPtr.Zero;
            _leftGo = _rightGo = IntPtr.Zero;
            _rightGoMag = null;
            _leftGoMag = null;
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: the magazine's size and its own palming parts.

        private static Transform OwnPalmPart(Magazine mag)
        {
            // A mag's built-in palming part: the child of its "TacReload" child named
            // "SpawnTacMag", found among inactive children too. Null is cached too. The cache is
            // emptied past 256 entries.
            if (mag == null)
                return null;
            nint key = mag.Pointer;
            if (_ownPalm.TryGetValue(key, out Transform part))
                return part;
            part = null;
            try
            {
                Transform tac = mag.transform.Find("TacReload");
                if (tac != null)
                {
                    Il2CppArrayBase<Transform> children = tac.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; children != null && i < children.Length; i++)
                    {
                        if (children[i] != null && children[i].name == "SpawnTacMag")
                        {
                            part = children[i];
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            if (_ownPalm.Count > 256)
                _ownPalm.Clear();
            _ownPalm[key] = part;
            return part;
        }

        private static bool HasStakTac(Magazine mag)
        {
            // Whether the mag has a child named "TacticalReload", cached per pointer the same way.
            if (mag == null)
                return false;
            nint key = mag.Pointer;
            if (_stakTac.TryGetValue(key, out bool has))
                return has;
            try
            {
                has = mag.transform.Find("TacticalReload") != null;
            }
            catch
            {
                has = false;
            }
            if (_stakTac.Count > 256)
                _stakTac.Clear();
            _stakTac[key] = has;
            return has;
        }

        internal static bool OwnPalm(Magazine mag)
        {
            // True when the mag has either palming part, whether or not it is active.
            return OwnPalmPart(mag) != null || HasStakTac(mag);
        }

        internal static bool OwnPalmActive(Magazine mag)
        {
            // True only when the built-in part exists and is active in the scene.
            Transform part = OwnPalmPart(mag);
            try
            {
                return part != null && part.gameObject.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        internal static bool MagSize(Magazine mag, out float len, out float depth, out float thick)
        {
            // World length, depth and thickness of a mag from its cached box and average scale.
            len = depth = thick = 0f;
            if (mag == null)
                return false;
            try
            {
                if (!BoxOf(mag, out Box box))
                    return false;
                float scale = Uniform(mag.transform);
                len = box.HalfLen * 2f * scale;
                depth = box.HalfFront * 2f * scale;
                thick = box.HalfSide * 2f * scale;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool BoxOf(Magazine mag, out Box box)
        {
            // Works out and caches a mag's box in its local space: center, up, front, half sizes
            // and bottom. Points come from the active meshes, leaving out any under the built-in
            // palming part, or else from non-trigger collider world bounds. Up and front come from
            // the plug's right and up axes. Without a plug, up is the local axis that points most
            // toward the plug, or +y, and front is the longer of the other two. The points are
            // measured along those axes, tightened to the colliders when the model is turned
            // against them. A box under 2 cm long fails. The cache is emptied past 256 entries.
            nint key = mag.Pointer;
            if (_boxes.TryGetValue(key, out box))
                return true;
            box = default(Box);
            try
            {
                Transform magT = mag.transform;
                bool any = false;
                Vector3 min = Vector3.positiveInfinity;
                Vector3 max = Vector3.negativeInfinity;
                List<Vector3> points = new List<Vector3>(64);
                List<Quaternion> turns = new List<Quaternion>(8);
                Transform ownPart = OwnPalmPart(mag) == null ? null : magT.Find("TacReload");
                Quaternion toLocal = Quaternion.Inverse(magT.rotation);
                Il2CppArrayBase<MeshFilter> filters = mag.GetComponentsInChildren<MeshFilter>(false);
                for (int i = 0; filters != null && i < filters.Length; i++)
                {
                    MeshFilter filter = filters[i];
                    if (filter == null)
                        continue;
                    Mesh mesh = filter.sharedMesh;
                    if (mesh == null)
                        continue;
                    if (ownPart != null && filter.transform.IsChildOf(ownPart))
                        continue;
                    Bounds bounds = mesh.bounds;
                    Transform filterT = filter.transform;
                    turns.Add(toLocal * filterT.rotation);
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = new Vector3((k & 1) == 0 ? bounds.min.x : bounds.max.x, (k & 2) == 0 ? bounds.min.y : bounds.max.y, (k & 4) == 0 ? bounds.min.z : bounds.max.z);
                        Vector3 local = magT.InverseTransformPoint(filterT.TransformPoint(corner));
                        min = Vector3.Min(min, local);
                        max = Vector3.Max(max, local);
                        points.Add(local);
                        any = true;
                    }
                }
                if (!any)
                {
                    Il2CppArrayBase<Collider> cols = mag.GetComponentsInChildren<Collider>(false);
                    for (int i = 0; cols != null && i < cols.Length; i++)
                    {
                        Collider col = cols[i];
                        if (col == null || col.isTrigger)
                            continue;
                        Bounds bounds = col.bounds;
                        for (int k = 0; k < 8; k++)
                        {
                            Vector3 corner = new Vector3((k & 1) == 0 ? bounds.min.x : bounds.max.x, (k & 2) == 0 ? bounds.min.y : bounds.max.y, (k & 4) == 0 ? bounds.min.z : bounds.max.z);
                            Vector3 local = magT.InverseTransformPoint(corner);
                            min = Vector3.Min(min, local);
                            max = Vector3.Max(max, local);
                            points.Add(local);
                            any = true;
                        }
                    }
                }
                if (!any)
                    return false;
                Vector3 center = (min + max) * 0.5f;
                Vector3 half = (max - min) * 0.5f;
                Vector3 up = Vector3.zero;
                Vector3 front = Vector3.zero;
                bool fromPlug = false;
                try
                {
                    AmmoPlug plug = mag.magazinePlug;
                    if (plug != null)
                    {
                        Transform plugT = plug.transform;
                        up = magT.InverseTransformDirection(plugT.right).normalized;
                        front = magT.InverseTransformDirection(plugT.up);
                        // Front is made square to up before use; a plug axis that vanishes after
                        // that falls back to the axis guess.
                        front = (front - up * Vector3.Dot(front, up)).normalized;
                        fromPlug = up.sqrMagnitude > 0.5f && front.sqrMagnitude > 0.5f;
                    }
                }
                catch
                {
                }
                if (!fromPlug)
                {
                    Vector3 plugAt = center + Vector3.up;
                    try
                    {
                        AmmoPlug plug = mag.magazinePlug;
                        if (plug != null)
                            plugAt = magT.InverseTransformPoint(plug.transform.position);
                    }
                    catch
                    {
                    }
                    Vector3 toPlug = plugAt - center;
                    int upAxis = 1;
                    float ax = Mathf.Abs(toPlug.x);
                    float ay = Mathf.Abs(toPlug.y);
                    float az = Mathf.Abs(toPlug.z);
                    if (ax >= ay && ax >= az)
                        upAxis = 0;
                    else if (az >= ay && az >= ax)
                        upAxis = 2;
                    up = Axis(upAxis) * (Component(toPlug, upAxis) < 0f ? -1f : 1f);
                    int other1 = (upAxis + 1) % 3;
                    int other2 = (upAxis + 2) % 3;
                    // Front is taken as the deeper of the two remaining axes.
                    front = Axis(Component(half, other1) >= Component(half, other2) ? other1 : other2);
                }
                Vector3 side = Vector3.Cross(up, front);
                float upMin = float.MaxValue;
                float upMax = float.MinValue;
                float frontMin = float.MaxValue;
                float frontMax = float.MinValue;
                float sideMin = float.MaxValue;
                float sideMax = float.MinValue;
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3 pt = points[i];
                    float u = Vector3.Dot(pt, up);
                    float f = Vector3.Dot(pt, front);
                    float s = Vector3.Dot(pt, side);
                    if (u < upMin)
                        upMin = u;
                    if (u > upMax)
                        upMax = u;
                    if (f < frontMin)
                        frontMin = f;
                    if (f > frontMax)
                        frontMax = f;
                    if (s < sideMin)
                        sideMin = s;
                    if (s > sideMax)
                        sideMax = s;
                }
                // Only models turned against the plug's axes are tightened, because their
                // axis-aligned span overstates the mag's size.
                if (Tilted(turns, up, front) && ColliderSpan(mag, up, front, side, out float cu0, out float cu1, out float cf0, out float cf1, out float cs0, out float cs1))
                {
                    bool tightUp = Tighten(ref upMin, ref upMax, cu0, cu1);
                    bool tightFront = Tighten(ref frontMin, ref frontMax, cf0, cf1);
                    bool tightSide = Tighten(ref sideMin, ref sideMax, cs0, cs1);
                    if ((tightUp | tightFront | tightSide) && L.Tracing)
                        L.T($"PALM     '{Names.Of(mag)}': its model is turned against its plug; size taken from its colliders " + $"({(upMax - upMin) * 1000f:F0} x {(frontMax - frontMin) * 1000f:F0} x {(sideMax - sideMin) * 1000f:F0}mm)");
                }
                box.Up = up;
                box.Center = up * ((upMin + upMax) * 0.5f) + front * ((frontMin + frontMax) * 0.5f) + side * ((sideMin + sideMax) * 0.5f);
                box.HalfLen = (upMax - upMin) * 0.5f;
                // A plug front less than 0.8 times as deep as the side is taken to point out of
                // the side: the axes swap, and the front is marked as not known.
                if (fromPlug && frontMax - frontMin < 0.8f * (sideMax - sideMin))
                {
                    if (L.Tracing)
                        L.T($"PALM     '{Names.Of(mag)}': its plug's front points out of its side " + $"({(frontMax - frontMin) * 1000f:F0}mm vs {(sideMax - sideMin) * 1000f:F0}mm deep); front taken from its depth");
                    box.Front = side;
                    box.FrontKnown = false;
                    box.HalfSide = (frontMax - frontMin) * 0.5f;
                    box.HalfFront = (sideMax - sideMin) * 0.5f;
                }
                else
                {
                    box.Front = front;
                    box.FrontKnown = fromPlug;
                    box.HalfSide = (sideMax - sideMin) * 0.5f;
                    box.HalfFront = (frontMax - frontMin) * 0.5f;
                }
                box.Bottom = box.Center - up * box.HalfLen;
                if (box.HalfLen < 0.01f)
                    return false;
            }
            catch
            {
                return false;
            }
            if (_boxes.Count > 256)
                _boxes.Clear();
            _boxes[key] = box;
            return true;
        }

        private static float FrontSign(Magazine mag, Box b, Gun gun)
        {
            // +1 when the box front is trusted. Otherwise the gun's firing direction is carried
            // through its socket onto the mag's plug and compared with the box front. Agreement
            // beyond 0.5 gives ±1, and anything else, or missing parts, gives 0.
            if (b.FrontKnown)
                return 1f;
            try
            {
                AmmoSocket socket = gun == null ? null : gun.ammoSocket;
                Transform firePoint = gun == null ? null : gun.firePointTransform;
                AmmoPlug plug = mag == null ? null : mag.magazinePlug;
                if (socket == null || firePoint == null || plug == null)
                    return 0f;
                Vector3 inSocket = socket.transform.InverseTransformDirection(firePoint.forward);
                Vector3 inMag = mag.transform.InverseTransformDirection(plug.transform.TransformDirection(inSocket));
                float dot = Vector3.Dot(inMag.normalized, b.Front);
                if (Mathf.Abs(dot) < 0.5f)
                    return 0f;
                return dot > 0f ? 1f : -1f;
            }
            catch
            {
                return 0f;
            }
        }

        private static bool Tilted(List<Quaternion> turns, Vector3 up, Vector3 front)
        {
            // True when any mesh's axes are turned more than about 5 degrees from up or front.
            for (int i = 0; i < turns.Count; i++)
            {
                Quaternion turn = turns[i];
                Vector3 x = turn * Vector3.right;
                Vector3 y = turn * Vector3.up;
                Vector3 z = turn * Vector3.forward;
                if (!Square(up, x, y, z) || !Square(front, x, y, z))
                    return true;
            }
            return false;
        }

        private static bool Square(Vector3 a, Vector3 x, Vector3 y, Vector3 z)
        {
            // True when a is within about 5 degrees (cosine 0.996) of one of the three axes,
            // either sign.
            return Mathf.Max(Mathf.Abs(Vector3.Dot(a, x)), Mathf.Max(Mathf.Abs(Vector3.Dot(a, y)), Mathf.Abs(Vector3.Dot(a, z)))) > 0.996f;
        }

        private static bool ColliderSpan(Magazine mag, Vector3 up, Vector3 front, Vector3 side, out float u0, out float u1, out float f0, out float f1, out float s0, out float s1)
        {
            // Extents along up, front and side of every solid collider's box, in the mag's local
            // space; false when none could be read.
            u0 = f0 = s0 = float.MaxValue;
            u1 = f1 = s1 = float.MinValue;
            bool any = false;
            try
            {
                Rigidbody rb = null;
                try
                {
                    rb = mag.GetComponentInParent<Rigidbody>();
                }
                catch
                {
                }
                List<Collider> solids = new List<Collider>(8);
                MagSolids(mag, rb, solids);
                Transform magT = mag.transform;
                for (int i = 0; i < solids.Count; i++)
                {
                    if (!LocalBox(solids[i], out Vector3 center, out Vector3 half))
                        continue;
                    Transform colT = solids[i].transform;
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = new Vector3(center.x + ((k & 1) == 0 ? -half.x : half.x), center.y + ((k & 2) == 0 ? -half.y : half.y), center.z + ((k & 4) == 0 ? -half.z : half.z));
                        Vector3 local = magT.InverseTransformPoint(colT.TransformPoint(corner));
                        float u = Vector3.Dot(local, up);
                        float f = Vector3.Dot(local, front);
                        float s = Vector3.Dot(local, side);
                        if (u < u0)
                            u0 = u;
                        if (u > u1)
                            u1 = u;
                        if (f < f0)
                            f0 = f;
                        if (f > f1)
                            f1 = f;
                        if (s < s0)
                            s0 = s;
                        if (s > s1)
                            s1 = s;
                        any = true;
                    }
                }
            }
            catch
            {
                any = false;
            }
            return any;
        }

        private static bool Tighten(ref float m0, ref float m1, float c0, float c1)
        {
            // Cuts a mesh span down to the collider span plus 2 mm each side, when the mesh span
            // is more than 1.25 times the collider span plus 4 mm. A 120 mm mesh span over 80 mm
            // of colliders is over the 104 mm limit, so it becomes 84 mm.
            if (!(c1 > c0))
                return false;
            if (m1 - m0 <= 1.25f * (c1 - c0) + 0.004f)
                return false;
            float lo = Mathf.Max(m0, c0 - 0.002f);
            float hi = Mathf.Min(m1, c1 + 0.002f);
            if (!(hi > lo))
                return false;
            m0 = lo;
            m1 = hi;
            return true;
        }

        private static bool SameShape(Box a, Box b)
        {
            // Same shape: fronts and ups within about 8 degrees, and each half size within 2 mm.
            return Vector3.Dot(a.Front, b.Front) > 0.99f && Vector3.Dot(a.Up, b.Up) > 0.99f && Mathf.Abs(a.HalfLen - b.HalfLen) < 0.002f && Mathf.Abs(a.HalfSide - b.HalfSide) < 0.002f && Mathf.Abs(a.HalfFront - b.HalfFront) < 0.002f;
        }

        private static Vector3 Axis(int i)
        {
            // Unit local axis for an index 0, 1 or 2, with any other value treated as 2.
            switch (i)
            {
                case 0:
                    return Vector3.right;
                case 1:
                    return Vector3.up;
                default:
                    return Vector3.forward;
            }
        }

        private static float Component(Vector3 v, int i)
        {
            // Component of a vector by the same index rule.
            switch (i)
            {
                case 0:
                    return v.x;
                case 1:
                    return v.y;
                default:
                    return v.z;
            }
        }

        // ------------------------------------------------------------------------------------------------------
        // Mag Palming: the other hand taking the spare out of the palm.

        private static bool TakeOn
        {
            // A missing preference counts as on for taking with the other hand.
            get { return Prefs.PalmTake == null || Prefs.PalmTake.Value; }
        }

        private static void TickTakes(float now)
        {
            // Tracks both hands' closed state every step, even with no palms, so a take needs a
            // fresh close and not a hand that was already shut.
            Hand left = null;
            Hand right = null;
            try
            {
                left = BoneLib.Player.LeftHand;
            }
            catch
            {
            }
            try
            {
                right = BoneLib.Player.RightHand;
            }
            catch
            {
            }
            bool leftClosed = left != null && Grips.HandClosed(left);
            bool rightClosed = right != null && Grips.HandClosed(right);
            bool leftJustClosed = leftClosed && !_closedL;
            bool rightJustClosed = rightClosed && !_closedR;
            _closedL = leftClosed;
            _closedR = rightClosed;
            if (_palms.Count == 0 || !TakeOn)
                return;
            if (leftJustClosed)
            {
                try
                {
                    TryTake(left, now);
                }
                catch (Exception e)
                {
                    L.T("PALM     take threw: " + e.Message);
                }
            }
            if (rightJustClosed)
            {
                try
                {
                    TryTake(right, now);
                }
                catch (Exception e)
                {
                    L.T("PALM     take threw: " + e.Message);
                }
            }
        }

        private static void TryTake(Hand hand, float now)
        {
            // An empty hand that has just closed and holds no palm takes the nearest spare of
            // another hand within TakeReach of its palm point. A spare is skipped when its main
            // mag, still outside the gun, is more than 5 mm nearer to the hand, so reaching for
            // the main mag does not grab the spare.
            if (hand == null || !Grips.HandEmpty(hand))
                return;
            nint handPtr = hand.Pointer;
            if (Has(handPtr))
                return;
            Vector3 palmAt;
            try
            {
                Transform palmT = hand.palmPositionTransform;
                palmAt = palmT != null ? palmT.position : hand.transform.position;
            }
            catch
            {
                return;
            }
            Palm nearest = null;
            float nearestDist = TakeReach;
            for (int i = 0; i < _palms.Count; i++)
            {
                Palm palm = _palms[i];
                if (palm.HandPtr == handPtr || palm.SpareT == null)
                    continue;
                float dist = ReachTo(palm.SpareT, palmAt);
                if (dist >= nearestDist)
                    continue;
                if (palm.AnchorMain && !palm.MainIn && palm.Main != null && ReachTo(palm.Main.transform, palmAt) < dist - 0.005f)
                    continue;
                nearest = palm;
                nearestDist = dist;
            }
            if (nearest == null)
                return;
            Take(nearest, hand, nearestDist);
        }

        private static float ReachTo(Transform root, Vector3 at)
        {
            // Distance from a point to the nearest solid collider bounds under root, or to root
            // itself when it has none.
            float best = float.MaxValue;
            Collider[] cols = Grips.SolidColliders(root);
            if (cols != null)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider col = cols[i];
                    if (col == null)
                        continue;
                    float d = col.bounds.SqrDistance(at);
                    if (d < best)
                        best = d;
                }
            }
            if (best == float.MaxValue)
                return (root.position - at).magnitude;
            return Mathf.Sqrt(best);
        }

        private static void Take(Palm p, Hand hand, float dist)
        {
            // Forgets the palm, makes the spare dynamic with the palm hand's point velocity, and
            // grabs it with the other hand, trying the vanilla grab before a forced one. A failed
            // grab leaves the spare free to fall.
            Magazine spare = p.Spare;
            Rigidbody rb = p.SpareRb;
            Hand palmHand = p.Hand;
            Forget(p, "your other hand took it", false);
            bool grabbed = false;
            try
            {
                if (rb != null && rb.isKinematic)
                    rb.isKinematic = false;
                Rigidbody handRb = Grips.BodyOf(palmHand);
                if (rb != null && handRb != null)
                {
                    rb.velocity = handRb.GetPointVelocity(rb.position);
                    rb.angularVelocity = handRb.angularVelocity;
                }
                grabbed = Grips.VanillaGrab(hand, spare.grip);
                if (!grabbed)
                {
                    InteractableHost host = null;
                    try
                    {
                        AmmoPlug plug = spare.magazinePlug;
                        host = plug == null ? null : plug.host;
                    }
                    catch
                    {
                    }
                    grabbed = Grips.ForceGrab(spare, host, hand);
                }
            }
            catch
            {
            }
            if (grabbed)
            {
                Stats.PalmTakes++;
                if (Vibe)
                    Grips.Rumble(hand, TouchTap, TouchTapTime);
            }
            L.T($"PALM     other hand closed {dist * 1000f:F0} mm from spare '{Names.Of(spare)}': " + (grabbed ? "taken out of the palm" : "could not be grabbed, it falls"));
        }

        // the thumb's curl cap, from the style, this frame (ThumbBaseOpen where a style has none)
        private static float _thumbOpen = ThumbBaseOpen;

        // The scratch each check copies its shapes out into (held and main).
        private static readonly WObb[] _sp = new WObb[8];
        private static readonly WObb[] _mn = new WObb[8];
        /// <summary>
        /// The six bend sample points BendPoints writes for the last trial bend; Clears and
        /// SolveRound read them right after.
        /// </summary>
        private static readonly NVector3[] _pts = new NVector3[6];
        /// <summary>
        /// Shared point lists: _ptsA holds the main mag's points for TryPalm, _ptsB the spare's
        /// points for seating, and _ptsC the points inside Depth, Apart and Overlaps. Because they
        /// are shared, a caller must finish with a list before calling anything that refills it.
        /// </summary>
        private static readonly List<NVector3> _ptsA = new List<NVector3>(64);
        private static readonly List<NVector3> _ptsB = new List<NVector3>(64);
        private static readonly List<NVector3> _ptsC = new List<NVector3>(64);
        /// <summary>
        /// Box shapes per mag pointer, from ShapeOf.
        /// </summary>
        private static readonly Dictionary<nint, Shape> _shapes = new Dictionary<nint, Shape>();
        /// <summary>
        /// Finger fades still unwinding after hand-offs, at most one per animator.
        /// </summary>
        private static readonly List<Fade> _fades = new List<Fade>(2);
        /// <summary>
        /// Finger chains for one search step, filled by ReadChains and read by EvalFingers.
        /// </summary>
        private static readonly Chain[] _chains = new Chain[5];
        private static readonly bool[] _chainOk = new bool[5];
        /// <summary>
        /// Clock for the per-call search budget in StepSearch.
        /// </summary>
        private static readonly Stopwatch _searchSw = new Stopwatch();
        private static readonly PouchArming _armL = new PouchArming();
        private static readonly PouchArming _armR = new PouchArming();
        /// <summary>
        /// Live palms; Has and IsPalmed match entries by hand and spare pointer.
        /// </summary>
        private static readonly List<Palm> _palms = new List<Palm>(2);
        private static readonly Dictionary<nint, float> _cooldown = new Dictionary<nint, float>();
        /// <summary>
        /// Per-spare time before which another refusal for that spare is not logged.
        /// </summary>
        private static readonly Dictionary<nint, float> _refusedLog = new Dictionary<nint, float>();
        /// <summary>
        /// Time of the pending second refusal tick, or -1 for none.
        /// </summary>
        private static float _noTickAt = -1f;
        /// <summary>
        /// Keys already announced by Remember.
        /// </summary>
        private static readonly HashSet<string> _announced = new HashSet<string>();
        /// <summary>
        /// Impact clips per mag pointer, null ones included.
        /// </summary>
        private static readonly Dictionary<nint, Il2CppReferenceArray<AudioClip>> _clips = new Dictionary<nint, Il2CppReferenceArray<AudioClip>>();
        /// <summary>
        /// Hand colliders per hand pointer with the time they were collected.
        /// </summary>
        private static readonly Dictionary<nint, HandCols> _handCols = new Dictionary<nint, HandCols>();
        /// <summary>
        /// Hand-offs whose hand and spare collisions are still ignored.
        /// </summary>
        private static readonly List<Handed> _handed = new List<Handed>(2);
        private static readonly List<PendingPull> _pulls = new List<PendingPull>(2);
        private static readonly List<WellIgnore> _wellIgnores = new List<WellIgnore>(2);
        /// <summary>
        /// Starts far in the past, so BlocksPull's hand-off shield is off until a first hand-off.
        /// </summary>
        private static float _handOffAt = -10f;
        /// <summary>
        /// Built-in palming parts, "TacticalReload" results and mag boxes, each per mag pointer.
        /// </summary>
        private static readonly Dictionary<nint, Transform> _ownPalm = new Dictionary<nint, Transform>();
        private static readonly Dictionary<nint, bool> _stakTac = new Dictionary<nint, bool>();
        private static readonly Dictionary<nint, Box> _boxes = new Dictionary<nint, Box>();

        /// <summary>
        /// A mag's collision shape: oriented boxes in the mag's local space, and whether they came
        /// from its colliders or its mesh box.
        /// </summary>
        private sealed class Shape { public Obb[] Boxes; public bool FromColliders; }

        /// <summary>
        /// Finger-fitting state for one palm, keyed to its hand animator by pointer.
        /// </summary>
        private sealed class Fit
        {
            public nint Anim;
            public Shape Spare;
            public Shape Main;
            /// <summary>
            /// When the fit began; Ramp eases the bends in from here, and PosePalm compares it with
            /// Since to spot a restyle glide.
            /// </summary>
            public float Start;
            public bool Logged;
            /// <summary>
            /// Time the next full fist sweep is due.
            /// </summary>
            public float NextFull;
            /// <summary>
            /// Base and outer angles per finger, as applied last frame, eased toward each solve.
            /// </summary>
            public readonly float[] Base = new float[5];
            public readonly float[] Outer = new float[5];
            /// <summary>
            /// Last solved base angle per finger, used for the keep bonus in SolveWrap and the
            /// narrow sweep in SolveRound.
            /// </summary>
            public readonly float[] LastBase = new float[5];
            /// <summary>
            /// Per finger, whether SolveWrap found it pressed with no clear bend.
            /// </summary>
            public readonly bool[] Stuck = new bool[5];
        }

        /// <summary>
        /// Finger angles captured when a fit ended, unwound over FadeT from At.
        /// </summary>
        private sealed class Fade
        {
            public nint Anim;
            public float At;
            public readonly float[] Base = new float[5];
            public readonly float[] Outer = new float[5];
        }

        private sealed class Search      // A new mag's spot: the candidates measured a few per frame, the one the fingers meet best kept.
        {
            /// <summary>
            /// Style the candidates were built for.
            /// </summary>
            public PalmPose Pose;
            public PalmNudge[] Cands;
            /// <summary>
            /// Index of the next candidate to score; it carries over between calls.
            /// </summary>
            public int Next;
            /// <summary>
            /// Best result so far: fingers held and stuck, the candidate index and its cost.
            /// </summary>
            public bool Have;
            public int Held;
            public int Stuck;
            public int Best;
            public bool ThumbStuck;
            public float Cost;
            /// <summary>
            /// Best spot's pose relative to the main mag.
            /// </summary>
            public Vector3 Lp; public Quaternion Lr = Quaternion.identity;
        }

        /// <summary>
        /// A pouch spawn in flight: the hand and main it is for, the pouch, the ammo it fills with
        /// and when it was asked.
        /// </summary>
        private sealed class PouchReq
        {
            public nint HandPtr;
            public bool Left;
            public Magazine Main;
            public nint MainPtr;
            public InteractableHost MainHost;
            public Rigidbody MainRb;
            public Box Mb;
            public InventoryAmmoReceiver Pouch;
            public CartridgeData Cart;
            public int Count;
            public float At;
        }

        private sealed class PouchArming
        {
            public nint Main;
            public bool Armed;
            public float NearSince = -1f;
        }

        /// <summary>
        /// One palmed spare and everything that moves it.
        /// </summary>
        private sealed class Palm
        {
            public Hand Hand;
            public nint HandPtr;
            public Magazine Main;
            public nint MainPtr;
            public InteractableHost MainHost;
            public Rigidbody MainRb;
            public Magazine Spare;
            public nint SparePtr;
            public Transform SpareT;
            public Rigidbody SpareRb;
            public Vector3 SpareScale = Vector3.one;
            /// <summary>
            /// True while the spare rides on the main mag (LocalPos and LocalRot); false once
            /// AnchorToHand parks it on the hand (HandPos and HandRot).
            /// </summary>
            public bool AnchorMain = true;
            public Vector3 LocalPos;
            public Quaternion LocalRot = Quaternion.identity;
            public Vector3 HandPos;
            public Quaternion HandRot = Quaternion.identity;
            /// <summary>
            /// World pose the spare was taken from, where the glide starts.
            /// </summary>
            public Vector3 FromWPos;
            public Quaternion FromWRot = Quaternion.identity;
            /// <summary>
            /// The main mag's last pose relative to the hand, recorded while held, and the hand's
            /// grip on the main in main-local space.
            /// </summary>
            public Vector3 MainPos;
            public Quaternion MainRot = Quaternion.identity;
            public bool HaveMainGrip;
            public Vector3 MainGripPos;
            public Quaternion MainGripRot = Quaternion.identity;
            /// <summary>
            /// The spare rigidbody's settings from before the take.
            /// </summary>
            public bool WasKinematic;
            public bool WasDetect = true;
            public RigidbodyInterpolation WasInterp;
            /// <summary>
            /// Start of the glide into the palm; -10 marks it long over.
            /// </summary>
            public float Since;
            /// <summary>
            /// When the hand started holding something else, or -1.
            /// </summary>
            public float BusySince = -1f;
            /// <summary>
            /// Approach bow in main-local space for the glide.
            /// </summary>
            public Vector3 ApproachL;
            public Box Mb;
            public Box Sb;
            /// <summary>
            /// Front directions of main and spare in their own local spaces, after any flip Take
            /// chose.
            /// </summary>
            public Vector3 FrontL;
            public Vector3 SpareFrontL;
            public bool Left;
            /// <summary>
            /// Thumb side sign from ThumbSide, the grip height above the main's center, and the
            /// fist lift.
            /// </summary>
            public float Thumb = 1f;
            public float GripY;
            public float Raise;
            public GunKind Kind;
            public PalmStyle Style;
            public bool Wrap;
            public bool Arrived;
            /// <summary>
            /// Sway spring offset and speed, with the spare center's last position and speed for
            /// the acceleration estimate.
            /// </summary>
            public Vector3 SwayX;
            public Vector3 SwayV;
            public Vector3 SwayLastPos;
            public Vector3 SwayLastVel;
            public bool SwayLive;
            public Fit Fit;
            /// <summary>
            /// Seating is still owed, counted from SeatAt.
            /// </summary>
            public bool NeedSeat;
            public float SeatAt;
            /// <summary>
            /// Hand-off phase: waiting from HandingAt to clear the gun, then gliding from
            /// GripGlideAt to GlideToPos and GlideToRot in hand space.
            /// </summary>
            public bool Handing;
            public float HandingAt;
            public bool GripGliding;
            public float GripGlideAt;
            public Vector3 GlideToPos;
            public Quaternion GlideToRot = Quaternion.identity;
            /// <summary>
            /// Set by OnMainInto once the main mag starts into a gun.
            /// </summary>
            public bool MainIn;
            public bool FromPouch;
            public Search Search;
            /// <summary>
            /// Start of the current spot blend, and when it began.
            /// </summary>
            public Vector3 SetFromPos;
            public Quaternion SetFromRot = Quaternion.identity;
            public float SetAt = -10f;
        }

        /// <summary>
        /// What the last palm reported for LastReport.
        /// </summary>
        private sealed class LastPalm
        {
            public string Mag;
            public string Gun;
            public string How;
            public GunKind Kind;
            public PalmStyle Style;
            public bool FromPouch;
            /// <summary>
            /// -1 until a spot search reaches the report.
            /// </summary>
            public int Held = -1;
            public int Stuck;
            public string End;
        }

        /// <summary>
        /// Spare colliders with their offsets and bounding balls in spare space, and obstacles with
        /// world bounds, for PushOut.
        /// </summary>
        private sealed class ClipSet
        {
            public List<Collider> Cols;
            public Vector3[] OffP;
            public Quaternion[] OffR;
            public Vector3[] BallC;
            public float[] BallR;
            public List<Collider> Obstacles;
            public Vector3[] ObsMin;
            public Vector3[] ObsMax;
        }

        private sealed class HandCols
        {
            public Collider[] Cols;
            public float At;
        }

        /// <summary>
        /// Spare and hand collider pairs ignored during a hand-off, and since when.
        /// </summary>
        private sealed class Handed
        {
            public Magazine Spare;
            public nint HandPtr;
            public Collider[] SpareCols;
            public Collider[] HandCols;
            public float Since;
        }

        /// <summary>
        /// A fallback pull awaiting its check.
        /// </summary>
        private sealed class PendingPull
        {
            public Hand Hand;
            public Magazine Spare;
            public float Until;
        }

        /// <summary>
        /// Collision ignore between a spare and a gun's well trigger, and the time it is given up.
        /// </summary>
        private sealed class WellIgnore
        {
            public Collider[] SpareCols;
            public Collider[] TrigCols;
            public SphereCollider Trigger;
            public AmmoSocket Socket;
            public float GiveUpAt;
        }

        /// <summary>
        /// A mag's box in its unscaled local space: center, unit up and front, whether front is
        /// trusted, half sizes along up, side and front, and the center of its bottom face.
        /// </summary>
        internal struct Box
        {
            public Vector3 Center;
            public Vector3 Up;
            public Vector3 Front;
            public bool FrontKnown;
            public float HalfLen;
            public float HalfSide;
            public float HalfFront;
            public Vector3 Bottom;
        }

        /// <summary>
        /// Finger chain for the bend tests: joint positions, extrapolated tip, the first two bend
        /// axes, finger radius and whether it is the thumb.
        /// </summary>
        private struct Chain
        {
            public NVector3 P1;
            public NVector3 P2;
            public NVector3 P3;
            public NVector3 T;
            public NVector3 A1;
            public NVector3 A2;
            public float R;
            public bool Thumb;
        }

        /// <summary>
        /// Box in its mag's local space: center, rotation and half sizes.
        /// </summary>
        private struct Obb
        {
            public NVector3 C;
            public NQuaternion R;
            public NVector3 H;
        }

        /// <summary>
        /// Palm plane from TryPalm: wrist, along and across axes, normal, knuckle midpoint, surface
        /// height, and the covered area's bounds.
        /// </summary>
        private struct PalmFrame
        {
            public NVector3 W;
            public NVector3 U;
            public NVector3 V;
            public NVector3 N;
            public NVector3 Mid;
            public float H0;
            public float UMin;
            public float UMax;
            public float VMax;
        }

        /// <summary>
        /// Thumb base segment with radius; Ok only when it was read.
        /// </summary>
        private struct ThumbSeg
        {
            public NVector3 A;
            public NVector3 B;
            public float R;
            public bool Ok;
        }

        /// <summary>
        /// A placed box in world space: center, inverse rotation and half sizes.
        /// </summary>
        private struct WObb
        {
            public NVector3 C;
            public NQuaternion Inv;
            public NVector3 H;
        }
    }
}
