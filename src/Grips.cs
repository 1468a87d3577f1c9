/*
 * Keeps a list of the magazine plugs that local hands hold. The grab and release hooks
 * (OnAttach/OnDetach) feed that list, and a timed fallback scan covers it when the hooks are not
 * proven. It also supplies the hand queries, grab and re-grab routines, and joint builders that
 * other parts of the mod call while a magazine rides into or out of a gun. Hand bodies switched
 * off during a slide are recorded in shared dictionaries, so Heal can switch them back on at 2 Hz
 * unless a rail still uses them or Keep pinned them. Hand locks override the rig's
 * virtual-controller weights and restore a settings object only when no other lock still relies on
 * it. Collider pairs between magazine, gun and gun hand are toggled in batches that skip destroyed
 * colliders.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace MagSlide
{
    // held-mag scanning + corrective re-seat, and the hand-pose lock that keeps the fist on a seated mag.
    internal static partial class Grips
    {
        /// <summary>
        /// MaybeSweep skips its scan only when both HooksOk and HooksProven are true and the call
        /// is not forced.
        /// </summary>
        internal static bool HooksOk;       // set by the loader when the grab hooks are in place
        // set by the first grab hook call; from then on the fallback scan stays off
        internal static bool HooksProven;
        /// <summary>
        /// Seconds gathered since the last fallback scan. It is zeroed when a scan runs and also on
        /// every call skipped because hooks are live, so a later unforced scan always waits a full
        /// SweepInterval.
        /// </summary>
        private static float _sweepAccum;
        private const float SweepInterval = 1.5f;

        // joint that takes back a held mag from a desynced proxy grip (see MakeHold). Past these
        // limits the joint breaks.
        private const float HoldBreakForce = 6000f;
        /// <summary>
        /// Both limits go straight into the joint's breakForce and breakTorque in MakeHold.
        /// </summary>
        private const float HoldBreakTorque = 600f;
        // how long a MagF lock rides before it tries to take over the hand's own joint (instead of
        // running its own) - the phys hand settles on the proxy grip within a frame or two.
        private const float LockAfter = 0.1f;

        // every magazine plug that is being held right now (maintained by the grab hooks and the
        // fallback scan below)
        internal static readonly List<AmmoPlug> Held = new List<AmmoPlug>();

        // the last thing each local hand held, and when (see WatchHands)
        private static GameObject _heldL;
        /// <summary>
        /// Overwritten only while the hand has something attached, so each field keeps the last
        /// non-null object. _heldAtL/_heldAtR hold the matching times, which RecentHold compares
        /// against its window.
        /// </summary>
        private static GameObject _heldR;

        // print each magazine's hand-rig bodies once (so we can see what we switch off)
        private static bool _loggedHandBodies;

        // restore hand bodies we switched off but never finished (see Heal)
        private static float _healAccum;

        // the grip click (see ClickTap)
        private const float ClickAmp = 0.35f;
        /// <summary>
        /// ClickTap passes this as the duration and ClickAmp as the amplitude of its single
        /// SENDHAPTIC call.
        /// </summary>
        private const float ClickTime = 0.03f;
        /// <summary>
        /// A snapshot of one settings object's six values, taken before a lock overwrote them. Ptr
        /// is the native pointer used to recognise the same settings object across different locks.
        /// </summary>
        private sealed class SavedVc { public VirtualControllerSettings S; public nint Ptr; public float Look, Twist, Swing, Pos, SwingLim, TwistLim; }
        /// <summary>
        /// Per-hand lock state: the hand's native pointer, the Well it serves, the hand joint it
        /// may have retuned, and the settings snapshots that RestoreVc writes back when the lock
        /// ends.
        /// </summary>
        private sealed class HandLock
        {
            public nint Hand;
            public Well W;
            public int Role = -1;
            public ConfigurableJoint Joint;
            public nint JointPtr;
            public float JointSeenAt;
            public bool JointLocked;
            /// <summary>
            /// The joint's angular motions as they were before locking. ReleaseLock writes them
            /// back only when JointLocked is true and JointPtr still matches the hand's current
            /// joint.
            /// </summary>
            public ConfigurableJointMotion AX, AY, AZ;
            public readonly List<SavedVc> Saved = new List<SavedVc>(3);
            public bool Logged;
        }
        /// <summary>
        /// Active locks, searched linearly by native hand pointer, with capacity for the two local
        /// hands.
        /// </summary>
        private static readonly List<HandLock> _locks = new List<HandLock>(2);

        // bodies we switched off, bodies held off on purpose, and bodies whose owner let go
        private static readonly Dictionary<nint, Rigidbody> _offByUs = new Dictionary<nint, Rigidbody>();
        /// <summary>
        /// Bodies pinned off by Keep. Heal treats these as in use, and RestoreHandBodies skips
        /// them, until Unkeep removes them.
        /// </summary>
        private static readonly Dictionary<nint, Rigidbody> _kept = new Dictionary<nint, Rigidbody>();
        /// <summary>
        /// Pointers of bodies released through Unkeep without an immediate restore. Heal switches
        /// these on but leaves them out of the count it reports.
        /// </summary>
        private static readonly HashSet<nint> _handBack = new HashSet<nint>();
        /// <summary>
        /// Scratch set refilled on each Heal pass with every pointer that must stay off.
        /// </summary>
        private static readonly HashSet<nint> _need = new HashSet<nint>();
        /// <summary>
        /// Scratch list of pointers Heal will restore. It is collected before any removal so
        /// _offByUs is never changed while it is being enumerated.
        /// </summary>
        private static readonly List<nint> _healList = new List<nint>(4);

        internal static void OnAttach(InteractableHost host, Hand hand)
        {
            // Set before any filtering, so even a remote or non-magazine grab proves the hook
            // fires and ends unforced fallback scans while HooksOk holds.
            if (!HooksProven) { HooksProven = true; L.T("grab hook confirmed live; held-mag scanning off"); }
            try
            {
                // Remote hands are ignored. The magazine is found by walking up from the grabbed
                // host, so a grab on any object under a Magazine counts.
                if (host == null || !IsLocalHand(hand)) return;
                Magazine m = host.GetComponentInParent<Magazine>();
                if (m == null) return;
                AmmoPlug plug = m.magazinePlug;
                if (plug == null) return;
                Add(plug);
                ForcePulls.OnAttach(plug);
                Wells.WantSweep = true; // a mag was grabbed: check for a free mag in a socket
                // A grab on a magazine already seated in a gun is also reported to Wells, with the
                // grabbing hand.
                if (m.isMagazineInserted) Wells.NoteGrabOnSeated(plug, hand);
            }
            catch { }
        }

        /// <summary>
        /// Unlike OnAttach, this does not check whether the hand is local. A plug whose host still
        /// reports a hand in slot 0 after the release stays in Held, so only a full release removes
        /// it.
        /// </summary>
        internal static void OnDetach(InteractableHost host, Hand hand)
        {
            try
            {
                if (host == null) return;
                Magazine m = host.GetComponentInParent<Magazine>();
                if (m == null) return;
                AmmoPlug plug = m.magazinePlug;
                if (plug == null) return;
                if (IsHeld(plug)) return;
                Remove(plug);
            }
            catch { }
        }

        /// <summary>
        /// Compares native pointers rather than wrapper references, so two wrappers around the same
        /// plug count as one entry.
        /// </summary>
        private static void Add(AmmoPlug plug)
        {
            // noop when already there: a scan may have added it before the hook fires
            for (int i = 0; i < Held.Count; i++)
                if (Held[i] != null && Held[i].Pointer == plug.Pointer) return;
            Held.Add(plug);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. It drops null wrappers along with
        /// every pointer match.
        /// </summary>
        private static void Remove(AmmoPlug plug)
        {
            for (int i = Held.Count - 1; i >= 0; i--)
            {
                AmmoPlug p = Held[i];
                if (p == null || p.Pointer == plug.Pointer) Held.RemoveAt(i);
            }
        }

        /// <summary>
        /// Also forgets the recent holds, so RecentHold returns null for both hands until
        /// WatchHands records again.
        /// </summary>
        internal static void Clear() { Held.Clear(); ForgetHeld(); }

        // drop entries whose magazine was destroyed, is inactive or is no longer held
        internal static void Tidy()
        {
            // Walks backwards for safe removal. Any exception while checking leaves keep false, so
            // a plug whose magazine throws on access is dropped rather than kept.
            for (int i = Held.Count - 1; i >= 0; i--)
            {
                AmmoPlug p = Held[i];
                bool keep = false;
                try
                {
                    Magazine m = p == null ? null : p.magazine;
                    keep = m != null && m.gameObject.activeInHierarchy && IsHeld(p);
                }
                catch { }
                if (!keep) Held.RemoveAt(i);
            }
        }

        // fallback scan, in case an Attach/Detach hook combination is ever unavailable: catches a
        // magazine whose hooks never fired and that is held right now. Existing entries are left
        // alone, so the two methods never fight over which one is holding
        internal static void MaybeSweep(float dt, bool force)
        {
            // With both hook flags set, only a forced call scans. Zeroing the accumulator here
            // means an unforced scan later starts its wait from nothing.
            if (HooksOk && HooksProven && !force) { _sweepAccum = 0f; return; }
            _sweepAccum += dt;
            // Example: at dt 0.5 the third unforced call brings the total to 1.5, which is not
            // below the interval, so it scans. A forced call scans at once.
            if (!force && _sweepAccum < SweepInterval) return;
            _sweepAccum = 0f;

            try
            {
                // FindObjectsOfTypeAll also returns prefab assets and inactive objects, which is
                // why each plug's scene validity is checked below.
                Il2CppArrayBase<AmmoPlug> all = Resources.FindObjectsOfTypeAll<AmmoPlug>();
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                {
                    AmmoPlug p = all[i];
                    if (p == null) continue;
                    try
                    {
                        if (!p.gameObject.scene.IsValid()) continue;       // not in a round
                        if (p.magazine == null) continue;                  // a spent round, not a mag
                        if (!IsHeld(p)) continue;                          // free on the floor is fine
                        // Add skips plugs already listed. The scan only adds and never removes;
                        // Tidy and OnDetach do the removing.
                        Add(p);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // is any hand holding the plug's host?
        internal static bool IsHeld(AmmoPlug plug)
        {
            try
            {
                // Only hand slot 0 of the host is checked. Any exception, such as one from a
                // destroyed plug, reads as not held.
                InteractableHost host = plug.host;
                return host != null && host.GetHand(0) != null;
            }
            catch { return false; }
        }

        // the hand holding this plug's host, or null
        internal static Hand HandOf(AmmoPlug plug)
        {
            try
            {
                // Reads the same slot-0 hand that IsHeld tests, so the two answers agree.
                InteractableHost host = plug.host;
                return host == null ? null : host.GetHand(0);
            }
            catch { return null; }
        }

        // true for a hand of the local player. Compares against Player.LeftHand/RightHand; while
        // both are null, falls back to comparing the hand's rig manager with the local one. With
        // nothing resolvable at all, default to local.
        internal static bool IsLocalHand(Hand hand)
        {
            try
            {
                if (hand == null) return false;
                // When either player hand resolves, only pointer equality with one of them counts,
                // and the rig comparison below is never reached.
                Hand local = null, other = null;
                try { local = Player.LeftHand; } catch { }
                try { other = Player.RightHand; } catch { }
                if (local != null || other != null)
                    return (local != null && hand.Pointer == local.Pointer) ||
                           (other != null && hand.Pointer == other.Pointer);
                RigManager localRig = Player.RigManager;
                RigManager rig = hand.manager;
                // An unresolvable rig returns true, and so does any exception below, so the
                // fallback leans toward treating a hand as local.
                if (localRig == null || rig == null) return true;
                return rig.Pointer == localRig.Pointer;
            }
            catch { return true; }
        }

        // is this plug held by a local hand?
        internal static bool HeldLocally(AmmoPlug plug)
        {
            Hand h = HandOf(plug);
            return h != null && IsLocalHand(h);
        }

        // the local hand with this exact Il2Cpp pointer, or null
        internal static Hand LocalHandByPtr(nint p)
        {
            // A zero pointer returns at once. Each side has its own try, so a left-hand lookup
            // that throws still lets the right hand match.
            if (p == IntPtr.Zero) return null;
            try { Hand l = Player.LeftHand; if (l != null && l.Pointer == p) return l; } catch { }
            try { Hand r = Player.RightHand; if (r != null && r.Pointer == p) return r; } catch { }
            return null;
        }

        // is this host currently held by exactly this hand?
        internal static bool HostHeldBy(InteractableHost host, nint hand)
        {
            if (host == null || hand == IntPtr.Zero) return false;
            // Both hand slots are checked, so a second hand on the host is found too. A slot that
            // throws is skipped.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Hand h = host.GetHand(i);
                    if (h != null && h.Pointer == hand) return true;
                }
                catch { }
            }
            return false;
        }

        // the controller's grip force, or -1 if the rig is gone
        internal static float GripForce(Hand hand)
        {
            // Returns -1 for a missing hand or controller, or for a read that throws, which
            // separates a missing rig from any real reading.
            try
            {
                BaseController c = hand == null ? null : hand.Controller;
                return c == null ? -1f : c.GetGripForce();
            }
            catch { return -1f; }
        }

        // the controller's own verdict on the grip threshold; false with no rig
        internal static bool HandClosed(Hand hand)
        {
            // If reading the flag throws, falls back to GripForce at or above 0.25. GripForce
            // returns -1 on failure, so a fully broken rig still reads as not closed.
            try
            {
                BaseController c = hand == null ? null : hand.Controller;
                if (c == null) return false;
                return !c.isBelowGripThreshold;
            }
            catch { return GripForce(hand) >= 0.25f; }
        }

        // what the game itself resolved the grip to this frame (or -1 with no rig)
        internal static float SolvedGrip(Hand hand)
        {
            // Uses the same -1 convention as GripForce for a missing hand, missing controller, or
            // failed read.
            try
            {
                BaseController c = hand == null ? null : hand.Controller;
                return c == null ? -1f : c._solvedGrip;
            }
            catch { return -1f; }
        }

        // nothing attached to this hand
        internal static bool HandEmpty(Hand hand)
        {
            // A null hand reads as not empty, so an emptyOnly search in PushingHandAt drops a
            // missing hand. An exception reads as empty.
            try { return hand != null && hand.m_CurrentAttachedGO == null; }
            catch { return true; }
        }

        internal static string AttachedName(Hand hand)
        {
            // Returns null for a missing hand, nothing attached, or a lookup that throws.
            try
            {
                GameObject go = hand == null ? null : hand.m_CurrentAttachedGO;
                return go == null ? null : go.name;
            }
            catch { return null; }
        }

        // the hand is holding a part of the gun's hierarchy that is not the seated magazine
        internal static bool HoldsGunPart(Hand hand, Rigidbody gunRb, Magazine seated)
        {
            try
            {
                GameObject go = hand == null ? null : hand.m_CurrentAttachedGO;
                // Example: a hand on the slide of the gun owning gunRb returns true, and a hand on
                // the seated magazine under that gun returns false. With seated null, any part of
                // the gun counts.
                if (go == null || gunRb == null) return false;
                Transform t = go.transform;
                if (!t.IsChildOf(gunRb.transform)) return false;             // a different gun
                return seated == null || !t.IsChildOf(seated.transform);     // the seated magazine itself
            }
            catch { return false; }
        }

        // the controller's transform, or null
        internal static Transform ControllerOf(Hand hand)
        {
            try
            {
                BaseController c = hand == null ? null : hand.Controller;
                return c == null ? null : c.transform;
            }
            catch { return null; }
        }

        // a provisional hold: a joint from the hand rigidbody to the gun rigidbody with every axis
        // locked, breaking past HoldBreakForce/HoldBreakTorque.
        internal static ConfigurableJoint MakeHold(Rigidbody handRb, Rigidbody gunRb)
        {
            // The joint is added to the hand's GameObject with the gun as connected body. Anchors
            // are not set here.
            if (handRb == null || gunRb == null) return null;
            ConfigurableJoint j = null;
            try
            {
                j = handRb.gameObject.AddComponent<ConfigurableJoint>();
                j.connectedBody = gunRb;
                // With all six axes locked, the joint is a rigid weld until the break limits are
                // exceeded.
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Locked;
                // enableCollision false stops the hand and gun bodies from colliding with each
                // other through this joint.
                j.enableCollision = false;
                j.enablePreprocessing = false;
                j.breakForce = HoldBreakForce;
                j.breakTorque = HoldBreakTorque;
                // left on, this would reset the connected anchor to the other body's CURRENT
                // position - which includes the mag's own overlap push, so the hold springs apart
                // the moment it takes the hold
                j.autoConfigureConnectedAnchor = false;
                return j;
            }
            catch
            {
                try { if (j != null) UnityEngine.Object.Destroy(j); } catch { }
                return null;
            }
        }

        internal static void DestroyHold(ConfigurableJoint j)
        {
            try
            {
                if (j == null) return;
                // inside a rail tick the joint goes at once; elsewhere it is destroyed at the end
                // of the frame
                if (Rails.InTick) UnityEngine.Object.DestroyImmediate(j);
                else UnityEngine.Object.Destroy(j);
            }
            catch { }
        }

        // grab a free magazine with this empty hand through the mag's own grip: hover begin, then
        // OnGrabConfirm(hand, true). Returns whether this hand now holds the mag.
        internal static bool ForceGrab(Magazine mag, InteractableHost host, Hand hand)
        {
            // Refuses before touching the host when an argument is missing, when the hand already
            // holds something, or when the magazine is inserted or its state cannot be read.
            if (mag == null || host == null || hand == null) return false;
            if (!HandEmpty(hand)) return false;                    // a seat chain rode in and grabbed it
            // a mag that is already seated is not this hand's to take
            try { if (mag.isMagazineInserted) return false; } catch { return false; }
            // Records that this call switched interaction on, so only this call switches it back
            // off, and only when the grab failed.
            bool reEnabled = false;
            bool granted;
            try
            {
                // calls into a host with interaction disabled do nothing, so switch it on first
                // (and off again below if the grab did not take)
                if (host.IsInteractionDisabled)
                {
                    host.EnableInteraction();
                    reEnabled = true;
                }
                Grip grip = mag.grip;
                if (grip != null)
                {
                    // Each step has its own try, so a failing hover still lets the confirm run.
                    try { grip.OnHandHoverBegin(hand, true); } catch { }
                    try { grip.OnGrabConfirm(hand, true); } catch { }

                    // end the hover blend right after the confirm, as the other grab paths do
                    EndHoverBlend(hand);
                }
            }
            catch { }
            // Success is judged by whether the host now reports this hand in either slot, not by
            // whether the calls above returned normally.
            granted = HostHeldBy(host, hand.Pointer);
            if (!granted && reEnabled)
            {
                try { host.DisableInteraction(); } catch { }
            }
            return granted;
        }

        // end the hand skeleton's grip hover blend
        internal static void EndHoverBlend(Hand hand)
        {
            try
            {
                // A null hand or a missing skeleton does nothing.
                SkeletonHand sk = hand == null ? null : hand.Skeleton;
                if (sk != null) sk.OnGripHoverEnd();
            }
            catch { }
        }

        // true when this hand's attached object is this grip's GameObject
        internal static bool HandOnGrip(Hand hand, Grip grip)
        {
            try
            {
                if (hand == null || grip == null) return false;
                GameObject go = hand.m_CurrentAttachedGO;
                // Compares the attached GameObject's pointer with the grip's own GameObject, so a
                // hand attached to a child of the grip does not match.
                return go != null && go.Pointer == grip.gameObject.Pointer;
            }
            catch { return false; }
        }

        // true when the hand's own joint connects to the gun rigidbody with all linear axes
        // locked and no temp joint is present
        internal static bool ProxyJointOk(Hand hand, Rigidbody gunRb)
        {
            try
            {
                ConfigurableJoint j = hand.joint;
                // Fails when the hand has any tempJoint, when its joint connects to another body,
                // or when any linear axis is not Locked. Angular axes are not checked.
                if (j == null || hand.tempJoint != null || gunRb == null) return false;
                Rigidbody cb = j.connectedBody;
                return cb != null && cb.Pointer == gunRb.Pointer
                    && j.xMotion == ConfigurableJointMotion.Locked
                    && j.yMotion == ConfigurableJointMotion.Locked
                    && j.zMotion == ConfigurableJointMotion.Locked;
            }
            catch { return false; }
        }

        // the proxy-based hold: move the proxy grip to the mag's CURRENT world pose and grab it for
        // real. Decides from actual results, appends a one-line account for the report.
        internal static bool ProxyGrab(Hand hand, Grip proxy, Magazine mag, AmmoPlug plug,
            Rigidbody gunRb, out string report)
        {
            // Steps, in order: read the magazine grip's target pose; clear old joints and stale
            // proxy coroutines; place the proxy target on that pose and confirm the grab; measure
            // the result; and undo everything if it did not hold. Each step adds a space-separated
            // note to the report.
            System.Text.StringBuilder n = new System.Text.StringBuilder();
            Vector3 twP; Quaternion twR;
            // Without the magazine's target pose there is nothing to aim the proxy at, so this
            // fails before the hand is changed at all.
            try { twP = mag.grip.targetTransform.position; twR = mag.grip.targetTransform.rotation; }
            catch { report = " (no mag target)"; return false; }
            // sweep the seated magazine's stale joints off this hand first
            int dropped = DropDoomedMagJoints(hand, mag);
            // The count of dropped joints only feeds the report.
            if (dropped > 0) n.Append($" old-joints-dropped={dropped}");
            // and cancel any half-finished coroutines left on the proxy's state for this hand
            try
            {
                HandToGripState gs = proxy.GetHandState(hand);
                var cos = gs == null ? null : gs.coroutines;
                if (cos != null && cos.Count > 0) { cos.Clear(); n.Append(" stale-snatch-cleared"); }
            }
            catch { }

            // the suppression counter before the grab: a rise means the pull-out was suppressed
            int suppBefore = Hooks.ProxyGrabsSuppressed;
            try
            {
                EndHoverBlend(hand);
                // The proxy becomes the hand's hover receiver and the far hover is cleared before
                // the confirm, matching the sequence VanillaGrab uses.
                hand.HoveringReceiver = proxy;
                hand.farHoveringReciever = null;
                proxy.SetTargetInWorld(hand, twP, twR);
                proxy.OnGrabConfirm(hand, true);
            }
            catch (Exception e) { n.Append(" grab-threw: " + e.Message); }

            // First proof: the hand's attached object is the proxy grip itself.
            bool on = HandOnGrip(hand, proxy);
            // Second proof: a
            // healthy hold is "real proxy grab" + "hand joint on the gun" in the same settle
            bool proxyJoint = on && ProxyJointOk(hand, gunRb);
            float tgt = -1f;
            // tgt is how far the proxy's target for this hand ended up from the magazine pose. It
            // stays -1 when unreadable, which fails the holding test below.
            try { tgt = Vector3.Distance(proxy.GetTargetInWorld(hand).position, twP); } catch { }
            float gap = -1f;
            try
            {
                ConfigurableJoint jj = hand.joint;
                // gap is the world distance between the hand joint's own anchor and its connected
                // anchor on the gun. It only appears in the report and is -1 with no joint or no
                // gun body.
                if (jj != null && gunRb != null)
                    gap = Vector3.Distance(jj.transform.TransformPoint(jj.anchor),
                                           gunRb.transform.TransformPoint(jj.connectedAnchor));
            }
            catch { }
            bool suppressed = Hooks.ProxyGrabsSuppressed > suppBefore;

            // did the game's own mag pull-out start this settle? If so, stop it and flag it.
            bool ownPullOut = false;
            try { ownPullOut = plug._isExitTransition; } catch { }
            if (ownPullOut)
            {
                // Clearing the flag stops the exit transition. ProxySuppressBroken records that
                // the suppression path did not catch it.
                try { plug._isExitTransition = false; } catch { }
                Hooks.ProxySuppressBroken = true;
                L.W("keep hand: the game's mag pull-out was not suppressed; stopped it by hand. Later keeps hold without the grip pose.");
            }
            // Example: attached, joint on the gun, and a target error of 0.004 (4 mm) counts as
            // holding. An error of 0.006, or -1 from an unreadable target, does not.
            bool holding = on && proxyJoint && tgt >= 0f && tgt < 0.005f;
            n.Append($" | attached={on} joint={(hand.joint == null ? "none" : JointInfo(hand.joint))} " +
                     $"on-gun={proxyJoint} target-err={tgt * 1000f:F1}mm gap={gap * 1000f:F0}mm " +
                     $"pull-out-suppressed={suppressed} pull-out-started={ownPullOut}");

            if (!holding)
            {
                // the grab did not stick: detach or drop the hover, then put the hand back as it was
                if (HandOnGrip(hand, proxy))
                { try { proxy.ForceDetach(hand); } catch { } }
                else
                {
                    try { HandReciever hr = hand.HoveringReceiver; if (hr != null && hr.Pointer == proxy.Pointer) hand.HoveringReceiver = null; }
                    catch { }
                }
                // A leftover temp joint is detached and the lower-arm body's collisions are
                // switched back on, so the failed attempt leaves no joint or collision change on
                // the hand.
                try { if (hand.tempJoint != null) hand.DetachJoint(true, null); } catch { }
                EndHoverBlend(hand);
                try
                { Rigidbody lower = hand.physHand._lowerArmRb; if (lower != null && !lower.detectCollisions) lower.detectCollisions = true; }
                catch { }
                // The note records whether the undo actually left the hand empty.
                n.Append(" -> taken back off, hand empty=" + HandEmpty(hand));
            }
            report = n.ToString();
            return holding;
        }

        // drop the hand's joints that tie it to this mag's body; returns how many went
        internal static int DropDoomedMagJoints(Hand hand, Magazine mag)
        {
            int n = 0;
            try
            {
                Rigidbody rb = mag.GetComponent<Rigidbody>();
                ConfigurableJoint[] js = hand.GetComponents<ConfigurableJoint>();
                for (int i = 0; rb != null && i < js.Length; i++)
                {
                    Rigidbody cb = js[i].connectedBody;
                    if (cb == null || cb.Pointer != rb.Pointer) continue;
                    if (hand.joint != null && hand.joint.Pointer == js[i].Pointer) hand.joint = null;
                    UnityEngine.Object.Destroy(js[i]);
                    n++;
                }
            }
            catch { }
            return n;
        }

        // make every hand on the mag's grips let go, except the given one; returns how many did
        internal static int LetGoOf(Magazine mag, nint except)
        {
            int n = 0;
            if (mag == null) return 0;
            Il2CppArrayBase<Grip> grips = mag.GetComponentsInChildren<Grip>(true);
            for (int i = 0; grips != null && i < grips.Length; i++)
            {
                Hand h = null;
                try { h = grips[i].GetHand(); } catch { }
                if (h == null || h.Pointer == except) continue;
                try { grips[i].ForceDetach(h); n++; } catch { }
            }
            return n;
        }

        // a local hand other than the given one is on this grip
        internal static bool OtherHandOn(Grip grip, nint hand)
        {
            Hand l = Player.LeftHand, r = Player.RightHand;
            return (l != null && l.Pointer != hand && HandOnGrip(l, grip)) || (r != null && r.Pointer != hand && HandOnGrip(r, grip));
        }

        // the mag grip's target for this hand follows the mag's own grip as the mag rides out
        internal static void RideProxyTarget(Hand hand, Grip proxy, Magazine mag, Rigidbody gunRb)
        {
            try
            {
                Transform t = mag.grip.targetTransform;
                proxy.SetTargetInWorld(hand, t.position, t.rotation);
            }
            catch { }
        }

        // lock the kept hand in place on the gun: its joint's angular axes locked, the values
        // before saved for ReleaseLock
        internal static void HoldLock(Well w, Hand hand, InteractableHost host, Rigidbody gunRb, float now)
        {
            nint p = PtrOf(hand);
            if (p == IntPtr.Zero || LockOf(p) != null) return;
            HandLock lk = new HandLock { Hand = p, W = w };
            try
            {
                ConfigurableJoint j = hand.joint;
                if (j != null)
                {
                    lk.Joint = j; lk.JointPtr = j.Pointer; lk.JointSeenAt = now;
                    lk.AX = j.angularXMotion; lk.AY = j.angularYMotion; lk.AZ = j.angularZMotion;
                    j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Locked;
                    lk.JointLocked = true;
                }
            }
            catch { }
            // the rig's virtual-controller weights: the kept hand stops following its controller
            lk.Role = 0;
            try { Want(lk, hand.manager.virtualController.settings, lk.Role); } catch { }
            _locks.Add(lk);
            if (L.Tracing && w != null) L.T($"LOCK     '{Names.Of(w.Socket)}' hand locked in place");
        }

        // hover the given grip with this empty hand and grab it
        internal static bool VanillaGrab(Hand hand, Grip grip)
        {
            // The same hover-then-confirm sequence as ProxyGrab, but with no target pose, cleanup
            // or report. Success is judged afterward by HandOnGrip.
            if (hand == null || grip == null || !HandEmpty(hand)) return false;
            try
            {
                EndHoverBlend(hand);
                hand.HoveringReceiver = grip;
                hand.farHoveringReciever = null;
                grip.OnGrabConfirm(hand, true);
            }
            catch { }
            return HandOnGrip(hand, grip);
        }

        // a joint's motions as text, linear then angular: L = locked, l = limited, F = free,
        // e.g. "LLL/LLL" = every axis locked
        private static char M(ConfigurableJointMotion m)
        {
            // Any motion other than Locked or Limited prints as F.
            switch (m) { case ConfigurableJointMotion.Locked: return 'L'; case ConfigurableJointMotion.Limited: return 'l'; default: return 'F'; }
        }
        internal static string JointInfo(ConfigurableJoint j)
        {
            try
            {
                // Example: linear axes locked, angular X limited, and angular Y and Z free gives
                // "LLL/lFF". Any exception gives "?".
                return $"{M(j.xMotion)}{M(j.yMotion)}{M(j.zMotion)}/" +
                       $"{M(j.angularXMotion)}{M(j.angularYMotion)}{M(j.angularZMotion)}";
            }
            catch { return "?"; }
        }

        internal static int LockedCount { get { return _locks.Count; } }

        internal static bool IsLockedHand(nint hand)
        {
            // Matches by native hand pointer, the same key LockOf uses.
            for (int i = 0; i < _locks.Count; i++) if (_locks[i].Hand == hand) return true;
            return false;
        }

        private static HandLock LockOf(nint hand)
        {
            for (int i = 0; i < _locks.Count; i++) if (_locks[i].Hand == hand) return _locks[i];
            return null;
        }

        // VC axis weights are shared across the whole rig, so the values saved for a settings
        // object are taken over from another lock that already saved them - restoring the first
        // one to join would otherwise hand a still-locked hand a "neutral" weight.
        private static void Want(HandLock lk, VirtualControllerSettings s, int role)
        {
            // Settings objects are keyed by native pointer. A null settings object, or a pointer
            // that is zero or unreadable, leaves everything untouched.
            if (s == null) return;
            nint p;
            try { p = s.Pointer; } catch { return; }
            if (p == IntPtr.Zero) return;

            SavedVc entry = null;
            // A lock saves a given settings object only once, so repeated Want calls keep the
            // first snapshot instead of overwriting it with values already forced below.
            for (int i = 0; i < lk.Saved.Count; i++)
                if (lk.Saved[i].Ptr == p) { entry = lk.Saved[i]; break; }
            if (entry == null)
            {
                SavedVc donor = null;
                // Example: the left lock saves a look weight of 0.8 and sets it to 0. When the
                // right lock joins on the same settings object, it copies 0.8 from the left lock's
                // entry instead of reading the live 0.
                for (int i = 0; i < _locks.Count && donor == null; i++)
                {
                    if (_locks[i] == lk) continue;
                    for (int j = 0; j < _locks[i].Saved.Count; j++)
                        if (_locks[i].Saved[j].Ptr == p) { donor = _locks[i].Saved[j]; break; }
                }
                try
                {
                    entry = donor == null
                        ? new SavedVc { S = s, Ptr = p,
                            Look = s.lookRotationWeight, Twist = s.handTwistWeight, Swing = s.handSwingWeight,
                            Pos = s.positionWeight, SwingLim = s.jointSwingLimit, TwistLim = s.jointTwistLimit }
                        : new SavedVc { S = s, Ptr = p,
                            Look = donor.Look, Twist = donor.Twist, Swing = donor.Swing,
                            Pos = donor.Pos, SwingLim = donor.SwingLim, TwistLim = donor.TwistLim };
                }
                catch { return; }
                lk.Saved.Add(entry);
            }

            // Role 1 sets swing, twist and position weights to 1, and any other role sets them to
            // 0. Look rotation weight is forced to 0 for every role.
            float want = role == 1 ? 1f : 0f;
            try
            {
                // Each write is guarded by an inequality, so values already at the target are not
                // written again on repeated calls.
                if (s.lookRotationWeight != 0f) s.lookRotationWeight = 0f;
                if (s.handSwingWeight != want) s.handSwingWeight = want;
                if (s.handTwistWeight != want) s.handTwistWeight = want;
                if (s.positionWeight != want) s.positionWeight = want;
                // the spring is on: let the hand rotate wherever it points - swing/twist limits
                // only fight it. Colliders keep blocking real direction changes.
                if (s.jointSwingLimit != 0f) s.jointSwingLimit = 0f;
                if (s.jointTwistLimit != 0f) s.jointTwistLimit = 0f;
            }
            catch { }
        }

        private static void RestoreVc(HandLock lk)
        {
            // An entry is skipped while another lock still holds a snapshot of the same settings
            // pointer, and that lock writes it back when it ends. Example: both hands lock one
            // shared settings object; the left releases and writes nothing; the right releases
            // later and restores the saved values.
            for (int i = 0; i < lk.Saved.Count; i++)
            {
                SavedVc e = lk.Saved[i];
                bool stillNeeded = false;
                for (int j = 0; j < _locks.Count && !stillNeeded; j++)
                {
                    if (_locks[j] == lk) continue;
                    for (int k = 0; k < _locks[j].Saved.Count; k++)
                        if (_locks[j].Saved[k].Ptr == e.Ptr) { stillNeeded = true; break; }
                }
                if (stillNeeded) continue;
                try
                {
                    VirtualControllerSettings s = e.S;
                    if (s == null) continue;
                    s.lookRotationWeight = e.Look;
                    s.handTwistWeight = e.Twist; s.handSwingWeight = e.Swing;
                    s.positionWeight = e.Pos; s.jointSwingLimit = e.SwingLim; s.jointTwistLimit = e.TwistLim;
                }
                catch { }
            }
            // Cleared whether or not each value was written back, so a released lock keeps no
            // settings references.
            lk.Saved.Clear();
        }

        private static void ReleaseLock(HandLock lk, string why)
        {
            if (lk == null) return;
            // The lock leaves the list before anything is restored. Its hand is found among the
            // local hands by pointer, so a pointer that matches neither local hand gets no joint
            // restore.
            _locks.Remove(lk);
            RestoreVc(lk);
            try
            {
                Hand h = LocalHandByPtr(lk.Hand);
                ConfigurableJoint hj = h == null ? null : h.joint;
                // only untune the hand's joint if it is still the one this lock tuned
                if (lk.JointLocked && hj != null && hj.Pointer == lk.JointPtr)
                { hj.angularXMotion = lk.AX; hj.angularYMotion = lk.AY; hj.angularZMotion = lk.AZ; }
            }
            catch { }
            if (L.Tracing && lk.W != null) L.T($"LOCK-END '{Names.Of(lk.W.Socket)}' ({why})");
        }

        // release the lock for one hand (only if it belongs to the given well, when one is given)
        internal static void ReleaseLock(Well w, nint hand, string why)
        {
            // A zero hand does nothing. A null well releases the hand's lock whichever well it
            // belongs to.
            if (hand == IntPtr.Zero) return;
            HandLock lk = LockOf(hand);
            if (lk != null && (w == null || lk.W == w)) ReleaseLock(lk, why);
        }

        internal static void ReleaseLocksOf(Well w, string why)
        {
            // Walks backwards, and the i < Count test re-checks the index after each release
            // removes an entry.
            for (int i = _locks.Count - 1; i >= 0; i--)
                if (i < _locks.Count && _locks[i].W == w) ReleaseLock(_locks[i], why);
        }

        // restore every hand and shell to native control (mod disabled, or runaway guard)
        internal static void ReleaseAllLocks(string why)
        {
            // Same backward walk as ReleaseLocksOf, but with no well filter.
            for (int i = _locks.Count - 1; i >= 0; i--)
                if (i < _locks.Count) ReleaseLock(_locks[i], why);
        }

        // =================== magazine takeback machinery ===================

        // the gun part this hand is holding (its attached object inside the gun rigidbody's
        // hierarchy), or zero
        internal static nint GunGripOf(Hand hand, Rigidbody gunRb)
        {
            // Returns the attached object's native pointer rather than a wrapper, so it can be
            // compared later through AttachedTo.
            try
            {
                GameObject go = hand == null ? null : hand.m_CurrentAttachedGO;
                if (go == null || gunRb == null) return IntPtr.Zero;
                return go.transform.IsChildOf(gunRb.transform) ? go.Pointer : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }
        internal static bool AttachedTo(Hand hand, nint go)
        {
            // A zero pointer never matches, so a GunGripOf miss is never taken for a hold.
            if (hand == null || go == IntPtr.Zero) return false;
            try { GameObject g = hand.m_CurrentAttachedGO; return g != null && g.Pointer == go; }
            catch { return false; }
        }

        // switch off the body of the hand holding this plug's magazine while it rides, and
        // remember the hand and its bodies on the rail
        internal static void CollectMagHand(Rail rail, AmmoPlug plug)
        {
            // Only the hand's own rigidbody is collected, from the rb field or else the component
            // on the hand. MagHandPtr is set even when no body is found, and HandRbs then gets an
            // empty list.
            try
            {
                Hand mHand = HandOf(plug);                         // the magazine's own hand - never our slide hand
                if (mHand == null) return;
                rail.MagHandPtr = mHand.Pointer;
                var rbs = new List<Rigidbody>();
                Rigidbody rb = null;
                try { rb = mHand.rb; } catch { }
                if (rb == null) { try { rb = mHand.GetComponent<Rigidbody>(); } catch { } }
                if (rb != null) rbs.Add(rb);
                // BodyOff records each body in _offByUs, which is how Heal later knows to switch
                // it back on.
                foreach (Rigidbody h in rbs) BodyOff(h);

                rail.HandRbs = rbs;
                // _loggedHandBodies is never reset here, so the body names are gathered only once
                // across all rails.
                if (L.Tracing && !_loggedHandBodies)
                {
                    _loggedHandBodies = true;
                    var names = new List<string>();
                    foreach (Rigidbody r in rbs) { try { names.Add(r.name); } catch { } }
                    L.T("mag-hand bodies switched off while riding: " + string.Join(", ", names));
                }
            }
            catch { }
        }

        // switch one of the hand pack's bodies off ourselves, and remember that we did
        internal static void BodyOff(Rigidbody rb)
        {
            try
            {
                if (rb == null) return;
                // Removing the pointer from _handBack cancels a pending quiet restore, so a body
                // switched off again after Unkeep is counted normally by Heal.
                rb.detectCollisions = false;
                _offByUs[rb.Pointer] = rb;
                _handBack.Remove(rb.Pointer);
            }
            catch { }
        }

        // switch one of the hand pack's bodies back on and forget we ever did
        internal static void BodyOn(Rigidbody rb)
        {
            try
            {
                if (rb == null) return;
                // Leaves _kept and _handBack alone. A stale _handBack pointer is cleared by Heal
                // once _offByUs is empty.
                rb.detectCollisions = true;
                _offByUs.Remove(rb.Pointer);
            }
            catch { }
        }

        // keep a body OFF while a normal hold is in effect: the heal pass stays out of its way.
        // Manual restores (RestoreHandBodies) skip it too.
        internal static void Keep(Rigidbody rb)
        {
            if (rb == null) return;
            // Recorded in _kept before BodyOff, so one call both switches the body off and pins
            // it. If reading the pointer throws, nothing changes.
            try { _kept[rb.Pointer] = rb; }
            catch { return; }
            BodyOff(rb);
        }

        // leave the body alone from now on: restore it at once, or let the next Heal pass do it.
        internal static void Unkeep(Rigidbody rb, bool restoreNow)
        {
            if (rb == null) return;
            try { _kept.Remove(rb.Pointer); } catch { }
            // With restoreNow, the body is switched on and dropped from _offByUs at once, without
            // checking whether a rail still lists it. Otherwise the next Heal pass restores it
            // quietly unless a rail still needs it.
            if (restoreNow) { BodyOn(rb); return; }
            try { _handBack.Add(rb.Pointer); } catch { } // owner let go: heal next pass
        }

        private static bool IsKept(Rigidbody rb)
        {
            try { return rb != null && _kept.ContainsKey(rb.Pointer); }
            catch { return false; }
        }

        // restore bodies we switched off that no rail uses and nothing keeps any more.
        // This runs at 2 Hz, not per frame.
        internal static void Heal(float dt)
        {
            // With nothing switched off, any leftover _handBack pointers are dropped and the timer
            // does not advance.
            if (_offByUs.Count == 0)
            {
                if (_handBack.Count > 0) _handBack.Clear();
                return;
            }
            _healAccum += dt;
            // Example: at dt 0.2 per call, the third call reaches 0.6 and runs a pass. The timer
            // then restarts from zero, discarding the 0.1 excess.
            if (_healAccum < 0.5f) return;
            _healAccum = 0f;
            _need.Clear();
            Rails.AddBodiesInUse(_need);
            // kept bodies count as in use for this pass
            foreach (nint k in _kept.Keys) _need.Add(k);
            // phase 1: collect, so removing during the scan cannot skip entries
            _healList.Clear();
            foreach (KeyValuePair<nint, Rigidbody> kv in _offByUs)
                if (!_need.Contains(kv.Key)) _healList.Add(kv.Key);
            if (_healList.Count == 0) return;
            int n = 0;
            for (int i = 0; i < _healList.Count; i++)
            {
                Rigidbody rb;
                nint ptr = _healList[i];
                // TryGetValue skips entries that have already vanished. Each body is forgotten
                // even if it is already on or has been destroyed.
                if (!_offByUs.TryGetValue(ptr, out rb)) continue;
                _offByUs.Remove(ptr);
                bool hadHand = _handBack.Remove(ptr);   // the owner let go of it (Unkeep)
                try
                {
                    // Only bodies still off are switched on. n counts those, except bodies whose
                    // owner let go through Unkeep.
                    if (rb != null && !rb.detectCollisions)
                    {
                        rb.detectCollisions = true;
                        if (!hadHand) n++;              // released bodies stay quiet
                    }
                }
                catch { }
            }
            _healList.Clear();
            if (n > 0) L.M($"restored collision on {n} hand part(s) that a finished slide had left off");
        }

        // switch the rail's hand bodies off again while the magazine still rides
        internal static void ReapplyMagHand(Rail rail)
        {
            // Skipped once the rail marks its hands freed. Each BodyOff re-records its body, so a
            // body switched back on elsewhere mid-ride is switched off again.
            if (rail == null || rail.HandsFreed) return;
            if (rail.HandRbs != null) for (int i = 0; i < rail.HandRbs.Count; i++) BodyOff(rail.HandRbs[i]);
        }

        // on a true release only: put the rail's hand bodies back on.
        // Kept bodies are skipped - a keep hold can outlive the rail.
        internal static void RestoreHandBodies(Rail rail)
        {
            try
            {
                // Switches each body on and drops it from _offByUs. A kept body stays off and
                // stays recorded.
                if (rail.HandRbs != null)
                    foreach (Rigidbody b in rail.HandRbs)
                        if (!IsKept(b)) BodyOn(b);
            }
            catch { }
        }

        // a mag must never shove the gun: toggle collisions between the mag's colliders and the
        // gun's and gun hand's colliders.
        internal static void SetMagGunIgnores(Rail rail, bool ignore)
        {
            // Magazine colliders are paired with both the gun's and the gun hand's colliders. Gun
            // and gun hand are never paired with each other here.
            if (rail == null) return;
            Pairs(rail.MagCols, rail.GunCols, ignore);
            Pairs(rail.MagCols, rail.GunHandCols, ignore);
        }

        // Every Unity physics call throws once a collider is destroyed, and a destroyed object's
        // wrapper is often still alive. So filter on enabled and gameObject.activeInHierarchy
        // (they throw on a destroyed object) once per batch, then ignore only the live pairs.
        internal static void Pairs(Collider[] a, Collider[] b, bool ignore)
        {
            if (a == null || b == null) return;
            try
            {
                // Both sides are filtered first, and an empty magazine side returns early. The
                // finally block clears both buffers, so no collider wrappers stay referenced after
                // the batch.
                Live(a, _liveA);
                if (_liveA.Count == 0) return;
                Live(b, _liveB);
                for (int i = 0; i < _liveA.Count; i++)
                {
                    Collider x = _liveA[i];
                    // Example: 3 live magazine colliders and 10 live gun colliders make 30
                    // IgnoreCollision calls, each with its own try.
                    for (int j = 0; j < _liveB.Count; j++) { try { Physics.IgnoreCollision(x, _liveB[j], ignore); } catch { } }
                }
            }
            catch { } // truly last-resort: never let this throw through a sim step
            finally { _liveA.Clear(); _liveB.Clear(); }
        }

        // every property read on a possibly destroyed collider sits behind its own guard.
        private static readonly List<Collider> _liveA = new List<Collider>(32), _liveB = new List<Collider>(64);
        /// <summary>
        /// Clears and refills the caller's buffer. Disabled or inactive colliders are left out
        /// along with destroyed ones.
        /// </summary>
        private static void Live(Collider[] src, List<Collider> into)
        {
            into.Clear();
            for (int i = 0; i < src.Length; i++)
            {
                Collider c = src[i];
                if (c == null) continue;
                try { if (c.enabled && c.gameObject.activeInHierarchy) into.Add(c); }   // throws once destroyed
                catch { }
            }
        }

        // switch every body of both local hands back on and forget all bookkeeping; returns how
        // many bodies were off
        internal static int RestoreAllHands()
        {
            // Each hand is restored in its own try, so a failure on one does not stop the other.
            // The bookkeeping is cleared regardless, which also drops kept bodies and pending
            // quiet restores.
            int n = 0;
            try { n += RestoreHand(Player.LeftHand); } catch { }
            try { n += RestoreHand(Player.RightHand); } catch { }
            _offByUs.Clear();
            _kept.Clear();
            _handBack.Clear();
            return n;
        }

        // diagnostic: how many of the local hands' bodies are switched off
        internal static int CountOffHandBodies()
        {
            // The seen set makes a body reached by several routes (hand.rb, phys-hand fields,
            // child search) count only once.
            var seen = new HashSet<nint>();
            int n = 0;
            try { n += CountOff(Player.LeftHand, seen); } catch { }
            try { n += CountOff(Player.RightHand, seen); } catch { }
            return n;
        }

        private static int CountOff(Hand hand, HashSet<nint> seen)
        {
            if (hand == null) return 0;
            int c = 0;
            c += Off(hand.rb, seen);
            try
            {
                PhysHand p = hand.physHand;
                if (p != null) { c += Off(p.rbHand, seen); c += Off(p.rbUpper, seen); c += Off(p.rbLower, seen); }
            }
            catch { }
            try
            {
                Il2CppArrayBase<Rigidbody> rbs = hand.GetComponentsInChildren<Rigidbody>(true);
                if (rbs != null) for (int i = 0; i < rbs.Length; i++) c += Off(rbs[i], seen);
            }
            catch { }
            return c;
        }

        private static int Off(Rigidbody rb, HashSet<nint> seen)
        {
            // seen.Add runs before the collision test, so a body is marked seen even when it is
            // on, and a later route cannot count it again.
            try { return rb != null && seen.Add(rb.Pointer) && !rb.detectCollisions ? 1 : 0; }
            catch { return 0; }
        }

        private static int RestoreHand(Hand hand)
        {
            if (hand == null) return 0;
            int c = 0;
            // Unlike CountOff there is no seen set. A body reached twice is switched on the first
            // time and returns 0 the second, because Uncollide counts only bodies that were off.
            c += Uncollide(hand.rb);
            try
            {
                PhysHand p = hand.physHand;
                if (p != null)
                {
                    c += Uncollide(p.rbHand);
                    c += Uncollide(p.rbUpper);
                    c += Uncollide(p.rbLower);
                }
            }
            catch { }
            try
            {
                // restore the WHOLE rig, children included
                Il2CppArrayBase<Rigidbody> rbs = hand.GetComponentsInChildren<Rigidbody>(true);
                if (rbs != null) for (int i = 0; i < rbs.Length; i++) c += Uncollide(rbs[i]);
            }
            catch { }
            return c;
        }

        private static int Uncollide(Rigidbody rb)
        {
            try
            {
                if (rb == null || rb.detectCollisions) return 0;
                rb.detectCollisions = true;
                return 1;
            }
            catch { return 0; }
        }

        // a vibration tick on this hand's controller
        internal static void Rumble(Hand hand, float amplitude, float seconds)
        {
            // Amplitudes at or below 0.001 send nothing, and larger ones are clamped to 0..1; an
            // amplitude of 1.7, for example, sends 1.
            if (hand == null || amplitude <= 0.001f) return;
            try
            {
                if (hand.Controller == null) return;
                Haptor h = hand.Controller.haptor;
                if (h == null) return;
                h.SENDHAPTIC(0f, seconds, 160f, Mathf.Clamp01(amplitude));
            }
            catch { }
        }

        // one plain haptic tap on the hand holding the plug, for a catch (if enabled)
        internal static void Buzz(AmmoPlug plug, BuzzKind kind)
        {
            try
            {
                Hand h = HandOf(plug);
                if (h == null || h.Controller == null) return;
                Haptor b = h.Controller.haptor;
                if (b == null) return;
                // Only the Catch kind produces a tap. A CatchVibe preference that does not exist
                // counts as enabled.
                switch (kind)
                {
                    case BuzzKind.Catch:  if (Prefs.CatchVibe  == null || Prefs.CatchVibe.Value)  b.Haptic_Tap(); break;
                }
            }
            catch { }
        }

        // the grip click: one short tap on this hand (if enabled)
        internal static void ClickTap(Hand hand)
        {
            // A ClickVibe preference that does not exist counts as enabled. Only an existing one
            // set to false stops the click.
            if (hand == null || (Prefs.ClickVibe != null && !Prefs.ClickVibe.Value)) return;
            try
            {
                BaseController c = hand.Controller;
                Haptor h = c == null ? null : c.haptor;
                if (h == null) return;
                h.SENDHAPTIC(0f, ClickTime, 180f, ClickAmp);
            }
            catch { }
        }

        /// <summary>
        /// -1 marks no recorded hold, and RecentHold treats a negative time as nothing held.
        /// </summary>
        private static float _heldAtL = -1f, _heldAtR = -1f;

        // remember what each local hand holds, and when
        internal static void WatchHands(float now)
        {
            // Each hand is noted in its own try, so a failure on one side still records the other.
            try { NoteHeld(Player.LeftHand, ref _heldL, ref _heldAtL, now); } catch { }
            try { NoteHeld(Player.RightHand, ref _heldR, ref _heldAtR, now); } catch { }
        }

        private static void NoteHeld(Hand hand, ref GameObject held, ref float at, float now)
        {
            if (hand == null) return;
            GameObject g = hand.m_CurrentAttachedGO;
            if (g == null) return;                                      // between grips
            // The time advances only while something is attached. After a release, its age grows
            // until RecentHold's window excludes it.
            held = g;
            at = now;
        }

        // what this hand held within the window, or null (free hand / stale entry)
        internal static GameObject RecentHold(Hand hand, float now, float window)
        {
            if (hand == null) return null;
            try
            {
                // Example: with window 0.3, a hold last seen at 10.0 is returned at now 10.25 and
                // gives null at now 10.4. A hand that is neither local hand gives null.
                Hand lh = Player.LeftHand;
                if (lh != null && lh.Pointer == hand.Pointer)
                    return _heldAtL >= 0f && now - _heldAtL <= window ? _heldL : null;
                Hand rh = Player.RightHand;
                if (rh != null && rh.Pointer == hand.Pointer)
                    return _heldAtR >= 0f && now - _heldAtR <= window ? _heldR : null;
            }
            catch { }
            return null;
        }

        internal static void ForgetHeld() { _heldR = null; _heldL = null; _heldAtL = _heldAtR = -1f; }

        // nobody local is gripping this interactable but somebody else is. False for an
        // ungripped host, and false while no local hand is known.
        internal static bool HeldOnlyByOthers(InteractableHost host)
        {
            if (host == null) return false;
            // When neither local hand resolves, nothing can be ruled local, so the answer is
            // false.
            try { if (Player.LeftHand == null && Player.RightHand == null) return false; }
            catch { return false; }
            bool any = false;
            for (int i = 0; i < 2; i++)
            {
                Hand h = null;
                try { h = host.GetHand(i); } catch { }
                if (h == null) continue;
                // A local hand in either slot makes the result false at once, even with a remote
                // hand in the other slot. any stays false only when both slots are empty or throw.
                if (LocalHandByPtr(h.Pointer) != null) return false;
                any = true;
            }
            return any;
        }

        // state-machine trace: which phys state the game thinks the hand is in
        internal static string HandState(Hand hand)
        {
            try
            {
                // Any failure, such as a missing phys hand, returns "?".
                PhysHand.HandPhysState s = hand.physHand.handPhysState;
                return s.ToString();
            }
            catch { return "?"; }
        }

        // a hand's own rigidbody (falls back to the component on the hand)
        internal static Rigidbody BodyOf(Hand hand)
        {
            // Uses the same rb-field-then-component fallback as CollectMagHand.
            if (hand == null) return null;
            Rigidbody rb = null;
            try { rb = hand.rb; } catch { }
            if (rb == null) { try { rb = hand.GetComponent<Rigidbody>(); } catch { } }
            return rb;
        }

        // for every grip of the magazine that a hand holds: detach it, then hover and grab it
        // again with the same hand
        internal static bool ReSeat(Magazine mag)
        {
            // The step counter rises on every call, while Stats.Regrips counts only calls that
            // re-grabbed at least one grip.
            Rails.StepRegrips++;
            bool did = false;
            try
            {
                // Includes inactive child grips. A magazine held by two hands at different grips
                // gets each grip re-grabbed with its own hand.
                Il2CppArrayBase<Grip> gs = mag.GetComponentsInChildren<Grip>(true);
                if (gs == null) return false;
                for (int i = 0; i < gs.Length; i++)
                {
                    Grip g = gs[i];
                    if (g == null) continue;
                    Hand h = null;
                    try { h = g.GetHand(); } catch { }
                    if (h == null) continue;
                    // take the grip off first; if that fails, leave this grip alone
                    try { g.ForceDetach(h); } catch { continue; }
                    // then hover begin -> confirm
                    try { g.OnHandHoverBegin(h, true); } catch { }
                    try { g.OnGrabConfirm(h, true); } catch { }
                    // and end the hover blend, as the other grab paths do
                    EndHoverBlend(h);
                    did = true;
                }
            }
            catch { }
            if (did) Stats.Regrips++;
            return did;
        }

        // the non-trigger colliders of a transform tree, or null when unavailable
        internal static Collider[] SolidColliders(Transform root)
        {
            try
            {
                // Two passes, count then copy, size the array exactly, and the k < n bound keeps
                // the copy inside it. Example: 5 colliders of which 2 are triggers give an array
                // of 3; an all-trigger tree gives an empty array, not null.
                Il2CppArrayBase<Collider> all = root.GetComponentsInChildren<Collider>(true);
                if (all == null) return null;
                int n = 0;
                for (int i = 0; i < all.Length; i++)
                { Collider c = all[i]; if (c != null && !c.isTrigger) n++; }
                Collider[] col = new Collider[n];
                int k = 0;
                for (int i = 0; i < all.Length && k < n; i++)
                { Collider c = all[i]; if (c != null && !c.isTrigger) col[k++] = c; }
                return col;
            }
            catch { return null; }
        }

        // the hand that has this socket's gun in its trigger grip, by the gun's own word
        internal static Hand GunHand(Well w)
        {
            try
            {
                // Null when the socket has no gun, the gun has no trigger grip, or any lookup
                // throws.
                Gun gun = w.Socket.gun;
                if (gun == null || gun.triggerGrip == null) return null;
                return gun.triggerGrip.GetHand();
            }
            catch { return null; }
        }

        internal static nint PtrOf(Hand hand)
        {
            // Zero for a null hand or a read that throws.
            try { return hand == null ? IntPtr.Zero : hand.Pointer; } catch { return IntPtr.Zero; }
        }

        // solid colliders of an entire hand pack: the hand rig plus the phys hand's own colliders
        internal static Collider[] CollectHandColliders(Hand hand)
        {
            try
            {
                if (hand == null) return null;
                var list = new List<Collider>();
                // Rig colliders go in without a duplicate check. The four phys-hand colliders pass
                // through AddSolid, which skips any already listed from the rig.
                Collider[] col = SolidColliders(hand.transform);
                if (col != null) for (int i = 0; i < col.Length; i++) list.Add(col[i]);
                try
                {
                    PhysHand ph = hand.physHand;
                    if (ph != null)
                    {
                        AddSolid(list, ph.handCol);
                        AddSolid(list, ph.fingersCol);
                        AddSolid(list, ph.cUpper);
                        AddSolid(list, ph.cLower);
                    }
                }
                catch { }
                // A failure in the phys-hand part still returns the rig colliders gathered so far.
                return list.ToArray();
            }
            catch { return null; }
        }

        private static void AddSolid(List<Collider> into, Collider c)
        {
            try
            {
                if (c == null || c.isTrigger) return;
                // A linear duplicate check against everything already listed, rig colliders
                // included.
                for (int i = 0; i < into.Count; i++) if (into[i] == c) return;
                into.Add(c);
            }
            catch { }
        }

        // Is a hand closing in on the rail's magazine? A hand that holds the gun is ignored
        // entirely: it sits exactly where the magazine does while it rides.
        internal static bool PushingHandAt(Rail rail, Well w, float reach, out float dist, bool emptyOnly = false)
        {
            // dist stays at MaxValue when no hand could be measured.
            dist = float.MaxValue;
            InteractableHost gunHost = null;
            try { Gun g = w.Socket.gun; gunHost = g == null ? null : g.host; } catch { }
            float sqr = float.MaxValue;
            try
            {
                Hand l = Player.LeftHand;
                // emptyOnly drops hands holding anything. A null hand reads as not empty, so it is
                // dropped too.
                if (!emptyOnly || HandEmpty(l)) sqr = Mathf.Min(sqr, PushSqrDist(l, rail, gunHost));
            }
            catch { }
            try
            {
                Hand r = Player.RightHand;
                if (!emptyOnly || HandEmpty(r)) sqr = Mathf.Min(sqr, PushSqrDist(r, rail, gunHost));
            }
            catch { }
            // Both hands unmeasurable or ignored leaves sqr at MaxValue and returns false.
            // Example: squared distances of 0.0144 and 0.04 give a dist of 0.12, which is within a
            // reach of 0.15.
            if (sqr >= float.MaxValue) return false;
            dist = Mathf.Sqrt(sqr);
            return dist <= reach;
        }

        // is this host held by this hand?
        private static bool HoldsHost(InteractableHost host, Hand hand)
        {
            // Same two-slot check as HostHeldBy, but taking a Hand rather than a pointer. A slot
            // that throws is skipped.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Hand h = host.GetHand(i);
                    if (h != null && h.Pointer == hand.Pointer) return true;
                }
                catch { }
            }
            return false;
        }

        private static float PushSqrDist(Hand hand, Rail rail, InteractableHost gunHost)
        {
            if (hand == null) return float.MaxValue;
            if (gunHost != null && HoldsHost(gunHost, hand)) return float.MaxValue; // gun hand: ignored while the mag rides
            // Measures from the palm transform when it exists, otherwise from the hand's own
            // position.
            Transform palm = hand.palmPositionTransform;
            Vector3 p = palm != null ? palm.position : hand.transform.position;
            float best = float.MaxValue;
            Collider[] cols = rail.MagCols;
            if (cols != null)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null) continue;
                    try
                    {
                        if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                        // Bounds.SqrDistance is zero anywhere inside a collider's bounds box, so a
                        // palm inside the magazine's box reads as distance 0.
                        float d = c.bounds.SqrDistance(p);
                        if (d < best) best = d;
                    }
                    catch { }   // already-destroyed pointers
                }
            }
            // no live collider to measure: fall back to the mag's own anchor, less 5 cm
            if (best >= float.MaxValue && rail.MagT != null)
            {
                // Example: a palm 0.08 from the magazine anchor measures 0.03, which squares to
                // 0.0009. Anything within 0.05 clamps to 0.
                float d = Mathf.Max(0f, (p - rail.MagT.position).magnitude - 0.05f);
                best = d * d;
            }
            return best;
        }
    }
}
