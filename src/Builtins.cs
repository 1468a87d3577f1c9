/*
 * Detects, per gun model, whether a gun or its seated magazine brings its own loading slide or its
 * own mag hold, and makes the wells step aside for it. Findings live in two static caches: one
 * keyed by model key, which holds the strongest kind seen, and one keyed by plug instance id,
 * which says whether a mag carries slide parts. Prime runs once per well, derives the model key
 * and re-applies inherited findings. Learn primes if needed, then applies and records. Describe
 * and Summary report what was found, and Forget, Reprime and ClearLevel reset the caches and
 * per-well flags.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace MagSlide
{
    /// <summary>
    /// A gun that already supplies its own way of loading or holding its mag, where
    /// the rail's help would fight it.
    ///   OwnSlide  The gun or its mag brings its own loading system, or its mag well
    ///             has no usable normal catch. The rail leaves such a well alone.
    ///   OwnHold   The gun has its own mag hold part, found by name, or one learned
    ///             with <see cref="Builtins.HandTaken"/>: the hand moves off the keep
    ///             onto the gun right after the click.
    /// </summary>
    internal static class Builtins
    {
        /// <summary>
        /// The order matters: Record compares kinds numerically, so OwnSlide (2) outranks OwnHold
        /// (1), which outranks None (0).
        /// </summary>
        internal enum Kind { None, OwnHold, OwnSlide }

        // Keyed by the model, not the socket, so what one gun of a model has the
        // rest have too.
        private static readonly Dictionary<string, Found> _guns = new Dictionary<string, Found>();

        // By the instance id of the mag's plug: whether that mag carries its own
        // slide system.
        private static readonly Dictionary<int, bool> _mags = new Dictionary<int, bool>();

        // Part names that mark a mag's own slide system.
        private static readonly string[] SlideParts = { "slide_system", "joint_maker", "gunlatcher", "hand_ignorer" };

        private sealed class Found
        {
            public Kind Kind;
            public string Name;
            public string How;
            /// <summary>
            /// Only entries with Inherit set are re-applied by Prime to wells of the same model met
            /// later.
            /// </summary>
            public bool Inherit;   // learned from what the gun did, so every well of the model gets it
        }

        internal static bool On => Prefs.Detect == null || Prefs.Detect.Value;

        // === WHICH GUN THIS IS ============================================
        /// <summary>
        /// Looked at the first time a well is met: the gun's model key and name,
        /// whatever is already known about that model, and whether the well's own
        /// normal catch is missing or switched off.
        /// </summary>
        internal static void Prime(Well w)
        {
            // Set before anything else, so a throwing key lookup or an early return still marks
            // the well as primed and Learn does not prime it again.
            w.ModelPrimed = true;
            try
            {
                w.ModelKey = KeyOf(w.Socket, out string name);
                w.ModelName = name;
            }
            catch { }
            // With detection off, or no key derivable, nothing is re-applied or recorded for this
            // well.
            if (!On || w.ModelKey == null) return;
            // Re-applies an inherited finding as learned: an own slide makes the well left alone,
            // and an own hold sets OwnHoldLearned without a fresh scan.
            if (_guns.TryGetValue(w.ModelKey, out Found about) && about.Inherit) Apply(w, about.Kind, true);
            // A well flagged foreign by detection is skipped here; only one that was marked
            // foreign some other way counts as a switched-off catch.
            if (w.ForeignSystem && !w.ForeignByDetect)
            {
                Record(w, Kind.OwnSlide, "its mag well's normal catch is switched off", false);
                return;
            }
            if (w.Trigger == null)
                Record(w, Kind.OwnSlide, "its mag well has no normal catch", false);
        }

        /// <summary>
        /// The model key of the gun a socket belongs to: its crate's barcode when it
        /// has one, else "name:" and the gun's name. The name comes from the crate's
        /// title, the pooled object, the gun or the socket, whichever is found first.
        /// </summary>
        private static string KeyOf(AmmoSocket s, out string name)
        {
            name = null;
            try
            {
                // A barcode, when present, is returned as the key itself without the "name:"
                // prefix, so barcode keys and name keys cannot collide.
                Il2CppSLZ.Marrow.Pool.Poolee pool = s.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if (pool != null)
                {
                    name = CleanName(pool.name);
                    Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate = pool.SpawnableCrate;
                    Il2CppSLZ.Marrow.Warehouse.Barcode c = crate == null ? null : crate.Barcode;
                    string id = c == null ? null : c.ID;
                    if (!string.IsNullOrEmpty(id))
                    {
                        // The crate title overrides the pooled object's name only for display; the
                        // key stays the barcode.
                        try { string t = StripTags(crate.Title); if (!string.IsNullOrEmpty(t)) name = t; } catch { }
                        return id;
                    }
                }
            }
            catch { }
            if (string.IsNullOrEmpty(name))
            {
                // Fallbacks run in order (gun name, then the socket's name) until one is
                // non-empty; with none at all, the result is null and Prime records nothing.
                try { Gun g = s.gun; if (g != null) name = CleanName(g.name); } catch { }
            }
            if (string.IsNullOrEmpty(name)) name = CleanName(Names.Of(s));
            return string.IsNullOrEmpty(name) ? null : "name:" + name;
        }

        internal static string CleanName(string n)
        {
            if (string.IsNullOrEmpty(n)) return n;
            // Example: "Rifle(Clone) [3]" loses "(Clone)" to become "Rifle [3]". " [" is found at
            // index 5 and the name ends with "]", so it is cut to "Rifle".
            n = n.Replace("(Clone)", "");
            int b = n.LastIndexOf(" [", System.StringComparison.Ordinal);
            // b > 0 keeps a name that starts with " [" intact.
            if (b > 0 && n.EndsWith("]", System.StringComparison.Ordinal)) n = n.Substring(0, b);
            return n.Trim();
        }

        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Drops everything from '<' to the next '>', so "<b>Gun</b>" becomes "Gun". A '>'
            // outside a tag is dropped too.
            var o = new System.Text.StringBuilder(s.Length);
            bool tag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (!tag) o.Append(c);
            }
            return o.ToString().Trim();
        }

        /// <summary>
        /// The top of the gun's hierarchy: its pooled object, or else the gun's own
        /// rigidbody when that is not part of the player's rig.
        /// </summary>
        private static Transform RootOf(Well w)
        {
            try
            {
                Il2CppSLZ.Marrow.Pool.Poolee pool = w.Socket.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if (pool != null) return pool.transform;
            }
            catch { }
            try
            {
                // A rigidbody that belongs to the player's rig is rejected, so a part search never
                // walks the player's own hierarchy.
                if (w.GunRb != null && !Geom.IsRigBody(w.GunRb))
                    return w.GunRb.transform;
            }
            catch { }
            return null;
        }

        private static Transform FindPart(Transform root, string[] parts)
        {
            if (root == null) return null;
            try
            {
                // The true argument includes inactive children, so parts switched off at the
                // moment are still found.
                Il2CppArrayBase<Transform> all = root.GetComponentsInChildren<Transform>(true);
                if (all == null) return null;
                for (int i = 0; i < all.Length; i++)
                {
                    Transform t = all[i];
                    if (t == null) continue;
                    string n = t.name;
                    if (string.IsNullOrEmpty(n)) continue;
                    n = n.ToLowerInvariant();
                    for (int j = 0; j < parts.Length; j++)
                        if (n.Contains(parts[j])) return t;
                }
            }
            catch { }
            return null;
        }

        // === OUR OWN MAG CAN HAVE ONE ========================================
        /// <summary>
        /// Whether the mag seated in this well brings its own slide system.
        /// </summary>
        internal static bool SeatedOwnSlide(Well w)
        {
            if (!On) return false;
            Magazine mag = Wells.SeatedMag(w, out AmmoPlug plug);
            if (mag == null || plug == null) return false;
            int id = 0;
            // If the instance id cannot be read, 0 is used as the cache key.
            try { id = plug.GetInstanceID(); } catch { }
            return MagHasOwnSlide(mag, id);
        }

        internal static bool MagHasOwnSlide(Magazine mag, int plugId)
        {
            if (!On || mag == null) return false;
            // Cached per plug, so the hierarchy walk happens at most once per mag until the cache
            // is cleared.
            if (_mags.TryGetValue(plugId, out bool cached)) return cached;
            Transform root = null;
            try
            {
                Il2CppSLZ.Marrow.Pool.Poolee pool = mag.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                // Searches from the pooled root so slide parts placed beside the Magazine
                // component are also seen.
                root = pool != null ? pool.transform : mag.transform;
            }
            catch { }
            bool own = FindPart(root, SlideParts) != null;
            // The whole cache is dropped once it holds more than 512 entries, bounding its size;
            // dropped mags are simply searched again.
            if (_mags.Count > 512) _mags.Clear();
            _mags[plugId] = own;
            if (own)
            {
                string n = "?"; try { n = CleanName(root != null ? root.name : mag.name); } catch { }
                // Recorded under a "mag:" key, which makes Record log the mag-specific message.
                Record("mag:" + n, n + " (magazine)", Kind.OwnSlide,
                    "it carries its own slide system", false);
                L.T($"BUILT-IN mag '{n}' carries its own slide system: the rail leaves it to that");
            }
            return own;
        }

        // === THE GUN'S OWN MAG HOLD, WHERE THAT CAN BE SEEN ===========
        /// <summary>
        /// Whether the gun in this well has, right now, its own mag hold: either one
        /// learned, or a part found once by name that is active at the moment.
        /// </summary>
        internal static bool OwnHoldNow(Well w)
        {
            if (!On || w == null) return false;
            // A learned hold counts regardless of whether the part is active.
            if (w.OwnHoldLearned) return true;
            if (!w.HoldScanned)
            {
                // Marked before the search, so the name scan runs once per well even when it finds
                // nothing or throws.
                w.HoldScanned = true;
                Magazine held = Wells.SeatedMag(w, out AmmoPlug _p);
                Transform heldT = null;
                // Only a mag that is actually inserted is excluded from the search, so its own
                // parts cannot be taken for the gun's hold.
                try { if (held != null && held.isMagazineInserted) heldT = held.transform; } catch { }
                w.HoldPart = FindHoldPart(RootOf(w), heldT);
                if (w.HoldPart != null)
                {
                    string n = "?"; try { n = w.HoldPart.name; } catch { }
                    // Recorded with inherit false, so Apply does not set OwnHoldLearned, and the
                    // answer keeps following whether the part is active.
                    Learn(w, Kind.OwnHold, $"it has a mag hold built in ('{n}')", false);
                }
            }
            if (w.HoldPart == null) return false;
            try { return w.HoldPart.gameObject.activeInHierarchy; }
            catch { w.HoldPart = null; return false; }
        }

        /// <summary>
        /// The gun's mag hold part, looked for by name among all its parts, skipping
        /// the parts of the mag that is seated in it.
        /// </summary>
        private static Transform FindHoldPart(Transform root, Transform skip)
        {
            if (root == null) return null;
            try
            {
                var skipObj = new HashSet<nint>();
                if (skip != null)
                {
                    Il2CppArrayBase<Transform> sk = skip.GetComponentsInChildren<Transform>(true);
                    if (sk != null)
                        for (int k = 0; k < sk.Length; k++)
                            if (sk[k] != null) skipObj.Add(sk[k].Pointer);
                }
                // A part whose name starts with the hold's word wins at once; a part
                // that only contains it is kept as a fallback.
                Transform loose = null;
                Il2CppArrayBase<Transform> all = root.GetComponentsInChildren<Transform>(true);
                if (all == null) return null;
                for (int i = 0; i < all.Length; i++)
                {
                    Transform t = all[i];
                    if (t == null) continue;
                    if (skipObj.Contains(t.Pointer)) continue;
                    string n = t.name;
                    if (string.IsNullOrEmpty(n)) continue;
                    n = n.ToLowerInvariant();
                    // "magholder" also starts with "maghold", so this skip must come before the
                    // prefix test or the socket would win.
                    if (n.Contains("magholder")) continue;   // the socket the mag must never be taken for
                    if (n.StartsWith("maghold", System.StringComparison.Ordinal)) return t;   // MagHold or MagHolding
                    if (loose == null && (n.Contains("maghold") || n.Contains("mag hold") || n.Contains("mag_hold")))
                        loose = t;
                }
                return loose;
            }
            catch { return null; }
        }

        // === TAKEN, WHEN THE HAND MOVES OFF THE KEEP ================================
        /// <summary>
        /// A hand that, right after a keep, is still squeezing and holds a part of
        /// the gun or its seated mag: the gun holds its mag itself. Learned once per
        /// gun model and kept.
        /// </summary>
        internal static bool HandTaken(Well w, Hand hand, float now)
        {
            if (!On || w == null || hand == null) return false;
            float age = now - w.KeptSince;
            // A KeptSince of zero or less means no keep has happened. Example: kept at 10.00 and
            // checked at 10.12 gives an age of 0.12, which is within 0.15.
            if (w.KeptSince <= 0f || age > TakenWithin) return false;
            if (Grips.GripForce(hand) < StillSqueezing) return false;
            Magazine held = Wells.SeatedMag(w, out AmmoPlug _p);
            // The hand must hold the gun or its seated mag, not just any object, for the move to
            // count as the gun taking the hand.
            if (!Grips.HoldsGunPart(hand, w.GunRb, held)) return false;
            string onto = Grips.AttachedName(hand);
            Learn(w, Kind.OwnHold,
                $"it took the hand off the keep {age * 1000f:F0} ms after the click" +
                (onto != null ? $", now on '{onto}'" : ""), true);
            // Learned with inherit true, so every later well of this model gets OwnHoldLearned
            // through Prime.
            return true;
        }

        const float TakenWithin = .15f;
        const float StillSqueezing = 0.5f;

        internal static void Learn(Well w, Kind kind, string how, bool inherit)
        {
            if (w == null || kind == Kind.None) return;
            // Priming first makes the model key available, so the finding is stored by model
            // instead of under a per-well fallback key.
            if (!w.ModelPrimed) Prime(w);
            Apply(w, kind, inherit);
            Record(w, kind, how, inherit);
        }

        private static void Record(Well w, Kind kind, string how, bool inherit)
        {
            // A well without a model key is recorded under its own id, so its finding applies to
            // that well only.
            string key = w.ModelKey ?? ("well:" + w.Id);
            string name = w.ModelName ?? CleanName(Names.Of(w.Socket));
            Record(key, name, kind, how, inherit);
        }

        private static void Record(string key, string name, Kind kind, string how, bool inherit)
        {
            // Never downgraded: an own slide outranks an own hold.
            if (_guns.TryGetValue(key, out Found known) && known.Kind >= kind)
            {
                // An equal or lower finding can still switch on Inherit for an existing entry, but
                // it never clears it.
                if (inherit) known.Inherit = true;
                return;
            }
            // Reached only for a new key or a stronger kind, so each model logs once per kind it
            // gains.
            _guns[key] = new Found { Kind = kind, Name = name, How = how, Inherit = inherit };
            if (key.StartsWith("mag:", System.StringComparison.Ordinal))
            {
                L.M($"'{name}' has its own mag slide ({how}). The rail leaves it to that.");
                return;
            }
            L.M(kind == Kind.OwnSlide
                ? $"'{name}' has its own mag slide ({how}). MagSlidePrivate leaves that gun's mag well alone."
                : $"'{name}' has its own mag hold ({how}). With your other hand on its trigger grip the gun holds your hand there; anywhere else, Hand Stays On Mag does.");
        }

        private static void Apply(Well w, Kind kind, bool learned)
        {
            if (kind == Kind.OwnSlide)
            {
                // An own slide is applied whether or not it was learned; only an own hold needs
                // the learned flag.
                Wells.LeaveAlone(w, "the gun has its own mag slide", true);
                return;
            }
            if (kind == Kind.OwnHold && learned) w.OwnHoldLearned = true;
        }

        /// <summary>One line, for the diagnostic dump.</summary>
        internal static string Describe(Well w)
        {
            if (w == null) return "?";
            // Checked in order of strength: a foreign system first, then a learned hold, then a
            // scanned part's state.
            if (w.ForeignSystem)
            {
                return w.ForeignByDetect
                    ? "own mag slide (detected)"
                    : "own mag slide (no usable capture trigger)";
            }
            if (w.OwnHoldLearned) return "own mag hold (learned)";
            if (w.HoldPart != null)
            {
                bool on = false;
                try { on = w.HoldPart.gameObject.activeInHierarchy; } catch { }
                return on ? "own mag hold" : "own mag hold (switched off on the gun)";
            }
            // "not checked yet" means OwnHoldNow has not run its scan for this well.
            return w.HoldScanned ? "none" : "not checked yet";
        }

        /// <summary>The line listing the guns met so far that have their own slide or hold.</summary>
        internal static string Summary()
        {
            var slides = new List<string>();
            var holds = new List<string>();
            foreach (var kv in _guns)
            {
                if (kv.Value.Kind == Kind.OwnSlide) slides.Add(kv.Value.Name);
                else if (kv.Value.Kind == Kind.OwnHold) holds.Add(kv.Value.Name);
            }
            if (slides.Count + holds.Count == 0)
                return On
                    ? "No guns with their own mag slide or mag hold found yet. Grab one and load it."
                    : "Off. Turn on Let Guns Use Own Slide to find them.";
            // Every known entry is written to the log in full, while the returned line is
            // shortened by Few.
            foreach (var kv in _guns)
                L.M($"built-in: '{kv.Value.Name}' {(kv.Value.Kind == Kind.OwnSlide ? "own mag slide" : "own mag hold")} ({kv.Value.How})");
            var s = new System.Text.StringBuilder();
            if (holds.Count > 0) s.Append($"Own mag hold: {Few(holds)}.");
            if (slides.Count > 0) { if (s.Length > 0) s.Append(' '); s.Append($"Own mag slide: {Few(slides)}."); }
            return s.ToString();
        }

        private static string Few(List<string> names)
        {
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            if (names.Count <= 4) return string.Join(", ", names);
            // Example: with 6 names, the first 4 in case-insensitive order are joined and " and 2
            // more" is appended.
            return string.Join(", ", names.GetRange(0, 4)) + $" and {names.Count - 4} more";
        }

        // === LOOKING AGAIN =================================================
        /// <summary>
        /// Forgets everything learned: the models and mags, and what each well has
        /// recorded about its own hold and a detected own slide.
        /// </summary>
        internal static void Forget()
        {
            _guns.Clear();
            _mags.Clear();
            // Per-well state learned by detection is reset, but a foreign flag that detection did
            // not set is kept.
            Wells.ForEachRecord(w =>
            {
                w.OwnHoldLearned = false;
                w.HoldScanned = false;
                w.HoldPart = null;
                w.GunHoldGO = System.IntPtr.Zero;
                if (w.ForeignByDetect) { w.ForeignByDetect = false; w.ForeignSystem = false; }
            });
        }

        internal static void Reprime()
        {
            // Only clears the flag, so each well re-derives its key and re-applies findings the
            // next time Prime runs.
            Wells.ForEachRecord(w => w.ModelPrimed = false);
        }

        /// <summary>
        /// Only the per-plug mag cache is cleared; model findings are kept.
        /// </summary>
        internal static void ClearLevel() => _mags.Clear();
    }
}
