/*
 * Holds off the catch briefly for mags that were force-pulled into a hand. A pull time is kept per
 * plug instance id. When that plug attaches to a hand within 1.5 s of the pull, OnAttach moves it
 * to a landing record, and JustLanded answers true for 0.35 s after the landing. Scan runs each
 * hand's check against that hand's own cache. Reset clears all records and both caches.
 */
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;
using BoneLib;

namespace MagSlide
{
    /// <summary>
    /// Mags that were force-pulled into a hand rather than taken out of a well.
    /// When such a mag lands in a hand within the flight window, the catch is
    /// held off for it for a short moment.
    /// </summary>
    internal static partial class ForcePulls
    {
        const float FlightWindow = 1.5f;
        /// <summary>
        /// LandGrace bounds both JustLanded's answer and the age that pruning keeps.
        /// </summary>
        const float LandGrace = 0.35f;

        static readonly System.Collections.Generic.Dictionary<int, float> _pulledAt = new System.Collections.Generic.Dictionary<int, float>();
        // When a pulled mag landed in a hand, by its plug's instance id.
        static readonly System.Collections.Generic.Dictionary<int, float> _landedAt = new System.Collections.Generic.Dictionary<int, float>();

        /// <summary>Clears every pull, landing and cached hand.</summary>
        internal static void Reset()
        {
            _pulledAt.Clear();
            _landedAt.Clear();
            _left.Ptr = _right.Ptr = System.IntPtr.Zero;
            _left.Obj = _right.Obj = null;
            _left.Mag = _right.Mag = null;
        }

        static void Prune(System.Collections.Generic.Dictionary<int, float> d, float maxAge)
        {
            // Unscaled time keeps these windows in real seconds even while game time is slowed.
            float now = UnityEngine.Time.unscaledTime;
            var dead = new System.Collections.Generic.List<int>();
            // Keys are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var kv in d) if (now - kv.Value > maxAge) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) d.Remove(dead[i]);
        }

        /// <summary>Called when a plug attaches to a hand; marks a recently pulled mag as landed.</summary>
        internal static void OnAttach(AmmoPlug plug)
        {
            try
            {
                int id = plug.GetInstanceID();
                if (!_pulledAt.TryGetValue(id, out float at)) return;
                // The pull is consumed on the first attach, whether or not it lands in time.
                _pulledAt.Remove(id);
                float now = UnityEngine.Time.unscaledTime;
                if (now - at > FlightWindow) return;
                // Pruning runs only past 32 entries, keeping attach cheap while bounding the
                // table.
                if (_landedAt.Count > 32) Prune(_landedAt, LandGrace);
                _landedAt[id] = now;
                L.T("FORCE-PULL mag landed in hand; catch held off for a moment");
            }
            catch { }
        }

        /// <summary>True while a pulled mag landed in a hand less than the grace ago.</summary>
        internal static bool JustLanded(int plugId, float now)
        {
            if (_landedAt.Count == 0) return false;
            if (!_landedAt.TryGetValue(plugId, out float at)) return false;
            if (now - at < LandGrace) return true;
            // An expired entry is removed on lookup, so stale landings also shrink the table.
            _landedAt.Remove(plugId);
            return false;
        }

        // What was last seen for each hand.
        sealed class FarCache { public nint Ptr; public UnityEngine.Object Obj; public Magazine Mag; }
        static readonly FarCache _left = new FarCache(), _right = new FarCache();

        // A mag under the hand's far hover may be force-pulled: its pull time is refreshed while it
        // stays there, so OnAttach can tell its landing from a plain grab.
        static void Check(Hand hand, FarCache c)
        {
            HandReciever far = hand == null ? null : hand.farHoveringReciever;
            if (far == null) { c.Ptr = System.IntPtr.Zero; c.Obj = null; c.Mag = null; return; }
            if (far.Pointer != c.Ptr) { c.Ptr = far.Pointer; c.Obj = far; c.Mag = far.GetComponentInParent<Magazine>(); }
            AmmoPlug plug = c.Mag == null ? null : c.Mag.magazinePlug;
            if (plug == null) return;
            if (_pulledAt.Count > 32) Prune(_pulledAt, FlightWindow);
            _pulledAt[plug.GetInstanceID()] = UnityEngine.Time.unscaledTime;
        }

        internal static void Scan()
        {
            // Each hand is wrapped separately, so a failure on the left hand still lets the right
            // hand be checked.
            try { Check(Player.LeftHand, _left); } catch { }
            try { Check(Player.RightHand, _right); } catch { }
        }
    }
}
