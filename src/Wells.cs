/*
 * Keeps a registry of the ammo sockets the mod manages, keyed by Unity instance id, with one Well
 * record per socket that holds its original trigger size, its rail and hand state, and its armed
 * grabs. Sockets enter through Register, from spawn hooks, Wake or Sweep. They go to sleep while
 * pooled and wake when they are active again, and they leave on destroy, after repeated faults or
 * at a level change. Each exit path hands back the rail and the hold, and Sleep, NoteFault,
 * LeaveAlone and RestoreAll also restore any trigger the mod resized. Original radii are carried
 * across a level change. The same class runs the hand-keep state machine (TickKeep, KeepToEject,
 * EndKeep), gentle eject, the struggle fallback to the native catch, and the /diag report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;

namespace MagSlide
{
    internal static partial class Wells
    {
        //  The sockets we know, and what we have tucked away about each.

        private static readonly Dictionary<int, Well> _map = new();
        /// <summary>
        /// _snapshot starts empty and goes back to empty on a level change. _dirty is raised on
        /// every change to _map and on every sleep, wake or hold reset, so anything built from the
        /// map can tell that it must be rebuilt.
        /// </summary>
        private static Well[] _snapshot = Array.Empty<Well>();
        private static bool _dirty = true;

        //  Original trigger radius of sockets whose trigger we had changed when the level changed, by
        //  instance id. A socket registered again takes its original from here instead of reading back
        //  the radius we applied.

        private const float RetainMargin = 0.05f;

        /// <summary>
        /// Refilled in ClearForLevelChange and drained by Register: each entry is removed as soon
        /// as a socket with that id takes it. The map is cleared before every refill, so only the
        /// most recent level change's entries survive.
        /// </summary>
        private static readonly Dictionary<int, float> _carry = new();

        private const float CapturedMaxAge = 3f;
        private const float CapturedIdleClear = 0.4f;
        // rail carried the mag but no seat was reported for this long: fall back to the native catch.
        private const float StruggleLimit = 1.2f;
        // more live colliders than this under the gun's body: not treated as a gun
        private const int MaxLiveGunCols = 300;
        // how long the cached gun colliders are reused before they are resolved again
        private const float GunColsMaxAge = 8f;

        private const float LetGoAfterSeat = 1f;
        private const float LetGoAfterGrab = 0.5f;
        private const float KeepClickWindow = 0.5f;
        private const float KeepMinGrip = 0.25f;
        private const float KeepReleaseGrip = 0.15f;
        private const float KeepSlip = 0.2f;
        private const int FaultLimit = 12;
        private const float TrigSyncInterval = 2f;
        private const float AsleepPollInterval = 1f;

        /// <summary>
        /// These two flags are only reported by Diagnose. AsleepCount tracks how many records have
        /// Asleep set. Sleep raises it, Wake and Forget lower it without going below zero, and a
        /// level change zeroes it, so PollAsleep can skip all work when nothing is asleep.
        /// </summary>
        internal static bool AwakeProven;
        internal static bool PoolHookOk;
        internal static int AsleepCount;
        /// <summary>
        /// Frame time is added up here so the asleep poll runs about once a second instead of every
        /// frame.
        /// </summary>
        private static float _asleepPollAccum;
        internal static bool WantSweep;

        private const float RegrabReach = 0.25f;
        private const float RegrabPendingMax = 1f;
        private const float HandOffWindow = 0.25f;
        private const float LateKeepDelay = 0.35f;
        private const float LateKeepGiveUp = 1f;

        /// <summary>
        /// Mirrors whether _regrab has any entries. ArmRegrab and DisarmRegrab set it, and a level
        /// change or ClearHolds clears it.
        /// </summary>
        internal static bool RegrabWatching;
        private static float _nextRegrabLog;
        private static IntPtr _pullHand;
        private static IntPtr _pullMag;
        private static float _pullAt = -10f;
        private const float PullWindow = 0.75f;
        private static float _nextPullLog;
        private static float _nextKeepLog;
        private const float KeepEjectTimeout = 1.5f;
        private const float EjectNoClick = 0.75f;
        private static float _nextLetGoLog;

        internal static void MarkDirty() => _dirty = true;

        /// <summary>
        /// The known wells as an array, rebuilt from the map only after a change.
        /// </summary>
        internal static Well[] Snapshot()
        {
            if (_dirty) { _snapshot = new List<Well>(_map.Values).ToArray(); _dirty = false; }
            return _snapshot;
        }

        /// <summary>
        /// Runs act on every known well, one at a time.
        /// </summary>
        internal static void ForEachRecord(Action<Well> act)
        {
            if (act == null) return;
            // The values are copied first, so act may register, forget or drop wells without
            // breaking the enumeration.
            List<Well> work = new(_map.Values);
            for (int i = 0; i < work.Count; i++)
            {
                // An exception from act for one well is swallowed, so the remaining wells are
                // still visited.
                try { act(work[i]); } catch { }
            }
        }

        /// <summary>
        /// Lookup only, never registers. It returns null for a null socket, an unknown id, or when
        /// reading the instance id throws.
        /// </summary>
        internal static Well Get(AmmoSocket s)
        {
            if (s == null) return null;
            try { if (_map.TryGetValue(s.GetInstanceID(), out Well w)) return w; }
            catch { }
            return null;
        }

        /// <summary>
        /// Idempotent: a socket already in the map returns its existing record unchanged, so the
        /// first registration's via and trigger reading stand.
        /// </summary>
        internal static Well Register(AmmoSocket s, string via = "?")
        {
            if (s == null) return null;
            int id;
            try { id = s.GetInstanceID(); } catch { return null; }

            // The early return also means a second hook firing for the same socket never
            // overwrites the saved original radii.
            if (_map.TryGetValue(id, out Well existing)) return existing;

            // If either read throws, the field keeps its default, and later code such as
            // EngagedRadius works from that.
            Well w = new() { Socket = s, Id = id };
            try { w.OrigInfluence = s.influenceRadius; } catch { }
            try { w.OrigEndDistance = s.endDistance; } catch { }

            try
            {
                // The scan takes the first sphere collider that is a trigger and then stops, in
                // both branches, so further trigger spheres on the socket are never looked at.
                // Non-trigger spheres are skipped.
                Il2CppArrayBase<SphereCollider> cols = s.GetComponents<SphereCollider>();
                if (cols != null)
                {
                    for (int i = 0; i < cols.Length; i++)
                    {
                        SphereCollider c = cols[i];
                        if (c == null || !c.isTrigger) continue;
                        // A trigger with no size is taken as the gun having its own slide system: left alone.
                        if (c.radius < 0.005f) { w.ForeignSystem = true; break; }

                        w.Trigger = c;
                        w.OrigTriggerRadius = c.radius;

                        // we had changed this trigger before the level change: its real original was carried
                        if (_carry.TryGetValue(id, out float carried))
                        {
                            _carry.Remove(id);
                            w.OrigTriggerRadius = carried;
                            // A non-negative AppliedRadius marks the trigger as resized by us.
                            // That makes RestoreTrigger write the carried original back, and a
                            // later level change carry it again. Example: original 0.15, we had
                            // applied 0.06. After the reload the collider reads 0.06, so
                            // OrigTriggerRadius becomes 0.15 and AppliedRadius 0.06.
                            w.AppliedRadius = c.radius;
                            w.AppliedOn = c.enabled;
                        }
                        // Only the first trigger found is used, whether or not a carried value
                        // applied.
                        break;
                    }
                }
            }
            catch { }

            // Stored even without a trigger, or with a zero-size one, so Get finds it and later
            // hooks do not register it again.
            _map[id] = w;
            _dirty = true;
            try { Builtins.Prime(w); } catch { }

            // The trace line is built only when tracing is on, so the string work is skipped
            // otherwise.
            if (L.Tracing)
                L.T($"WELL+    '{Names.Of(s)}' found via {via}"
                    + (w.Trigger != null
                        ? $", trigger r={w.OrigTriggerRadius:F3}"
                        : w.ForeignSystem ? ", zero-size trigger: the gun has its own slide system, left alone" : ", NO trigger"));

            return w;
        }

        //  Asleep: the socket's object was pooled away. Release its rail, put the trigger back and
        //  forget the episode until it wakes.

        internal static void Sleep(AmmoSocket s)
        {
            if (s == null) return;
            try
            {
                int id = s.GetInstanceID();
                // Unknown sockets and ones already asleep return here, so AsleepCount counts each
                // well at most once.
                if (!_map.TryGetValue(id, out Well w) || w.Asleep) return;
                // The rail is released before the trigger goes back and the episode is reset. The
                // record itself stays in _map with its original radii, so Wake can revive it.
                if (w.Rail != null) Rails.Release(w, "despawn");
                RestoreTrigger(w);
                ResetEpisode(w);
                w.Asleep = true;
                AsleepCount++;
                _dirty = true;
                if (L.Tracing) L.T($"WELL-    '{Names.Of(s)}' pooled away");
            }
            catch { }
        }

        //  A socket came back: an unknown one is registered, an asleep one is reset so its geometry
        //  and gun data are derived again.

        internal static void Wake(AmmoSocket s, string via)
        {
            if (s == null) return;
            try
            {
                // Get never registers, so a null here means this socket was never seen, or was
                // forgotten or dropped since.
                Well w = Get(s);
                if (w == null)
                {
                    Register(s, via);
                    return;
                }
                // An awake known socket needs nothing, so repeated wake signals are harmless.
                if (!w.Asleep) return;

                w.Asleep = false;
                if (AsleepCount > 0) AsleepCount--;
                // HasGeom false with NextGeomTry 0 lets the rail geometry be derived again on the
                // next attempt. The object may come back from the pool in a different gun or pose.
                w.HasGeom = false;
                w.NextGeomTry = 0f;
                w.NextRootCheck = 0f;
                // Clearing GunCols makes GunColliders resolve again instead of reusing the 8 s
                // cache. PistolFlag -1 makes IsPistol decide afresh.
                w.GunCols = null;
                w.PistolFlag = -1;
                w.ModelPrimed = false;
                ResetEpisode(w);
                _dirty = true;
                if (L.Tracing) L.T($"WELL~    '{Names.Of(s)}' woke via {via}");
            }
            catch { }
        }

        //  A pooled socket can come back without a spawn event we see. So once a second, check whether
        //  any asleep socket is active in the hierarchy again and wake it.

        internal static void PollAsleep(float dt)
        {
            // Nothing is polled while no well is asleep.
            if (AsleepCount <= 0) return;
            _asleepPollAccum += dt;
            // Example: at 90 fps, dt is about 0.011, so this passes roughly once every 90 frames.
            // The accumulator is set to zero rather than reduced by one second, so any overshoot
            // is dropped.
            if (_asleepPollAccum < AsleepPollInterval) return;
            _asleepPollAccum = 0f;

            // Sockets are collected first and woken after the loop, so nothing that could change
            // _map runs while the dictionary is being enumerated.
            List<AmmoSocket> alive = null;
            foreach (KeyValuePair<int, Well> kv in _map)
            {
                Well w = kv.Value;
                if (!w.Asleep) continue;
                try
                {
                    // A destroyed or still inactive socket stays asleep. A read that throws is
                    // skipped, and that well is tried again on the next poll.
                    if (w.Socket == null || !w.Socket.gameObject.activeInHierarchy) continue;
                    alive ??= new();
                    alive.Add(w.Socket);
                }
                catch { }
            }
            if (alive != null)
                for (int i = 0; i < alive.Count; i++) Wake(alive[i], "poll");
        }

        //  Put a socket's per-episode state back to a clean "nothing stuck" start

        private static void ResetEpisode(Well w)
        {
            // Clears everything about the current insert, hold and struggle while keeping the
            // socket's identity and original radii. Sleep, Wake and RestoreAll share it.
            w.PlugCaptured = false;
            w.CapturedPlugId = 0;
            w.CaptureCount = 0;
            w.CaptureSeen.Clear();
            w.GuardSeen.Clear();
            w.CapturedIdleSince = 0f;
            w.WasLocked = false;
            w.FallbackNative = false;
            // EndKeep does nothing when no hand is kept, so calling it unconditionally here is
            // fine. restoreNow puts the mag body back at once.
            EndKeep(w, "reset", restoreNow: true);
            ForgetHolds(w, "reset");
            w.ClickHand = IntPtr.Zero;
            w.NoClickUntil = 0f;
            // Called without evenIfSeated, so a mag we made ungrabbable stays that way while it is
            // still seated.
            RestoreHost(w);
            w.LetGoUntil = 0f;
            w.Struggle = 0f;
            w.Faults = 0;
            w.TrigSig = -1;
            w.OurInsertAt = 0f;
            w.PendingEvict = false;
            w.NextHoverCheck = 0f;
        }

        /// <summary>
        /// Puts the collider back only when AppliedRadius is non-negative, meaning we changed it.
        /// In every case the record is then marked untouched (-1, on) so the next SetTrigger call
        /// rewrites our values.
        /// </summary>
        private static void RestoreTrigger(Well w)
        {
            try
            {
                if (w.Trigger != null && w.AppliedRadius >= 0f)
                {
                    w.Trigger.radius = w.OrigTriggerRadius;
                    w.Trigger.enabled = true;
                }
                w.AppliedRadius = -1f;
                w.AppliedOn = true;
                // Zero makes the next SetTrigger read back the trigger's real enabled state at
                // once.
                w.NextTrigSync = 0f;
            }
            catch { }
        }

        //  Stand down on a socket: give back its rail, keep, hands and trigger, and mark it as having
        //  its own system. byDetect records that detection decided it.

        internal static void LeaveAlone(Well w, string why, bool byDetect)
        {
            if (w == null) return;
            // The record stays in _map with ForeignSystem set. ForeignByDetect additionally
            // records that detection, not a zero-size trigger at registration, made the call.
            w.ForeignSystem = true;
            if (byDetect) w.ForeignByDetect = true;
            try { if (w.Rail != null) Rails.Release(w, why); } catch { }
            EndKeep(w, why, restoreNow: true);
            ForgetHolds(w, why);
            w.ClickHand = IntPtr.Zero;
            w.LetGoUntil = 0f;
            // evenIfSeated hands grabbability back even while the mag is still seated, because
            // this socket is no longer ours to manage.
            RestoreHost(w, evenIfSeated: true);
            RestoreTrigger(w);
            w.TrigSig = -1;
        }

        //  Removed on socket destroy (scene unload, gun despawn)

        internal static void Forget(AmmoSocket s)
        {
            if (s == null) return;
            try
            {
                int id = s.GetInstanceID();
                // Unknown sockets are ignored, so a destroy event for a socket that was already
                // dropped does nothing.
                if (_map.TryGetValue(id, out Well w))
                {
                    if (w.Rail != null) Rails.Release(w, "despawn");
                    EndKeep(w, "despawn", restoreNow: true);
                    ForgetHolds(w, "despawn");
                    RestoreHost(w, evenIfSeated: true);
                    // Keeps AsleepCount in step with the records that remain.
                    if (w.Asleep && AsleepCount > 0) AsleepCount--;
                    _map.Remove(id);
                    _dirty = true;
                }
            }
            catch { }
        }

        // enough failures and the well is dropped
        internal static void NoteFault(Well w)
        {
            // Faults count per well and go back to zero in ResetEpisode, so only failures within
            // one episode add up.
            if (w == null) return;
            w.Faults++;
            // Example: faults 1 through 11 return here, and the twelfth drops the well.
            if (w.Faults < FaultLimit) return;

            L.W($"dropping a mag well that keeps failing ('{Names.Of(w.Socket)}')");
            try { if (w.Rail != null) Rails.Release(w, "faulted"); } catch { }
            EndKeep(w, "faulted", restoreNow: true);
            ForgetHolds(w, "faulted");
            RestoreTrigger(w);
            RestoreHost(w, evenIfSeated: true);
            // After removal, a later Sweep that still finds the socket registers it again as a new
            // record with no faults.
            _map.Remove(w.Id);
            _dirty = true;
        }

        //  Socket sweep

        // The safety net: finds sockets we never saw spawn.
        internal static void Sweep()
        {
            try
            {
                // The true argument includes inactive objects, so pooled sockets are found as
                // well.
                Il2CppArrayBase<AmmoSocket> all = UnityEngine.Object.FindObjectsOfType<AmmoSocket>(true);
                if (all == null) return;

                for (int i = 0; i < all.Length; i++)
                {
                    AmmoSocket s = all[i];
                    if (s == null) continue;
                    try
                    {
                        Well w = Get(s);
                        if (w == null)
                        {
                            w = Register(s, "sweep");
                            // A socket found while inactive is registered and then put to sleep at
                            // once, so AsleepCount and PollAsleep cover it. If a carried radius
                            // was taken in Register, Sleep's RestoreTrigger also puts the original
                            // back.
                            if (w != null && !s.gameObject.activeInHierarchy)
                                Sleep(s);
                        }
                        else if (w.Asleep && s.gameObject.activeInHierarchy)
                        {
                            // A known asleep socket that is active again is woken, in case neither
                            // a spawn hook nor the poll caught it.
                            Wake(s, "sweep");
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e) { L.W("socket sweep failed: " + e.Message); }
        }

        //  Scene-unload hook: release the live rails and holds, drop everything. The original radius of
        //  each trigger we had changed is carried, so a socket registered again gets it back.

        internal static void ClearForLevelChange()
        {
            // First pass, with every record still present: end live rails, keeps and holds, since
            // these calls need the well records.
            foreach (Well w in Snapshot())
            {
                try { if (w.Rail != null) Rails.Release(w, "level change"); } catch { }
                EndKeep(w, "level change", restoreNow: true);
                ForgetHolds(w, "level change");
            }
            // Global lists are dropped without per-well work, because every record goes away
            // below.
            _proxyHolds.Clear();
            _regrab.Clear();
            RegrabWatching = false;
            Grips.ReleaseAllLocks("level change");
            Rails.FlushDying();

            // The carry is rebuilt before _map is cleared, because it reads each record. Only
            // triggers we had resized (AppliedRadius >= 0) are carried.
            _carry.Clear();
            foreach (KeyValuePair<int, Well> kv in _map)
            {
                try
                {
                    Well w = kv.Value;
                    if (w.Socket != null && w.Trigger != null && w.AppliedRadius >= 0f)
                        _carry[kv.Key] = w.OrigTriggerRadius;
                }
                catch { }
            }

            // The records are discarded without restoring triggers, so a socket that survives the
            // level change gets its original back through the carry when it is registered again.
            _map.Clear();
            _snapshot = Array.Empty<Well>();
            _dirty = true;
            // No records remain, so nothing is asleep.
            AsleepCount = 0;
        }

        //  Drop every mag-grip hold, armed grab and hand lock, so a wedged hand can take hold again.

        internal static void ClearHolds()
        {
            // Clears the global hold lists and hand locks, but does not end any keep. Keeps are
            // still ended by TickKeep, EndKeep or a reset.
            _proxyHolds.Clear();
            _regrab.Clear();
            RegrabWatching = false;
            Grips.ReleaseAllLocks("fix stuck hands");
            _dirty = true;
        }

        //  Quit / disable: release every rail, put every trigger back and reset every socket.

        internal static void RestoreAll()
        {
            // Each well is in its own try block, so one failure does not leave the others with a
            // resized trigger. The records stay in _map afterwards.
            foreach (Well w in Snapshot())
            {
                try
                {
                    if (w.Rail != null) Rails.Release(w, "restore");
                    RestoreTrigger(w);
                    ResetEpisode(w);
                }
                catch { }
            }
            Rails.FlushDying();
        }

        //  The gun's colliders (cached)

        internal static Collider[] GunColliders(Well w)
        {
            float now = Time.unscaledTime;
            // Example: resolved at t=10 s, the array is reused for calls up to t=18 s and resolved
            // again from then on.
            if (w.GunCols != null && (now - w.GunColsAt) < GunColsMaxAge)
                return w.GunCols;

            try
            {
                // Without the gun's body, whatever was cached before is returned, which may be
                // null.
                if (w.GunRb == null) return w.GunCols;
                Collider[] cols = Grips.SolidColliders(w.GunRb.transform);
                int live = LiveCount(cols);
                // Only enabled colliders on active objects count toward the 300 cap.
                if (live > MaxLiveGunCols)
                {
                    // ColCapWarned limits the warning to once per well. The check itself runs on
                    // every fresh resolve.
                    if (!w.ColCapWarned)
                    {
                        w.ColCapWarned = true;
                        L.W($"'{Names.Of(w.Socket)}' resolved to {live} live colliders, not treating that as a gun");
                    }
                    // Clearing HasGeom takes the rail off this well, because RailOwns needs it.
                    w.HasGeom = false;
                    return null;
                }
                w.GunCols = cols;
                w.GunColsAt = now;
            }
            catch { }

            return w.GunCols;
        }

        /// <summary>
        /// Null entries, disabled colliders, inactive objects and entries whose read throws are not
        /// counted.
        /// </summary>
        private static int LiveCount(Collider[] cols)
        {
            if (cols == null) return 0;
            int n = 0;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c == null) continue;
                try { if (c.enabled && c.gameObject.activeInHierarchy) n++; }
                catch { }
            }
            return n;
        }

        //  A gun's default magazine load: -1 when the gun has no default magazine

        internal static int DefaultRounds(Well w)
        {
            try
            {
                // A null socket or gun and any throwing read also give -1.
                Gun gun = w.Socket.gun;
                MagazineData d = gun == null ? null : gun.defaultMagazine;
                return d == null ? -1 : d.rounds;
            }
            catch { return -1; }
        }

        //  Where the trigger should be while we own it: the larger of the socket's end distance and the
        //  rail length, plus a margin, but never bigger than the original radius.

        internal static float EngagedRadius(Well w)
        {
            // Without derived geometry the rail length is ignored and only the end distance
            // counts.
            float region = Mathf.Max(w.OrigEndDistance, w.HasGeom ? w.RailLen : 0f);
            // Example: end distance 0.08, rail 0.12, original 0.30: max is 0.12, plus 0.05 gives
            // 0.17, which is below 0.30, so 0.17. With an original of 0.10 the result is capped at
            // 0.10, so the trigger never grows past its stock size.
            return Mathf.Min(w.OrigTriggerRadius, region + RetainMargin);
        }

        //  Apply our trigger settings only when they would actually change something

        internal static void SetTrigger(Well w, bool on, float radius)
        {
            try
            {
                // Sockets without a trigger, including those with a zero-size one, have nothing to
                // set.
                if (w.Trigger == null) return;

                // Every so often, read back whether the trigger is really enabled, so a change made by
                // something else is noticed.
                if (Rails.Now >= w.NextTrigSync)
                {
                    // The read-back runs at most every 2 s on the rail clock. If something else
                    // turned the trigger off, AppliedOn becomes false and the write below turns it
                    // on again.
                    w.NextTrigSync = Rails.Now + TrigSyncInterval;
                    w.AppliedOn = w.Trigger.enabled;
                }

                // Writes only on a real change, so a trigger that stays on or off is not touched
                // every frame.
                if (w.AppliedOn != on)
                {
                    w.Trigger.enabled = on;
                    w.AppliedOn = on;
                    // The trigger just stopped watching this socket: plugs already hovering it will get
                    // no exit, so evict them.
                    if (!on) EvictHovered(w, "trigger off");
                }
                // After RestoreTrigger, AppliedRadius is -1, so the first call always writes.
                // Example: -1 against 0.17 differs by 1.17. From then on, differences under 0.0001
                // are skipped.
                if (Mathf.Abs(radius - w.AppliedRadius) > 0.0001f)
                {
                    w.Trigger.radius = radius;
                    w.AppliedRadius = radius;
                }
            }
            catch { }
        }

        //  Evict every plug the socket still thinks is hovering, except the locked one, through the
        //  socket's own exit handler, so it does not keep believing a plug is entering.

        internal static int EvictHovered(Well w, string why)
        {
            // Returns how many exit calls completed without throwing. Plugs removed only by the
            // fallback removal are not counted.
            int n = 0;
            try
            {
                AmmoSocket s = w.Socket;
                if (s == null) return 0;

                // These are the socket's own sets, so clearing them here changes what the game's
                // socket believes it is hovering.
                Il2CppSystem.Collections.Generic.HashSet<Plug> hp = s._hoveredPlugs;
                if (hp != null && hp.Count > 0)
                {
                    Plug locked = null;
                    try { locked = s.LockedPlug; }
                    catch { }

                    // The set is copied before any exit runs, since OnPlugExit may remove entries
                    // from the set while it would otherwise be enumerated.
                    List<Plug> victims = new();
                    Il2CppSystem.Collections.Generic.HashSet<Plug>.Enumerator hpEnum = hp.GetEnumerator();
                    while (hpEnum.MoveNext())
                    {
                        Plug p = hpEnum.Current;
                        if (p != null) victims.Add(p);
                    }

                    for (int i = 0; i < victims.Count; i++)
                    {
                        Plug p = victims[i];
                        // Plugs are matched by native pointer, because different wrapper objects
                        // can stand for the same plug.
                        if (locked != null && p.Pointer == locked.Pointer) continue; // the live insert, not stale

                        // The socket's own exit handler.
                        try { s.OnPlugExit(p); n++; }
                        catch { }
                        // If the exit did not remove the entry, remove it ourselves.
                        try { if (hp.Contains(p)) hp.Remove(p); }
                        catch { }
                    }
                }

                // Drop the socket's cached plug stays as well.
                try
                {
                    Il2CppSystem.Collections.Generic.List<Plug> stays = s._plugStays;
                    if (stays != null && stays.Count > 0)
                        stays.Clear();
                }
                catch { }
            }
            catch { }

            // Cleared whether or not anything was evicted, so a pending evict request is always
            // consumed by one call.
            w.PendingEvict = false;
            // Stats and the trace line are touched only when at least one exit call completed.
            if (n > 0)
            {
                Stats.Evicted += n;
                Rails.StepEvicts++;
                L.T($"EVICT    '{Names.Of(w.Socket)}' {n} hovering plug(s) let go ({why})");
            }
            return n;
        }

        //  The magazine currently seated in a well (the last one seen if none is locked)

        internal static Magazine SeatedMag(Well w, out AmmoPlug plug)
        {
            // plug is null whenever the socket has no locked plug, so callers that need the plug
            // check it as well as the mag.
            plug = null;
            try
            {
                Plug locked = w.Socket.LockedPlug;
                // With nothing locked, the last mag seen is returned, which lets eject and host
                // restore code reach a mag that just left the well.
                if (locked == null) return w.LastMag;
                // A locked plug that is not an ammo plug gives a null mag and leaves LastMag as it
                // was.
                plug = locked.TryCast<AmmoPlug>();
                Magazine mag = plug == null ? null : plug.magazine;
                if (mag != null) w.LastMag = mag;
                return mag;
            }
            catch { return w.LastMag; }
        }

        //  Pistol test: the gun's weapon slot type when it has a slot, otherwise the size of its
        //  colliders.

        internal static bool IsPistol(Well w)
        {
            // PistolFlag is -1 for unknown, otherwise 0 or 1. Once decided it stays cached until
            // Wake resets it.
            if (w.PistolFlag >= 0) return w.PistolFlag == 1;

            int pistol = 0;
            try
            {
                Gun gun = w.Socket.gun;
                if (gun != null)
                {
                    WeaponSlot slot = gun.weaponSlot;
                    if (slot != null)
                    {
                        // When the gun has a weapon slot, the lowest bit of its slot type decides,
                        // and the size fallback below is not used.
                        pistol = ((int)slot.slotType & 1) != 0 ? 1 : 0;
                        w.PistolFlag = pistol;
                        return pistol == 1;
                    }
                }
            }
            catch { }

            try
            {
                Collider[] cols = GunColliders(w);
                if (cols != null && cols.Length > 0)
                {
                    Bounds b = cols[0].bounds;
                    for (int i = 1; i < cols.Length; i++) b.Encapsulate(cols[i].bounds);
                    float maxDim = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                    // Fallback: the box around all of the gun's colliders. Example: 0.25 × 0.15 ×
                    // 0.04 m has a longest side of 0.25, at or under 0.34, so pistol. A 0.7 m long
                    // gun is not.
                    pistol = maxDim <= 0.34f ? 1 : 0;
                }
            }
            catch { }

            // Cached even when no colliders could be read, which then leaves the answer as not a
            // pistol until the next wake.
            w.PistolFlag = pistol;
            return pistol == 1;
        }

        // True when our rail owns this gun: it has a rail, is not on the native fallback and is not a
        // tight single-round well.
        internal static bool RailOwns(Well w)
        {
            // FallbackNative, which NoteStruggle sets, takes the well off the rail until
            // NoteLatched clears it again.
            return w.HasGeom && !w.FallbackNative && !TightNative(w);
        }

        //  Shells slide in on the rail when the well is a shell port and the setting is on.

        internal static bool ShellSlides(Well w)
        {
            // A null well counts as no shell slide.
            return w != null && w.ShellPort && Prefs.ShellSlideOn;
        }

        /// <summary>
        /// A single-round well stays on the tight native catch unless it is a shell port with the
        /// shell slide setting on.
        /// </summary>
        internal static bool TightNative(Well w)
        {
            return w.SingleRound && !ShellSlides(w);
        }

        //  Whether the gun's internal tube is full: the capacity comes from the magazine state's own
        //  data, or from the internal magazine when the state has none.

        internal static bool TubeFull(Well w)
        {
            try
            {
                Gun gun = w.Socket == null ? null : w.Socket.gun;
                if (gun == null || gun.internalMagazine == null) return false;
                MagazineState ms = gun.MagazineState;
                if (ms == null) return false;
                MagazineData md = ms.magazineData;
                // Example: the state's data says 6 rounds and AmmoCount is 6, so the tube is full.
                // A capacity of 0 is never full, and any throwing read counts as not full.
                int cap = md != null ? md.rounds : gun.internalMagazine.rounds;
                return cap > 0 && ms.AmmoCount >= cap;
            }
            catch { return false; }
        }

        //  Gentle eject: take the outward push off a loose mag that just left the well, so it keeps
        //  riding the gun. Returns true when the mag is let drop from the mouth, false when it was left
        //  alone or is still up the well.

        private const float GentleOutMax = 0.005f;   // axial distance (m) past which the mag is still up the well
        private const float GentleUpLimit = 0.7f;    // a well axis pointing more upward than this is not a side eject

        private static bool GentleEject(Well w)
        {
            // Each check below returns false and leaves the mag untouched. Only a loose, visible,
            // non-kinematic mag that left the well sideways is changed.
            if (!Prefs.GentleEjectOn) return false;
            try
            {
                Magazine mag = w.LastMag;
                // An inactive mag, or one still inserted, is not a loose ejected mag.
                if (mag == null || !mag.gameObject.activeInHierarchy || mag.isMagazineInserted)
                    return false;
                AmmoPlug plug = mag.magazinePlug;

                // A held mag is not ours to touch.
                if (plug != null && Grips.IsHeld(plug)) return false;
                if (Palms.IsPalmed(mag)) return false;

                // A mag with its own slide seats itself.
                if (plug != null && Builtins.MagHasOwnSlide(mag, plug.GetInstanceID()))
                {
                    return false;
                }

                // The gun is held only by others: leave the mag to them.
                if (w.Socket != null && Grips.HeldOnlyByOthers(w.Socket.host))
                {
                    return false;
                }

                // A kinematic body has no velocity of its own to correct.
                Rigidbody rb = mag.GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic) return false;

                // The well axis is taken as the socket's negative right axis, the same axis
                // Geom.Axial measures along. A dot product above 0.7 means the axis is within
                // about 45.6° of straight up.
                Vector3 ax = -w.Socket.transform.right;
                if (Vector3.Dot(ax, Vector3.up) > GentleUpLimit) return false;   // not the side-eject direction: leave it

                // Give the mag the gun's own motion at its centre of mass, dropping the eject push.
                Vector3 com = rb.worldCenterOfMass;
                // With no gun body these stay zero, so the mag is stopped dead in world space.
                Vector3 carVel = Vector3.zero, carAng = Vector3.zero;
                if (w.GunRb != null)
                {
                    carVel = w.GunRb.GetPointVelocity(com);
                    carAng = w.GunRb.angularVelocity;
                }
                // The check runs before any write, so bad reads from the gun never reach the mag.
                if (!Safe.Finite(carVel) || !Safe.Finite(carAng)) return false;  // garbage reads: leave the rigidbody alone
                // The outward speed relative to the gun is measured only for the trace line.
                float outV = Vector3.Dot(rb.velocity - carVel, ax);
                // The mag takes the gun's motion at its own centre of mass, so it moves with the
                // gun and loses only the eject push.
                rb.velocity = carVel;
                rb.angularVelocity = carAng;

                bool aboveMouth = false;
                float ax0 = 0f;
                // Without geometry or a plug the mag counts as at the mouth and is let drop.
                if (w.HasGeom && plug != null)
                {
                    ax0 = Geom.Axial(w, plug.transform.position);
                    // Example: a plug 12 mm along the axis is past the 5 mm limit, so it is still
                    // up the well. GentleRelatch is set and the method returns false.
                    aboveMouth = ax0 > GentleOutMax;
                }
                // At or below the mouth, collisions with the gun and hands are switched off until
                // clear, so the mag can fall out cleanly.
                if (!aboveMouth)
                    DropThrough(w, mag);
                else
                    w.GentleRelatch = true;
                // Counted in both outcomes, since the push was removed either way.
                Stats.GentleDrops++;
                if (L.Tracing) L.T($"GENTLE   '{Names.Of(w.Socket)}' eject push taken off ({outV:F2} m/s out), "
                    + (aboveMouth ? $"still {ax0 * 1000f:F0} mm up the well: slides out on the rail" : "it drops from the mouth"));
                // True only when the mag was let drop from the mouth.
                return !aboveMouth;
            }
            catch { return false; }
        }

        // Let a mag drop from the mouth: its colliders ignore the gun's, the gun hand's, and any other
        // held mag's and its hand's until they are clear of each other.
        private static void DropThrough(Well w, Magazine mag)
        {
            // The mag's solid colliders are made to ignore each group added below, until Rails
            // finds them clear.
            try
            {
                Collider[] cols = Grips.SolidColliders(mag.transform);
                if (cols == null || cols.Length == 0) return;

                // At most six groups: the gun, the gun hand, and for each player hand one other
                // held mag plus that hand.
                List<Collider[]> against = new(6);
                Collider[] gunCols = GunColliders(w);
                if (gunCols != null && gunCols.Length > 0) against.Add(gunCols);
                Collider[] hand = Grips.CollectHandColliders(Grips.GunHand(w));
                if (hand != null && hand.Length > 0) against.Add(hand);

                // Both player hands are checked, so a mag held in the other hand does not knock
                // the falling one.
                AddHeld(BoneLib.Player.LeftHand, mag, against);
                AddHeld(BoneLib.Player.RightHand, mag, against);

                // When nothing was collected, an empty list is passed.
                Rails.IgnoreUntilClear(cols, against);
            }
            catch { }
        }

        /// <summary>
        /// Adds a hand's held magazine and the hand itself, unless the held mag is the one being
        /// dropped.
        /// </summary>
        private static void AddHeld(Hand hand, Magazine except, List<Collider[]> into)
        {
            try
            {
                if (hand == null) return;
                GameObject go = hand.m_CurrentAttachedGO;
                if (go == null) return;
                // GetComponentInParent finds the magazine even when the hand is attached to a
                // child of it, such as its grip.
                Magazine m = go.GetComponentInParent<Magazine>();
                // Compared by native pointer, so the dropping mag is never set to ignore itself.
                if (m == null || m.Pointer == except.Pointer) return;
                Collider[] cols = Grips.SolidColliders(m.transform);
                if (cols != null && cols.Length > 0) into.Add(cols);
                Collider[] hc = Grips.CollectHandColliders(hand);
                if (hc != null && hc.Length > 0) into.Add(hc);
            }
            catch { }
        }

        //  The circuit breaker: if the rail keeps struggling with a mag for StruggleLimit seconds,
        //  hand the well back to the native catch, silently.

        internal static void NoteStruggle(Well w, float dt)
        {
            // Once on the fallback, further struggle time is not counted.
            if (w.FallbackNative) return;
            w.Struggle += dt;
            // Example: at 90 fps, dt is about 0.011, so about 109 frames of continuous struggle
            // reach 1.2 s. The trace line is the only notice, which is what keeps the fallback
            // silent.
            if (w.Struggle >= StruggleLimit)
            {
                w.FallbackNative = true;
                if (L.Tracing)
                    L.T($"rail refused this mag for {StruggleLimit:F1}s: native catch re-enabled on '{Names.Of(w.Socket)}'");
            }
        }

        /// <summary>
        /// Decays at the same rate it builds. Example: 0.8 s of struggle followed by 0.3 s of
        /// easing leaves 0.5 s.
        /// </summary>
        internal static void EaseStruggle(Well w, float dt)
        {
            if (w.Struggle <= 0f) return;
            w.Struggle = Mathf.Max(0f, w.Struggle - dt);
        }

        // The mag latched: forget any struggle and stand down from the fallback.
        internal static void NoteLatched(Well w)
        {
            // A latch is the only place in this class that clears FallbackNative outside
            // ResetEpisode, which gives the rail the well back.
            w.Struggle = 0f;
            w.FallbackNative = false;
        }

        //  Hold your grip on a held mag until it lands

        // the keep settings, false while a pref is missing
        private static bool KeepOn => Prefs.KeepHand != null && Prefs.KeepHand.Value;
        /// <summary>
        /// Like KeepOn, a missing pref reads as off.
        /// </summary>
        private static bool RegrabOn => Prefs.Regrab != null && Prefs.Regrab.Value;
        private static bool LockOn => Prefs.LockHand != null && Prefs.LockHand.Value;

        /// <summary>
        /// The wells armed to grab their loaded mag back. ArmRegrab and DisarmRegrab keep it free
        /// of duplicates.
        /// </summary>
        private static readonly List<Well> _regrab = new(4);

        //  Arm a well to grab its loaded mag back through the socket's mag grip. Refused (and the plug
        //  remembered) when the plug has no magazine, the socket no mag grip, or the mag its own slide.

        private static void TryArmRegrab(Well w, Plug lockedPlug, IntPtr lp)
        {
            AmmoPlug plug = null;
            Grip proxy = null;
            try
            {
                // TryCast gives null for a plug that is not an ammo plug, and that counts as a
                // refusal.
                plug = lockedPlug.TryCast<AmmoPlug>();
                Magazine mag = plug == null ? null : plug.magazine;
                proxy = w.Socket.proxyGrip;
                // Refused plugs are recorded by pointer in RegrabRefusedPtr, which ForgetHolds
                // clears.
                if (mag == null || proxy == null || Builtins.MagHasOwnSlide(mag, plug.GetInstanceID()))
                {
                    w.RegrabRefusedPtr = lp;
                    return;
                }
            }
            catch
            {
                // Any exception while reading the plug, mag or grip is treated like a refusal.
                w.RegrabRefusedPtr = lp;
                return;
            }
            ArmRegrab(w, plug, proxy);
        }

        /// <summary>
        /// Stores the plug and grip pointers so later checks can compare by pointer without
        /// touching the wrappers.
        /// </summary>
        private static void ArmRegrab(Well w, AmmoPlug plug, Grip proxy)
        {
            // Arming with a missing part does nothing and leaves any earlier arming in place.
            if (w == null || plug == null || proxy == null) return;
            try
            {
                // If a pointer read throws, the well is disarmed completely rather than left
                // half-armed.
                w.RegrabPlugPtr = plug.Pointer;
                w.RegrabProxy = proxy;
                w.RegrabProxyPtr = proxy.Pointer;
            }
            catch
            {
                DisarmRegrab(w);
                return;
            }
            // Contains keeps the list free of duplicates when a well is armed again.
            if (!_regrab.Contains(w)) _regrab.Add(w);
            RegrabWatching = _regrab.Count > 0;
        }

        //  Take a well off the loaded-mag grab

        private static void DisarmRegrab(Well w)
        {
            // Safe to call on an unarmed well: List.Remove on a missing entry does nothing.
            if (w == null) return;
            w.RegrabPlugPtr = IntPtr.Zero;
            w.RegrabProxy = null;
            w.RegrabProxyPtr = IntPtr.Zero;
            _regrab.Remove(w);
            RegrabWatching = _regrab.Count > 0;
        }

        // let go of everything this well set up: the armed grab, the hand watches and the hand locks.
        // a released well that comes back must start clean.
        private static void ForgetHolds(Well w, string why)
        {
            // Also clears the refused-plug memory and the hand watches, so a well that comes back
            // starts with no leftover hand state.
            if (w == null) return;
            DisarmRegrab(w);
            w.RegrabRefusedPtr = IntPtr.Zero;
            w.LateKeepHand = IntPtr.Zero;
            w.GunHoldHand = IntPtr.Zero;
            // Hand locks that belong to this well are released through Grips.
            Grips.ReleaseLocksOf(w, why);
        }

        // Whether the hand just came off a part of the gun (not the seated mag, not the mag grip).
        private static bool HandCameOffGun(Well w, Hand hand, Magazine seated, float now)
        {
            // A hand that holds a gun part right now counts at once.
            if (Grips.HoldsGunPart(hand, w.GunRb, seated)) return true;
            // A hold that is already over is looked at only if the gun has a learned hold object,
            // or Builtins reports its own hold now.
            if (w.GunHoldGO == IntPtr.Zero && !Builtins.OwnHoldNow(w)) return false;

            // Only a hold ended within the last 0.25 s counts.
            GameObject held = Grips.RecentHold(hand, now, HandOffWindow);
            if (held == null) return false;
            try
            {
                Transform t = held.transform;
                // The held object must sit under the gun body, but not under the seated mag and
                // not be the socket's mag grip.
                if (t == null || !t.IsChildOf(w.GunRb.transform)) return false;
                if (seated != null && t.IsChildOf(seated.transform)) return false;
                if (w.RegrabProxy != null && held.Pointer == w.RegrabProxy.gameObject.Pointer) return false;
                return true;
            }
            catch { return false; }
        }

        // The gun's own hold may take the hand a moment later: watch for it until the give-up time.
        private static void WatchGunHold(Well w, IntPtr hand, float now)
        {
            // Example: at now = 10 s, the gun's hold is looked for from 10.35 s, and the watch
            // gives up at 11 s.
            w.LateKeepHand = hand;
            w.LateKeepAt = now + LateKeepDelay;
            w.LateKeepGiveUp = now + LateKeepGiveUp;
        }

        // The watch, ticked with the well: the gun's own hold taking the watched hand (not onto the
        // mag grip) is learned, as a take during the keep is.
        private static void TickLateKeep(Well w, float now)
        {
            Hand hand = Grips.LocalHandByPtr(w.LateKeepHand);
            if (hand == null || now >= w.LateKeepGiveUp) { w.LateKeepHand = IntPtr.Zero; return; }
            if (now < w.LateKeepAt || w.KeptHand == w.LateKeepHand) return;
            if (!Grips.HoldsGunPart(hand, w.GunRb, SeatedMag(w, out _)) || Grips.HandOnGrip(hand, w.Socket.proxyGrip)) return;
            w.LateKeepHand = IntPtr.Zero;
            if (L.Tracing) L.T($"KEEP     '{Names.Of(w.Socket)}' the gun's own mag hold took the hand late");
            LearnGunHold(w, hand);
        }

        // record which local hand held the mag at the click, and whether its own palm was active.
        internal static void NoteClick(Well w, AmmoPlug plug, bool held)
        {
            // Cleared first, so a click with no local hand leaves no stale hand or palm from an
            // earlier click.
            w.ClickHand = IntPtr.Zero;
            w.ClickOwnPalm = false;
            if (!held) return;
            // The palm state is read before the local-hand check, so it is recorded even when the
            // click is not kept.
            try { w.ClickOwnPalm = Palms.OwnPalmActive(plug.magazine); }
            catch { }

            Hand ch = Grips.HandOf(plug);
            // Only a local player hand can be kept. A null hand or a remote hand ends here.
            if (ch == null || !Grips.IsLocalHand(ch))
            {
                if (L.Tracing && KeepOn) L.T($"KEEP     '{Names.Of(w.Socket)}' not kept: no local hand on the mag at the click ({(ch == null ? "none" : "not ours")})");
                return;
            }
            // The time of the click is stored alongside the hand pointer.
            w.ClickHand = Grips.PtrOf(ch);
            w.ClickHandAt = Time.unscaledTime;
        }

        //  Whether this plug and hand are one of our armed mag-grip holds.

        internal static bool IsProxyHold(AlignPlug plug, Hand hand)
        {
            // A linear scan: the list holds at most one entry per armed well.
            if (_proxyHolds.Count == 0 || plug == null || hand == null) return false;
            // Compared by native pointer, matching how ArmProxy stored them.
            IntPtr p = plug.Pointer, c = hand.Pointer;
            for (int i = 0; i < _proxyHolds.Count; i++)
                if (_proxyHolds[i].Plug == p && _proxyHolds[i].Hand == c) return true;
            return false;
        }

        //  Arm / disarm a well's mag-grip hold. _proxyHolds is our copy of the plug+hand we armed for.

        private static readonly List<ProxyHold> _proxyHolds = new(2);

        /// <summary>
        /// Reads KeptPlugPtr and KeptHand, so the keep fields must be filled before it is called.
        /// </summary>
        private static void ArmProxy(Well w)
        {
            // Disarming first leaves at most one entry per well, and one per plug.
            DisarmProxy(w);
            _proxyHolds.Add(new ProxyHold { Plug = w.KeptPlugPtr, Hand = w.KeptHand, W = w });
        }

        /// <summary>
        /// Entries are removed for this well and for any entry with its plug. The scan runs
        /// backward so RemoveAt does not skip entries.
        /// </summary>
        private static void DisarmProxy(Well w)
        {
            for (int i = _proxyHolds.Count - 1; i >= 0; i--)
                if (_proxyHolds[i].W == w || _proxyHolds[i].Plug == w.KeptPlugPtr) _proxyHolds.RemoveAt(i);
        }

        /// <summary>
        /// Clears only the mag-grip part of a keep. EndKeep clears the rest.
        /// </summary>
        private static void ClearProxy(Well w)
        {
            w.KeepProxy = false;
            w.KeptProxy = null;
            w.KeptPlug = null;
            w.KeptPlugPtr = IntPtr.Zero;
            w.KeptGunHost = null;
            w.KeptCheckAt = 0f;
            w.KeptEjecting = false;
            w.KeptEjectAt = 0f;
        }

        // True when the trigger hand is a local hand other than the one that clicked.
        private static bool GunHoldWillTake(Hand triggerHand, Hand clickHand)
        {
            // A null hand on either side never counts. The same hand that clicked does not either.
            if (triggerHand == null || clickHand == null) return false;
            if (triggerHand.Pointer == clickHand.Pointer) return false;
            return Grips.LocalHandByPtr(triggerHand.Pointer) != null;
        }

        // Is the kept mag still locked in our well: its plug locked, and the socket's locked plug the
        // one we kept.
        private static bool PlugLocked(Well w)
        {
            // Both sides must agree: the kept plug says it is locked, and the socket's locked plug
            // has the kept pointer.
            try
            {
                AmmoPlug plug = w.KeptPlug;
                if (plug == null || !plug._isLocked) return false;
                Plug locked = w.Socket.LockedPlug;
                return locked != null && locked.Pointer == w.KeptPlugPtr;
            }
            catch { return false; }
        }

        //  The game started pulling the mag out of the well (exit transition of the kept plug)

        private static bool PlugExiting(Well w)
        {
            // A throw while reading counts as not exiting.
            try
            {
                AmmoPlug plug = w.KeptPlug;
                return plug != null && plug._isExitTransition;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs one tick of a keep. It picks the first reason, in order, for which the keep is
        /// over, and ends it; if none applies, it maintains the hold and returns. Mag-grip keeps
        /// and plain joint keeps have separate checks.
        /// </summary>
        private static void TickKeep(Well w, float now)
        {
            // null means the keep goes on. Any text is the reason passed to EndKeep.
            string broke = null;
            // Cleared on paths where the hand is already off the mag grip, so EndKeep does not
            // force a detach the game already did.
            bool dropHand = true;      // whether ending asks the game to let go of the mag grip

            // Null when the kept pointer no longer matches a local hand.
            Hand hand = Grips.LocalHandByPtr(w.KeptHand);

            // A keep started by a grab-back follows the grab-back setting, and any other keep
            // follows the keep-hand setting.
            if (w.KeepFromRegrab ? !RegrabOn : !KeepOn)
                broke = "setting switched off";
            else if (hand == null || w.KeptRb == null)
                broke = "hand gone";
            else if (w.GunRb == null)
                broke = "the gun lost its body (holstered?)";
            else if (w.KeepProxy)
            {
                // Mag grip: the hand holds the socket's mag grip. While the grab is pending, wait for
                // its joint; after that, end on any sign the hold is gone.
                Grip grip = w.KeptProxy;
                // From here on, the checks apply to mag-grip keeps only.
                if (grip == null) broke = "the gun's mag grip is gone";
                else if (w.KeepPending)
                {
                    // The hand never reached the grip, so there is nothing to drop.
                    if (!Grips.HandOnGrip(hand, grip))
                    {
                        broke = "the grab again did not take";
                        dropHand = false;
                    }
                    else if (!PlugLocked(w))
                        broke = "the mag left the well";
                    else if (Grips.ProxyJointOk(hand, w.GunRb))
                    {
                        // Leaving the pending phase arms a one-shot check: KEEP-CHECK logs on the
                        // next tick with a later time.
                        w.KeepPending = false;
                        w.KeptCheckAt = now;
                        Stats.Regrabs++;
                        if (L.Tracing)
                        {
                            float err = -1f;
                            try { err = Vector3.Distance(grip.GetTargetInWorld(hand).position, w.KeptMag.grip.targetTransform.position); } catch { }
                            string j = "?";
                            try { j = Grips.JointInfo(hand.joint); } catch { }
                            L.T($"KEEP     '{Names.Of(w.Socket)}' back in the hold after {(now - w.KeepPendingSince) * 1000f:F0}ms | "
                                + $"joint={j} target-err={err * 1000f:F1}mm pull-out-started={PlugExiting(w)}");
                        }
                    }
                    else if (now - w.KeepPendingSince > RegrabPendingMax)
                    {
                        // Example: a grab that started at 10.0 s and still has no joint at 11.01 s
                        // ends here.
                        broke = "the grab again never finished";
                    }

                    // While the grab is still pending and nothing broke, the lock and check below
                    // wait until it completes.
                    if (broke == null) return;
                    // When the grab never comes, say so (rate-limited) even without tracing.
                    if (!L.Tracing && now >= _nextRegrabLog)
                    {
                        // The message is held to at most one every 3 s.
                        _nextRegrabLog = now + 3f;
                        L.M($"grabbed the loaded mag in '{Names.Of(w.Socket)}' but the hold did not take ({broke})");
                    }
                }
                else if (!Grips.HandOnGrip(hand, grip))
                {
                    // The hand is off the mag grip: either the gun's own hold took it, or it let go.
                    dropHand = false;
                    // A hand taken by the gun's own hold is only credited when the mag was not
                    // being ejected and the keep did not come from a grab-back. Any other case
                    // counts as a plain let-go.
                    if (!w.KeptEjecting && !w.KeepFromRegrab && Builtins.HandTaken(w, hand, now))
                    {
                        LearnGunHold(w, hand);
                        broke = "the gun's own mag hold took the hand";
                    }
                    else broke = w.KeptEjecting ? "let go during the mag release" : "let go";
                }
                else if (!Grips.ProxyJointOk(hand, w.GunRb))
                    broke = "the grab lost its joint";
                else if (Grips.OtherHandOn(grip, w.KeptHand))
                    broke = "another hand took the mag grip";
                else if (!PlugLocked(w))
                    broke = "the mag left the well";
                else
                {
                    // Reached only while the hand is on the grip, the joint is good and the plug
                    // is still locked.
                    if (PlugExiting(w))
                    {
                        // The game is pulling the mag out: the hand rides the mag grip out with it, for a
                        // bounded time.
                        if (!w.KeptEjecting)
                        {
                            w.KeptEjecting = true;
                            w.KeptEjectAt = now;
                            if (L.Tracing) L.T($"KEEP-EJECT '{Names.Of(w.Socket)}' the mag is coming out: the hand rides out with it");
                        }
                        // Example: the ride started at 20.0 s; at 21.6 s it ends as unfinished.
                        // Until then the hand's target follows the mag out each tick.
                        if (now - w.KeptEjectAt > KeepEjectTimeout) broke = "the mag release never finished";
                        else Grips.RideProxyTarget(hand, grip, w.KeptMag, w.GunRb);
                    }
                    else if (w.KeptEjecting)
                        broke = "the mag release stopped half way";
                    else
                    {
                        // A read that throws counts as not put away.
                        bool gone = false;
                        try { gone = w.KeptGunHost != null && w.KeptGunHost.IsInteractionDisabled; } catch { }
                        if (gone) broke = "the gun was put away";
                    }
                }

                // A healthy mag-grip keep: hold or release the hand lock to match the setting
                // every tick, then return.
                if (broke == null)
                {
                    if (LockOn) Grips.HoldLock(w, hand, w.KeptGunHost, w.GunRb, now);
                    else Grips.ReleaseLock(w, w.KeptHand, "Lock Hand In Place is off");
                    // Runs once, on the tick after the grab completed, because it zeroes
                    // KeptCheckAt.
                    if (w.KeptCheckAt > 0f && now > w.KeptCheckAt)
                    {
                        w.KeptCheckAt = 0f;
                        if (L.Tracing) L.T($"KEEP-CHECK '{Names.Of(w.Socket)}' hand state={Grips.HandState(hand)} "
                            + $"gun hands={GunHands(w)} pull-outs suppressed={Hooks.ProxyGrabsSuppressed}");
                    }
                    return;
                }
            }
            else
            {
                // The plain keep: our own joint ties the kept mag to the gun.
                UnityEngine.Rigidbody conn = null;
                try { conn = w.KeptJoint == null ? null : w.KeptJoint.connectedBody; } catch { }

                // No joint, no connected body, a hand that now holds something else, or a grip
                // under 0.15 each end the keep.
                if (w.KeptJoint == null)
                    broke = "the hold broke";
                else if (conn == null)
                    broke = "the gun lost its body (holstered?)";
                else if (!Grips.HandEmpty(hand))
                {
                    // Who closed the hand matters: the gun's own hold, or something else.
                    bool took = Builtins.HandTaken(w, hand, now);
                    // Only a hand taken by the gun's own hold teaches LearnGunHold. Anything else
                    // is a plain loss.
                    if (took) LearnGunHold(w, hand);
                    broke = took ? "the gun's own mag hold took the hand" : "the hand took hold of something else";
                }
                else if (Grips.GripForce(hand) < KeepReleaseGrip)
                    broke = "let go";

                // Skipped when there is no controller reference.
                if (broke == null && w.KeptCtrl != null)
                {
                    try
                    {
                        // The controller point saved when the keep began, compared with the kept
                        // body. Example: 0.25 m gives "hand pulled 25 cm away".
                        float gap = Vector3.Distance(w.KeptCtrl.TransformPoint(w.KeptCtrlOff), w.KeptRb.position);
                        if (gap > KeepSlip) broke = $"hand pulled {gap * 100f:F0} cm away";
                    }
                    catch { }
                }

                // A healthy plain keep: collisions stay off and the joint's mass scale is held,
                // then return.
                if (broke == null)
                {
                    // keep the kept body's collisions off
                    try { if (w.KeptRb.detectCollisions) Grips.BodyOff(w.KeptRb); } catch { }
                    try
                    {
                        // With the hand locked, the gun pulls on the mag at 0.02 mass scale, and
                        // at 1 otherwise. The value is written only when it differs by more than
                        // 0.001.
                        float want = LockOn ? 0.02f : 1f;
                        if (Mathf.Abs(w.KeptJoint.connectedMassScale - want) > 0.001f)
                            w.KeptJoint.connectedMassScale = want;
                    }
                    catch { }
                    return;
                }
            }

            // restoreNow is false here, so the body is put back by Grips.Unkeep's own timing, not
            // at once.
            EndKeep(w, broke, false, dropHand);
        }

        // how many hands hold the gun we kept on, -1 when unknown
        private static int GunHands(Well w)
        {
            // Reports -1 when there is no host or the read throws.
            try { return w.KeptGunHost == null ? -1 : w.KeptGunHost.HandCount(); }
            catch { return -1; }
        }

        //  The kept mag came out of the well: end the keep and, if the hand still grips, leave the mag
        //  in it.

        private static void KeepToEject(Well w)
        {
            // Read before EndKeep, which clears KeptHand.
            Hand hand = Grips.LocalHandByPtr(w.KeptHand);
            if (w.KeepProxy)
            {
                // The mag and the ejecting flag are captured before EndKeep, which clears KeptMag
                // and KeptEjecting.
                Magazine km = w.KeptMag ?? w.LastMag;
                bool ejecting = w.KeptEjecting;
                // Whether the mag ended up in the hand is measured, not remembered.
                bool inHand = false;
                // Measured now, from whether the hand is really on the mag's grip.
                try { inHand = km != null && Grips.HandOnGrip(hand, km.grip); } catch { }
                // Detaches from the mag grip only if the hand is still on it.
                EndKeep(w, inHand ? "the mag came out in the hand" : "the mag came out", false, Grips.HandOnGrip(hand, w.KeptProxy));
                // Falls back to grabbing the mag's own grip only when all hold: the ride was an
                // eject, the hand still grips at 0.15 or more, it is empty, and the mag is no
                // longer inserted.
                if (!inHand && ejecting && hand != null && km != null && Grips.GripForce(hand) >= KeepReleaseGrip && Grips.HandEmpty(hand))
                {
                    // The game's hand-off did not take: grab the mag's own grip instead.
                    bool free = false;
                    try { free = !km.isMagazineInserted; } catch { }
                    // A read of the inserted state that throws counts as not free.
                    if (free) inHand = Grips.VanillaGrab(hand, km.grip);
                    if (L.Tracing) L.T($"KEEP     '{Names.Of(w.Socket)}' the game's hand-off did not take; took the mag ourselves={inHand}");
                }
                // a mag now in the hand ignores release clicks for a moment
                if (inHand) w.NoClickUntil = Rails.Now + EjectNoClick;
                if (L.Tracing) L.T($"KEEP     '{Names.Of(w.Socket)}' mag came out; in your hand={inHand}");
                return;
            }
            // The plain-joint path: EndKeep detaches fully, then the mag is pushed into the hand
            // if it still grips.
            Magazine mag = w.KeptMag ?? w.LastMag;
            EndKeep(w, "the mag came out", false, true);
            if (hand == null || mag == null) return;
            // A grip under 0.15 counts as a throw or a drop, so the mag keeps its own motion.
            if (Grips.GripForce(hand) < KeepReleaseGrip) return;          // a thrown mag keeps its own throw
            AmmoPlug plug = null;
            try { plug = mag.magazinePlug; } catch { }
            InteractableHost host = null;
            try { host = plug == null ? null : plug.host; } catch { }
            // The hand is handed the mag through its host, found from the mag's plug. The click
            // guard below is set only if the grab took.
            bool got = Grips.ForceGrab(mag, host, hand);
            // a mag now in the hand ignores release clicks for a moment
            if (got) w.NoClickUntil = Rails.Now + EjectNoClick;
            if (L.Tracing) L.T($"KEEP     '{Names.Of(w.Socket)}' mag came out; in your hand={got}");
        }

        //  Stop holding: unlock, destroy our joint, put the body back how it was.
        //  dropHand asks the game to let go of a mag grip we are still holding.

        internal static void EndKeep(Well w, string why, bool restoreNow, bool dropHand = true)
        {
            // Returns at once when no hand is kept, so the reset and drop paths can call it
            // without checking.
            if (w == null || w.KeptHand == IntPtr.Zero) return;
            // The hand lock is released first, while KeptHand still names the hand.
            Grips.ReleaseLock(w, w.KeptHand, why);
            w.KeepPending = false;
            w.KeepFromRegrab = false;
            Rigidbody body = w.KeptRb;
            // Mag-grip part first: detach if asked, then DisarmProxy before ClearProxy.
            // DisarmProxy matches on KeptPlugPtr, which ClearProxy zeroes.
            if (w.KeepProxy)
            {
                if (dropHand)
                {
                    Hand hand = Grips.LocalHandByPtr(w.KeptHand);
                    Grip grip = w.KeptProxy;
                    if (Grips.HandOnGrip(hand, grip))
                    {
                        try { grip.ForceDetach(hand); }
                        catch { }
                    }
                }
                // Removes the _proxyHolds entry so IsProxyHold stops matching this plug and hand.
                DisarmProxy(w);
                ClearProxy(w);
            }
            // KeptRb was saved into body above, because it is nulled here before Unkeep needs it.
            Grips.DestroyHold(w.KeptJoint);
            w.KeptJoint = null;
            w.KeptMag = null;
            w.KeptHand = IntPtr.Zero;
            w.KeptSince = 0f;
            w.KeptRb = null;
            w.KeptCtrl = null;
            // put the body back with the values saved when the keep began
            Grips.Unkeep(body, restoreNow);
            // Only an immediate restore also asks Rails to reassert the live rails.
            if (restoreNow) Rails.ReassertLive();
            if (L.Tracing) L.T($"KEEP-END '{Names.Of(w.Socket)}' ({why})");
        }

        //  Let go of the mag sitting in a well

        private static void LetGo(Well w)
        {
            // Needs both a mag and its plug, so an empty well that only has a LastMag does
            // nothing.
            AmmoPlug plug;
            Magazine mag = SeatedMag(w, out plug);
            if (mag == null || plug == null) return;
            InteractableHost host = null;
            try { host = plug.host; } catch { }
            // Acts only when the mag's host is held by a hand right now.
            if (host == null || host.GetHand(0) == null)
                return;

            // The host is switched off only when Grips let go of at least one hand and no keep
            // owns the mag.
            if (Grips.LetGoOf(mag, w.KeptHand) > 0 && w.KeptHand == IntPtr.Zero)
            {
                // no keep to hold it: make the whole mag ungrabbable until it is out of the well
                // (RestoreHost puts it back)
                try
                {
                    // A host that is already disabled is left as it is and not flagged, so
                    // RestoreHost never enables a host we did not disable.
                    if (!host.IsInteractionDisabled)
                    {
                        host.DisableInteraction();
                        w.HostOffByUs = true;
                    }
                }
                catch { }
                float now = Time.unscaledTime;
                // Logged every time when tracing, otherwise at most once every 2 s.
                if (L.Tracing || now >= _nextLetGoLog)
                {
                    _nextLetGoLog = now + 2f;
                    L.M("let go of the seated mag in '" + Names.Of(w.Socket) + "'");
                }
            }
        }

        //  Put back the whole-mag grabbability we switched off at let-go. Done when the mag is out of
        //  the socket, or (evenIfSeated) the socket was taken away from us.

        internal static void RestoreHost(Well w, bool evenIfSeated = false)
        {
            // Acts only when this well switched the host off itself.
            if (!w.HostOffByUs) return;
            try
            {
                Magazine mag = w.LastMag;
                // With no mag to restore, the flag is simply dropped.
                if (mag == null) { w.HostOffByUs = false; return; }
                // A mag still inserted waits for a later call, unless evenIfSeated.
                if (mag.isMagazineInserted && !evenIfSeated) return;
                // The flag is cleared before enabling, so a throw while enabling is not retried on
                // later calls.
                w.HostOffByUs = false;
                AmmoPlug plug = mag.magazinePlug;
                InteractableHost host = plug == null ? null : plug.host;
                if (host != null && host.IsInteractionDisabled)
                    host.EnableInteraction();
            }
            catch { }
        }

        //  Each step, per well: the capture trigger is on while the well is free to catch and off while
        //  a rail rides it; a stale capture is aged out; a new seat arms the let-go window and the
        //  grab-back; a kept hand is ticked, or handed the mag when it came out.
        internal static void ManageTrigger(Well w)
        {
            float now = Rails.Now;
            Plug locked = null;
            try { locked = w.Socket.LockedPlug; } catch { }
            // While the rail owns an empty or riding well the game's own catch is kept off; it is
            // on otherwise, so a loaded gun still sees a new mag (the swap and its guard).
            if (!w.ForeignSystem)
                SetTrigger(w, !(Prefs.Slide != null && Prefs.Slide.Value && RailOwns(w) && (locked == null || w.Rail != null)), EngagedRadius(w));
            int hovered = 0;
            try { hovered = w.Socket._hoveredPlugs.Count; } catch { }
            if (!w.PlugCaptured || hovered > 0) w.CapturedIdleSince = 0f;
            else if (w.CapturedIdleSince <= 0f) w.CapturedIdleSince = now;
            if (w.PlugCaptured && (now - w.CapturedAt > CapturedMaxAge || (w.CapturedIdleSince > 0f && now - w.CapturedIdleSince > CapturedIdleClear)))
                w.PlugCaptured = false;
            if (locked != null && !w.WasLocked)
            {
                w.LetGoUntil = now + LetGoAfterSeat;
                if (RegrabOn && w.RegrabRefusedPtr != locked.Pointer) TryArmRegrab(w, locked, locked.Pointer);
                if (KeepOn && w.KeptHand == IntPtr.Zero) StartKeep(w, locked, now);
            }
            else if (locked == null && w.WasLocked)
            {
                DisarmRegrab(w);
                RestoreHost(w);
            }
            w.WasLocked = locked != null;
            if (w.KeptHand != IntPtr.Zero)
            {
                if (locked == null) KeepToEject(w);
                else TickKeep(w, now);
            }
            if (w.LateKeepHand != IntPtr.Zero) TickLateKeep(w, now);
        }

        //  Hand Stays On Mag: the hand that clicked the mag in, still gripping, is moved from the mag
        //  onto the gun's mag grip (or, without it, tied to the gun by our own joint) and kept there.
        private static void StartKeep(Well w, Plug locked, float now)
        {
            Hand hand = w.ClickHand == IntPtr.Zero || now - w.ClickHandAt > KeepClickWindow ? null : Grips.LocalHandByPtr(w.ClickHand);
            AmmoPlug plug = locked.TryCast<AmmoPlug>();
            Magazine mag = plug == null ? null : plug.magazine;
            if (hand == null || mag == null || w.GunRb == null || Grips.GripForce(hand) < KeepMinGrip) return;
            // A hand that just came off the gun, or that the gun's own hold will take, is watched
            // for the gun's hold taking it late.
            if (HandCameOffGun(w, hand, mag, now) || GunHoldWillTake(Grips.GunHand(w), hand)) WatchGunHold(w, hand.Pointer, now);
            if (w.GunHoldGO != IntPtr.Zero || Builtins.MagHasOwnSlide(mag, plug.GetInstanceID())) return;
            // A hand palming a spare (ours, or the mag's own palm) stays free to take the spare.
            if (Palms.Has(hand.Pointer) || w.ClickOwnPalm) return;
            Grips.LetGoOf(mag, IntPtr.Zero);
            w.KeptHand = hand.Pointer;
            w.KeptSince = now;
            w.KeptMag = mag;
            w.KeptRb = Grips.BodyOf(hand);
            w.KeptGunHost = w.Socket.host;
            Grips.Keep(w.KeptRb);
            Grip proxy = w.Socket.proxyGrip;
            string report = "";
            if (Hooks.ProxyHooksOk && !Hooks.ProxySuppressBroken && proxy != null)
            {
                w.KeepProxy = true;
                w.KeptProxy = proxy;
                w.KeptPlug = plug;
                w.KeptPlugPtr = plug.Pointer;
                ArmProxy(w);
                if (!Grips.ProxyGrab(hand, proxy, mag, plug, w.GunRb, out report)) { DisarmProxy(w); ClearProxy(w); }
            }
            if (!w.KeepProxy)
            {
                w.KeptJoint = Grips.MakeHold(w.KeptRb, w.GunRb);
                w.KeptCtrl = Grips.ControllerOf(hand);
                if (w.KeptCtrl != null) w.KeptCtrlOff = w.KeptCtrl.InverseTransformPoint(w.KeptRb.position);
            }
            Stats.HandsKept++;
            if (L.Tracing) L.T($"KEEP     '{Names.Of(w.Socket)}' hand stays on the mag ({(w.KeepProxy ? "mag grip" : "joint")}){report}");
        }

        //  A hand grabbed a mag that sits in a well: in the moment after its click, with no keep on
        //  it, the hand is made to let go so the fresh mag is not pulled straight back out.
        internal static void NoteGrabOnSeated(AmmoPlug plug, Hand hand)
        {
            AmmoSocket s = plug == null || plug._lastSocket == null ? null : plug._lastSocket.TryCast<AmmoSocket>();
            Well w = s == null ? null : Get(s);
            if (w == null || hand == null || w.KeptHand == hand.Pointer) return;
            if (Rails.Now < w.LetGoUntil) LetGo(w);
        }

        //  A force pull by this hand: a grab confirmed soon after is the pull landing, not a grab
        //  of a seated mag.
        internal static void OnForcePull(ForcePullGrip pull, Hand hand)
        {
            if (pull == null || hand == null) return;
            Magazine mag = pull.GetComponentInParent<Magazine>();
            _pullHand = hand.Pointer;
            _pullMag = mag == null ? IntPtr.Zero : mag.Pointer;
            _pullAt = Time.unscaledTime;
            // A mag riding a rail is let go of it, so the pull takes it.
            if (mag != null && mag.magazinePlug != null) Rails.RequestFree(mag.magazinePlug);
            if (L.Tracing && Time.unscaledTime >= _nextPullLog) { _nextPullLog = Time.unscaledTime + 1f; L.T($"PULL     force pull of '{Names.Of(pull)}'"); }
        }

        //  A grab of an armed well's loaded mag: the hand is taken into the well's mag grip hold
        //  instead of pulling the mag out.
        internal static void OnGrabConfirm(Grip grip, Hand hand)
        {
            if (grip == null || hand == null || !RegrabOn) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < _regrab.Count; i++)
            {
                Well w = _regrab[i];
                Magazine mag = SeatedMag(w, out AmmoPlug plug);
                if (mag == null || plug == null || plug.Pointer != w.RegrabPlugPtr || mag.grip == null || mag.grip.Pointer != grip.Pointer) continue;
                // The landing of a force pull on this mag is a pull, not a grab-back.
                if (_pullHand == hand.Pointer && _pullMag == mag.Pointer && now - _pullAt < PullWindow) return;
                if (!Grips.IsLocalHand(hand) || w.KeptHand != IntPtr.Zero) return;
                w.KeepProxy = true;
                w.KeptProxy = w.RegrabProxy;
                w.KeptPlug = plug;
                w.KeptPlugPtr = plug.Pointer;
                w.KeptMag = mag;
                w.KeptRb = Grips.BodyOf(hand);
                w.KeptGunHost = w.Socket.host;
                Grips.Keep(w.KeptRb);
                w.KeptHand = hand.Pointer;
                w.KeptSince = now;
                w.KeepPending = true;
                w.KeepPendingSince = now;
                w.KeepFromRegrab = true;
                ArmProxy(w);
                if (L.Tracing) L.T($"KEEP     '{Names.Of(w.Socket)}' grabbed the loaded mag: into the mag grip hold");
                return;
            }
        }

        //  The eject postfix: a kept hand ends on the same beat, the ejected mag loses its push and,
        //  when it is still up the well, rides out on the rail. With Mag Slide off the eject is left to
        //  the game.
        internal static void OnEjectPlug(AlignPlug plug)
        {
            AmmoPlug ap = plug == null ? null : plug.TryCast<AmmoPlug>();
            AmmoSocket s = ap == null || ap._lastSocket == null ? null : ap._lastSocket.TryCast<AmmoSocket>();
            Well w = s == null ? null : Get(s);
            if (w == null || Prefs.Slide == null || !Prefs.Slide.Value) return;
            if (ap.magazine != null) w.LastMag = ap.magazine;
            if (w.KeptHand != IntPtr.Zero) KeepToEject(w);
            DisarmRegrab(w);
            w.WasLocked = false;
            if (!GentleEject(w)) Rails.TryRelatchEjected(w);
        }

        //  The gun's own mag hold took the hand: learned for this model, so later keeps leave it be.
        private static void LearnGunHold(Well w, Hand hand)
        {
            try
            {
                GameObject go = hand.m_CurrentAttachedGO;
                w.GunHoldGO = go == null ? IntPtr.Zero : go.Pointer;
                w.GunHoldHand = hand.Pointer;
            }
            catch { }
            Stats.HoldsLeftToGun++;
            Builtins.Learn(w, Builtins.Kind.OwnHold, "took the hand off a kept mag", true);
        }

        //  The keep's state for the report, or null with no hand kept.
        private static string KeepState(Well w)
        {
            if (w.KeptHand == IntPtr.Zero) return null;
            return $"keep: {(w.KeepProxy ? "mag grip" : "joint")} hand held {Rails.Now - w.KeptSince:F1}s"
                + $"{(w.KeepPending ? " (grab pending)" : "")}{(w.KeepFromRegrab ? " (grabbed again)" : "")}{(w.KeptEjecting ? " (riding out)" : "")}";
        }

        //  Diagnostic (/diag): a one-line reading of what grabbing a seated mag would see

        internal static string GrabReport(Well w)
        {
            // Builds a one-line, pipe-separated report. Each part falls back to its own text if
            // reading it throws, and the whole report becomes "?" on an outer failure.
            try
            {
                Plug lockedPlug = w.Socket.LockedPlug;
                // Only a locked plug counts as loaded. LastMag is not used here.
                if (lockedPlug == null) return "well is empty";
                AmmoPlug plug = lockedPlug.TryCast<AmmoPlug>();
                Magazine mag = plug == null ? null : plug.magazine;
                if (mag == null) return "loaded, but no Magazine behind the plug";

                string host = "no interactableHost";
                try
                {
                    InteractableHost h = mag.interactableHost;
                    if (h != null)
                    {
                        // -1/-1 means the collider list could not be read. Otherwise "on" counts
                        // the enabled ones.
                        int total = -1, on = -1;
                        try
                        {
                            Il2CppArrayBase<Collider> arr = h.Colliders;
                            if (arr != null)
                            {
                                total = arr.Length;
                                on = 0;
                                for (int i = 0; i < arr.Length; i++)
                                    if (arr[i] != null && arr[i].enabled) on++;
                            }
                        }
                        catch { }
                        host = $"host disabled={h.IsInteractionDisabled} attached={h.IsAttached} colliders={on}/{total} on";
                    }
                }
                catch { }

                string grip = "no grip";
                try
                {
                    Grip g = mag.grip;
                    if (g != null)
                    {
                        // Only trigger colliders on the grip are counted.
                        int on = 0, tot = 0;
                        try
                        {
                            Il2CppArrayBase<Collider> gs = g.GetComponents<Collider>();
                            if (gs != null)
                                for (int i = 0; i < gs.Length; i++)
                                    if (gs[i] != null && gs[i].isTrigger) { tot++; if (gs[i].enabled) on++; }
                        }
                        catch { }
                        grip = $"grip enabled={g.enabled} active={g.gameObject.activeInHierarchy} triggers={on}/{tot} on";
                    }
                }
                catch { }

                string pg = "no proxyGrip";
                try
                {
                    Grip p = plug.proxyGrip;
                    if (p != null)
                        pg = $"proxyGrip enabled={p.enabled} active={p.gameObject.activeInHierarchy}";
                }
                catch { }

                return $"{host} | {grip} | {pg}";
            }
            catch { return "?"; }
        }
        /// <summary>
        /// Writes the /diag report to the log: a settings line, up to ten wells nearest to the
        /// player, then hook and hand-keep state.
        /// </summary>
        internal static void Diagnose()
        {
            try
            {
                L.M($"[diag] {Mod.Title} {Mod.Version} | settings: {Prefs.Summary()}");
                // Sweeping first brings sockets that were never seen spawning into the report.
                Sweep();
                List<Well> ws = new(Snapshot());

                //  Order: the gun in your hand first, then by distance from the head.
                Vector3 head = Vector3.zero;
                bool haveHead = false;
                try
                {
                    Transform h = BoneLib.Player.Head;
                    if (h != null)
                    {
                        head = h.position;
                        haveHead = true;
                    }
                }
                catch { }

                // Sort keys: -1 for the gun in hand, squared distance from the head otherwise, and
                // 1e6 when neither can be read. Squared distance sorts the same as distance.
                // Example: 2 m gives 4 and 3 m gives 9.
                Dictionary<Well, float> keys = new(ws.Count);
                for (int i = 0; i < ws.Count; i++)
                {
                    float d = 1e6f;
                    try
                    {
                        Well w = ws[i];
                        if (InYourHand(w)) d = -1f;
                        else if (haveHead && w.Socket != null)
                        {
                            Vector3 to = w.Socket.transform.position - head;
                            d = to.sqrMagnitude;
                        }
                    }
                    catch { }
                    keys[ws[i]] = d;
                }
                // The keys are worked out once beforehand, so the comparison never touches Unity
                // objects.
                ws.Sort((a, b) => keys[a].CompareTo(keys[b]));

                //  Print at most ten wells still in a scene; count the rest.
                int shown = 0;
                int cut = 0;
                for (int i = 0; i < ws.Count; i++)
                {
                    Well w = ws[i];
                    if (w.Socket == null) continue;
                    bool alive;
                    // A socket whose object is no longer in a valid scene, or whose read throws,
                    // is skipped and not counted.
                    try { alive = w.Socket.gameObject.scene.IsValid(); }
                    catch { continue; }
                    if (!alive) continue;                           // left the scene since the sweep

                    // Past ten, wells are only counted, and their geometry is not derived.
                    if (shown >= 10) { cut++; continue; }
                    // Printing can change state: it derives geometry and primes built-in data for
                    // shown wells that lack them.
                    Geom.Ensure(w);
                    if (!w.ModelPrimed) Builtins.Prime(w);
                    Builtins.OwnHoldNow(w);
                    shown++;

                    string trg = "none";
                    if (w.Trigger != null)
                    {
                        float rNow = -1f; bool onNow = false;
                        try { rNow = w.Trigger.radius; onNow = w.Trigger.enabled; } catch { }
                        trg = $"r={rNow:F3} on={onNow} (orig {w.OrigTriggerRadius:F3})";
                    }
                    string rail = w.HasGeom
                        ? $"len={w.RailLen:F4} axisSL=({w.AxisSL.x:F3},{w.AxisSL.y:F3},{w.AxisSL.z:F3}) from {w.GeomSource}{(w.GeomChecked ? " (checked)" : "")}"
                            + (w.SeatAtSocket ? $" | seats at the socket, mouth {w.MouthOffset * 100f:F1} cm" : "")
                            + (w.SignChecked ? "" : " | direction still a guess")
                            + (ShellSlides(w) ? " | SHELL PORT: shells slide in on the rail" + (TubeFull(w) ? " (tube full)" : "")
                              : (w.SingleRound ? " | SINGLE ROUNDS: tight native catch, no rail" : ""))
                        : "NO RAIL (" + (w.LastFailWhy ?? "not derived yet") + "; falls back to the tight native catch)";
                    if (w.Trigger == null)
                        rail += " | NO CAPTURE TRIGGER to own, left stock (gun has its own insert system?)";
                    // Checked again per well, in its own try block, for the label.
                    bool inHand = false; try { inHand = InYourHand(w); } catch { }

                    L.M($"[diag] '{Names.Of(w.Socket)}'{(inHand ? " (in your hand)" : "")} rail: {rail} | built-in: {Builtins.Describe(w)} | pistol={IsPistol(w)} | trigger {trg} | endDistance={w.OrigEndDistance:F4} influence={w.OrigInfluence:F3}");
                    L.M("[diag]   loaded mag: " + GrabReport(w));
                    string keepSt = KeepState(w);
                    if (keepSt != null) L.M("[diag]   " + keepSt);
                    string railSt = Rails.Describe(w);
                    if (railSt != null) L.M("[diag]   " + railSt);
                }
                if (shown == 0)
                    L.M("[diag] no mag wells in the world yet. Hold or spawn a gun, then press Write Report again.");
                else
                    L.M($"[diag] dumped {shown} of {shown + cut} mag well(s) in the level (the gun in your hand and the nearest first), {AsleepCount} pooled away. Insert Depth {Prefs.DepthFrac * 100f:F0}%, Catch {Prefs.CatchDist * 1000f:F0} mm.");

                L.M("[diag] " + Palms.Diagnose());
                L.M("[diag] " + Perf.Report() + $", steps over 4 ms since load: {Perf.SlowSteps}");
                L.M($"[diag] hooks: capture={Hooks.CaptureHooksOk} grab={Grips.HooksOk}/{Grips.HooksProven} awake={AwakeProven} pool={PoolHookOk} swap guard={SwapGuard.Installed} "
                    + $"mag grip={Hooks.ProxyHooksOk}{(Hooks.ProxySuppressBroken ? " (pull-out suppression broke this session: keeps use the plain hold)" : "")} "
                    + $"grab again={Hooks.RegrabHookOk} two-hand release={Hooks.DesyncHookOk} hand drawing={Palms.HandHookOk}"
                    + (Hooks.Broken.Count > 0 ? " | not working: " + string.Join(", ", Hooks.Broken) : ""));
                L.M($"[diag] keep hand: on={KeepOn} grab loaded={RegrabOn} lock={LockOn} | loaded mags armed={_regrab.Count} "
                    + $"hands locked={Grips.LockedCount} releases held back={Hooks.DesyncsSuppressed}");
            }
            catch (Exception e) { L.W("diagnose failed: " + e.Message); }
        }

        // whether this gun is the one in your hand right now (its host held by one of your hands)
        private static bool InYourHand(Well w)
        {
            // A gun with no host, or a well with no socket, is never in your hand.
            Gun gun = w.Socket == null ? null : w.Socket.gun;
            InteractableHost host = gun == null ? null : gun.host;
            if (host == null) return false;
            // Either of the player's two hands holding the gun's host counts.
            return Grips.HostHeldBy(host, Grips.PtrOf(BoneLib.Player.LeftHand))
                || Grips.HostHeldBy(host, Grips.PtrOf(BoneLib.Player.RightHand));
        }

        /// <summary>
        /// One armed mag-grip hold: the plug and hand as native pointers, plus the well it belongs
        /// to, which DisarmProxy matches on.
        /// </summary>
        private sealed class ProxyHold
        {
            public IntPtr Plug;
            public IntPtr Hand;
            public Well W;
        }
    }
}
