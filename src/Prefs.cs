/*
 * Defines the mod's MelonPreferences category, keeps each entry in a static field, and gives the
 * rest of the mod clamped, typed getters to read instead of raw values. Init must run first. It
 * creates or loads every entry, pulls out-of-range numbers and unparseable enum strings back to
 * valid values, rebuilds the stuck-gun set from its comma list, deletes obsolete keys and saves.
 * The getters clamp again on every read, because menu code can write values after Init, and
 * several fall back to the defaults while their entry is still null. SetStuckWay, SetStuckGun and
 * Defaults change values and save at once.
 */
using MelonLoader;
using UnityEngine;

namespace MagSlide
{
    // One settings category: what the mod does and how it feels.
    internal static class Prefs
    {
        /// <summary>
        /// Each setting has a Min, Max and Def triple, and every Def lies inside its range. Init
        /// and the getters clamp to Min and Max. Catch is in metres, so the default 0.03 is 30 mm.
        /// </summary>
        internal const float CatchMin = 0.001f;
        internal const float CatchMax = 0.08f;
        internal const float CatchDef = 0.03f;

        /// <summary>
        /// This is a fraction of the insert travel, not a distance. Summary prints the default 0.75
        /// as 75%.
        /// </summary>
        internal const float DepthMin = 0.4f;
        internal const float DepthMax = 1.0f;
        internal const float DepthDef = 0.75f;

        internal const float FrictionMin = 0f;
        internal const float FrictionMax = 20f;
        internal const float FrictionDef = 4f;

        internal const float VibeMin = 0.05f;
        internal const float VibeMax = 1f;
        internal const float VibeDef = 0.4f;

        /// <summary>
        /// Measured in metres per second, per the entry text. The guard's slam threshold can go no
        /// lower than 1.
        /// </summary>
        internal const float SlamMin = 1f;
        internal const float SlamMax = 15f;
        internal const float SlamDef = 3f;

        /// <summary>
        /// A unitless multiplier where 1 is normal speed. Summary prints the default as 100%.
        /// </summary>
        internal const float PalmSpeedMin = 0.5f;
        internal const float PalmSpeedMax = 2f;
        internal const float PalmSpeedDef = 1f;

        /// <summary>
        /// In metres, so the range 0.01 to 0.04 is 10 to 40 mm.
        /// </summary>
        internal const float PalmReachMin = 0.01f;
        internal const float PalmReachMax = 0.04f;
        internal const float PalmReachDef = 0.02f;

        // Stuck mags and shotgun shells.
        internal const float StuckChanceMin = 0.05f;
        /// <summary>
        /// A fraction, where 1 means every eligible mag sticks.
        /// </summary>
        internal const float StuckChanceMax = 1f;
        internal const float StuckChanceDef = 0.4f;
        internal const float StuckPushMin = 0.01f;
        internal const float StuckPushMax = 0.05f;
        internal const float StuckPushDef = 0.02f;
        /// <summary>
        /// An absolute distance in metres into the loading port, unlike Depth, which is a fraction
        /// of travel.
        /// </summary>
        internal const float ShellDepthMin = 0.03f;
        internal const float ShellDepthMax = 0.08f;
        internal const float ShellDepthDef = 0.055f;
        /// <summary>
        /// ReadStuckGuns matches these names against GunKind ignoring case. Shotgun is not in the
        /// default list.
        /// </summary>
        private const string StuckGunsDef = "Pistol,SMG,AR,AK,BattleRifle,Sniper,Heavy,Unknown";   // guns whose mags can stick
        /// <summary>
        /// Either accepts both ways. StuckByHold and StuckByHand each shut out just one of the
        /// other two values.
        /// </summary>
        internal enum StuckWay { Either, PushHarder, OpenHand }   // how a stuck mag gets through

        /// <summary>
        /// Null until Init. Save and DropDeadKeys swallow the exception they hit if called before
        /// it.
        /// </summary>
        private static MelonPreferences_Category _cat;

        /// <summary>
        /// All entry fields stay null until Init. Only some getters below check for null, so code
        /// that may run earlier must use those.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Slide;
        internal static MelonPreferences_Entry<float> Catch;
        internal static MelonPreferences_Entry<float> Depth;
        internal static MelonPreferences_Entry<float> Friction;
        internal static MelonPreferences_Entry<bool> GunFollows;
        internal static MelonPreferences_Entry<bool> KeepHand;
        internal static MelonPreferences_Entry<bool> Regrab;
        internal static MelonPreferences_Entry<bool> LockHand;

        internal static MelonPreferences_Entry<bool> Palm;
        internal static MelonPreferences_Entry<bool> SmoothPalm;
        internal static MelonPreferences_Entry<string> PalmStyleKey;
        internal static MelonPreferences_Entry<bool> PalmFingers;
        internal static MelonPreferences_Entry<bool> PalmSound;
        internal static MelonPreferences_Entry<bool> PalmVibe;
        internal static MelonPreferences_Entry<bool> PalmSway;
        internal static MelonPreferences_Entry<float> PalmSpeed;
        internal static MelonPreferences_Entry<float> PalmReach;
        internal static MelonPreferences_Entry<bool> PouchPalm;
        internal static MelonPreferences_Entry<bool> PalmTake;

        internal static MelonPreferences_Entry<bool> Vibrate;
        internal static MelonPreferences_Entry<bool> CatchVibe;
        internal static MelonPreferences_Entry<bool> ClickVibe;
        internal static MelonPreferences_Entry<float> VibeStrength;

        internal static MelonPreferences_Entry<bool> SmoothCatch;
        internal static MelonPreferences_Entry<bool> Guard;
        internal static MelonPreferences_Entry<float> GuardSlam;
        internal static MelonPreferences_Entry<bool> Detect;
        internal static MelonPreferences_Entry<bool> VisualLock;
        internal static MelonPreferences_Entry<bool> LockLine;
        internal static MelonPreferences_Entry<bool> Reseat;
        internal static MelonPreferences_Entry<bool> Trace;

        internal static MelonPreferences_Entry<bool> ShellSlide;
        internal static MelonPreferences_Entry<float> ShellDepth;
        internal static MelonPreferences_Entry<bool> GentleEject;
        internal static MelonPreferences_Entry<bool> Stuck;
        internal static MelonPreferences_Entry<float> StuckChance;
        internal static MelonPreferences_Entry<float> StuckPush;
        internal static MelonPreferences_Entry<string> StuckWayKey;
        internal static MelonPreferences_Entry<string> StuckGunsKey;

        /// <summary>
        /// For each CreateEntry, the first argument is the key in the settings file and the second
        /// is the value used when the file has none. The long text is the description. The order
        /// matters: entries must exist before the clamping, parsing and ReadStuckGuns below read
        /// them.
        /// </summary>
        internal static void Init()
        {
            _cat = MelonPreferences.CreateCategory("MagSlide");
            Slide = _cat.CreateEntry("MagSlide", true, null,
                "Mags catch at the bottom of the gun and you push them in yourself");
            Catch = _cat.CreateEntry("CatchDistance", CatchDef, null,
                "How close the mag has to be to the gun before it catches (metres, 0.001 to 0.08)");
            Depth = _cat.CreateEntry("InsertDepth", DepthDef, null,
                "How far you push the mag up before it clicks in (0.4 to 1)");
            Friction = _cat.CreateEntry("SlideFriction", FrictionDef, null,
                "How much a sliding mag drags: how far a shoved mag carries on and how freely an ejected mag drops out (0 to 20)");
            GunFollows = _cat.CreateEntry("GunFollowsMag", true, null,
                "Pushing a caught mag sideways moves the gun with it");
            KeepHand = _cat.CreateEntry("KeepHandOnMag", true, null,
                "After the mag clicks in, your hand stays on it until you let go of grip");
            Regrab = _cat.CreateEntry("RegrabMag", true, null,
                "Grab Without Pulling: grabbing a mag that is in the gun holds it there instead of pulling it out");
            LockHand = _cat.CreateEntry("LockHandOnMag", false, null,
                "The hand holding the mag stays still and only your gun hand aims");

            Palm = _cat.CreateEntry("MagPalming", true, null,
                "Touch the bottom of the mag in your hand to another mag to hold both; after the first goes in, the second is in your hand");
            SmoothPalm = _cat.CreateEntry("SmoothPalming", true, null,
                "A palmed mag glides into your hand instead of appearing there at once");
            PalmStyleKey = _cat.CreateEntry("PalmStyle", PalmStyle.COD.ToString(), null,
                "How the spare mag sits in your hand: COD, Original (shown as Tucked Behind) or VGrip");
            PalmFingers = _cat.CreateEntry("PalmFingers", true, null,
                "While palming, your fingers close on the second mag and rest on it");
            PalmSound = _cat.CreateEntry("PalmSound", true, null,
                "A soft clack when a mag is palmed");
            PalmVibe = _cat.CreateEntry("PalmVibration", true, null,
                "A light tap when a mag is palmed, when it settles in your hand and when it lands in your grip");
            PalmSway = _cat.CreateEntry("PalmSway", false, null,
                "A palmed mag sways a little as your hand moves, as if your fingers were holding it");
            PalmSpeed = _cat.CreateEntry("PalmSpeed", PalmSpeedDef, null,
                "How fast a palmed mag moves into your palm and into your grip (0.5 to 2, 1 = normal)");
            PalmReach = _cat.CreateEntry("PalmReach", PalmReachDef, null,
                "How close the bottom of your mag has to come to another mag to palm it (metres, 0.01 to 0.04)");
            PouchPalm = _cat.CreateEntry("PalmFromPouch", true, null,
                "Touch the bottom of the mag in your hand to your ammo pouch to palm a fresh mag from it");
            PalmTake = _cat.CreateEntry("TakeFromPalm", true, null,
                "Close your other empty hand on a palmed mag to take it out of your palm");

            Vibrate = _cat.CreateEntry("SlideVibration", true, null,
                "Your controllers buzz while a mag slides");
            VibeStrength = _cat.CreateEntry("VibrationStrength", VibeDef, null,
                "How strong the slide buzz is (0.05 to 1)");
            CatchVibe = _cat.CreateEntry("CatchVibration", true, null,
                "Your controller taps when a mag catches the rail or comes off it");
            ClickVibe = _cat.CreateEntry("ClickVibration", true, null,
                "The hand pushing the mag feels a short click when it goes in");

            SmoothCatch = _cat.CreateEntry("SmoothCatchV2", true, null,
                "A caught mag eases into line as you push it in, instead of jumping into place");
            Guard = _cat.CreateEntry("SwapGuard", true, null,
                "A new mag touched to a loaded gun no longer knocks the loaded one out, unless slammed in");
            GuardSlam = _cat.CreateEntry("SlamSpeed", SlamDef, null,
                "How hard (m/s) a new mag has to be slammed into a loaded gun to swap it anyway (1 to 15)");
            Detect = _cat.CreateEntry("DetectBuiltIns", true, null,
                "Guns that already have their own mag slide or mag hold keep using it");
            VisualLock = _cat.CreateEntry("VisualLock", true, null,
                "A sliding mag is always shown lined up with the gun, so it never looks like it goes through it");
            LockLine = _cat.CreateEntry("LockSideways", true, null,
                "A caught mag only moves up and down the mag well, never sideways");
            Reseat = _cat.CreateEntry("ReseatGrip", true, null,
                "With Ease Mag Into Line off: your grip is reset when the catch lines the mag up in your hand");
            Trace = _cat.CreateEntry("TraceInserts", false, null,
                "Log Every Reload: writes every catch and reload to the log (for bug reports)");
            ShellSlide = _cat.CreateEntry("ShellSliding", true, null,
                "Shotgun shells catch at the loading port and you push them in yourself, like mags");
            ShellDepth = _cat.CreateEntry("ShellDepth", ShellDepthDef, null,
                "How far a shell goes into the loading port before it clicks in (metres, 0.03 to 0.08)");
            GentleEject = _cat.CreateEntry("GentleEject", true, null,
                "An ejected mag just drops out of the gun instead of being thrown out");
            Stuck = _cat.CreateEntry("StuckMags", true, null,
                "Like in COD, a mag sometimes sticks partway in and needs a firm push or a palm slap (not shotgun shells)");
            StuckChance = _cat.CreateEntry("StuckChance", StuckChanceDef, null,
                "How often a mag sticks (0.05 to 1, 1 = every time)");
            StuckPush = _cat.CreateEntry("StuckPush", StuckPushDef, null,
                "How far past the stuck point your hand has to push to get the mag through (metres, 0.01 to 0.05)");
            StuckWayKey = _cat.CreateEntry("StuckUnstick", StuckWay.Either.ToString(), null,
                "How a stuck mag gets through: PushHarder (keep holding it and push harder), OpenHand (let go and push or slap it in with your open hand) or Either");
            StuckGunsKey = _cat.CreateEntry("StuckGunTypes", StuckGunsDef, null,
                "Gun types whose mags can get stuck: Pistol, SMG, AR, AK, BattleRifle, Sniper, Shotgun, Heavy (LMG), Unknown (other guns)");

            // A value edited by hand in the file can be out of range. Writing the clamped value
            // back keeps it in range for the save too, so a CatchDistance of 0.5 becomes 0.08.
            Catch.Value = Mathf.Clamp(Catch.Value, CatchMin, CatchMax);
            Depth.Value = Mathf.Clamp(Depth.Value, DepthMin, DepthMax);
            Friction.Value = Mathf.Clamp(Friction.Value, FrictionMin, FrictionMax);
            VibeStrength.Value = Mathf.Clamp(VibeStrength.Value, VibeMin, VibeMax);
            GuardSlam.Value = Mathf.Clamp(GuardSlam.Value, SlamMin, SlamMax);
            PalmSpeed.Value = Mathf.Clamp(PalmSpeed.Value, PalmSpeedMin, PalmSpeedMax);
            PalmReach.Value = Mathf.Clamp(PalmReach.Value, PalmReachMin, PalmReachMax);
            StuckChance.Value = Mathf.Clamp(StuckChance.Value, StuckChanceMin, StuckChanceMax);
            StuckPush.Value = Mathf.Clamp(StuckPush.Value, StuckPushMin, StuckPushMax);
            ShellDepth.Value = Mathf.Clamp(ShellDepth.Value, ShellDepthMin, ShellDepthMax);
            // Parsing ignores case, so "openhand" is kept as written. Any text that parses to no
            // StuckWay name, including an empty string, is replaced with Either.
            if (!System.Enum.TryParse<StuckWay>(StuckWayKey.Value, true, out _))
                StuckWayKey.Value = StuckWay.Either.ToString();
            // Runs after the entries are created, so the set reflects the loaded list rather than
            // the default.
            ReadStuckGuns();
            // When PalmStyles.TryParse rejects the stored style, it is reset to COD, the entry's
            // own default.
            if (!PalmStyles.TryParse(PalmStyleKey.Value, out _))
                PalmStyleKey.Value = PalmStyle.COD.ToString();
            DropDeadKeys();
            L.Refresh();
            // Comes last, so the clamped and reset values above are written to the file.
            Save();
        }

        // Settings from old versions that this one no longer reads. The file only ever grows;
        // this removes the ones left in it so it keeps the settings it actually uses.
        static readonly string[] DeadKeys =
        {
            "GrabSeatedMag", "PullPistolsOnly", "SmoothCatch", "KeepGripAligned", "KeepGripAlignedV2",
            "NoAutoEject", "SlamToSwapSpeed",
            "PalmCustomGap", "PalmCustomHeight", "PalmCustomForward", "PalmCustomTilt", "PalmCustomSplay",
            "PalmCustomTwist", "PalmCustomUpsideDown", "SchmittyMode",
            "StuckSlamThrough",
            "ShellThumbTwist", "ShellThumbPitch", "ShellThumbYaw", "ShellThumbPush", "ShellThumbReach",
            "ShellThumbCurl", "ShellThumbHandLower",
        };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void DropDeadKeys()
        {
            // n counts only keys that DeleteEntry reports as removed, so keys absent from the file
            // add nothing. An exception ends the loop but keeps the count so far.
            int n = 0;
            try
            {
                for (int i = 0; i < DeadKeys.Length; i++)
                    if (_cat.DeleteEntry(DeadKeys[i]))
                        n++;
            }
            catch { }
            // Reports only when at least one key was removed, so a file without old keys produces
            // no message.
            if (n > 0)
                L.M($"removed {n} old setting(s) that this version no longer uses from the settings file");
        }

        /// <summary>
        /// Builds one line describing the settings in readable units. Distances become millimetres
        /// and fractions become percent, so Catch 0.03 prints "catch 30 mm" and Depth 0.75 prints
        /// "depth 75%". The re-grip state appears only when smooth catch is off, the only case its
        /// entry text covers. Any exception, such as a null entry before Init, returns "?" instead.
        /// </summary>
        internal static string Summary()
        {
            try
            {
                return $"catch {Catch.Value * 1000f:F0} mm, depth {Depth.Value * 100f:F0}%, friction {Friction.Value:F0}, " +
                    $"smooth catch {On(SmoothCatch)}{(SmoothCatch.Value ? "" : " (re-grip " + On(Reseat) + ")")}, " +
                    $"keep/grab/lock {On(KeepHand)}/{On(Regrab)}/{On(LockHand)}, " +
                    $"palming {On(Palm)} ({PalmStyles.Name(PalmStyles.Current)}, fingers {On(PalmFingers)}, sway {On(PalmSway)}, " +
                        $"smooth {On(SmoothPalm)}, speed {PalmSpeedK * 100f:F0}%, reach {PalmReachM * 1000f:F0} mm, pouch {On(PouchPalm)}, take {On(PalmTake)}), " +
                    $"swap guard {On(Guard)} ({SlamSpeed:F1} m/s), vibration slide {On(Vibrate)} {VibeAmp * 100f:F0}% / catch {On(CatchVibe)} / click {On(ClickVibe)}, " +
                    $"visual lock {On(VisualLock)}, sideways lock {On(LockLine)}, gun follows {On(GunFollows)}, detect {On(Detect)}, " +
                    $"shell sliding {On(ShellSlide)} ({ShellDepthM * 1000f:F0} mm), gentle eject {On(GentleEject)}, " +
                    $"stuck mags {On(Stuck)} ({StuckChanceK * 100f:F0}%, push {StuckPushM * 1000f:F0} mm, unstick {StuckWayNow}, " + $"guns {StuckGunsKey.Value})";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// A null entry counts as off, so Summary can list entries that were never created.
        /// </summary>
        static string On(MelonPreferences_Entry<bool> e) { return (e != null && e.Value) ? "on" : "off"; }

        /// <summary>
        /// Write failures are swallowed, so the setters and Defaults never see an exception from
        /// disk.
        /// </summary>
        internal static void Save() { try { _cat.SaveToFile(); } catch { } }

        /// <summary>
        /// These clamp on every read, because menu code can write Value directly after Init. Unlike
        /// the getters further down, these five assume Init has run.
        /// </summary>
        internal static float CatchDist { get { return Mathf.Clamp(Catch.Value, CatchMin, CatchMax); } }
        internal static float DepthFrac { get { return Mathf.Clamp(Depth.Value, DepthMin, DepthMax); } }
        internal static float Drag { get { return Mathf.Clamp(Friction.Value, FrictionMin, FrictionMax); } }
        internal static float VibeAmp { get { return Mathf.Clamp(VibeStrength.Value, VibeMin, VibeMax); } }
        internal static float SlamSpeed { get { return Mathf.Clamp(GuardSlam.Value, SlamMin, SlamMax); } }
        /// <summary>
        /// Before Init this returns the default instead of throwing.
        /// </summary>
        internal static float PalmSpeedK { get { return PalmSpeed != null ? Mathf.Clamp(PalmSpeed.Value, PalmSpeedMin, PalmSpeedMax) : PalmSpeedDef; } }
        internal static float PalmReachM { get { return PalmReach != null ? Mathf.Clamp(PalmReach.Value, PalmReachMin, PalmReachMax) : PalmReachDef; } }
        /// <summary>
        /// A null entry counts as on, matching the entry's default of true. StuckOn does the
        /// opposite and treats null as off.
        /// </summary>
        internal static bool ShellSlideOn { get { return ShellSlide == null || ShellSlide.Value; } }
        internal static float ShellDepthM { get { return ShellDepth != null ? Mathf.Clamp(ShellDepth.Value, ShellDepthMin, ShellDepthMax) : ShellDepthDef; } }
        internal static bool GentleEjectOn { get { return GentleEject == null || GentleEject.Value; } }
        internal static bool StuckOn { get { return Stuck != null && Stuck.Value; } }
        /// <summary>
        /// Parses the text on every read, ignoring case. A null entry or unparseable text gives
        /// Either.
        /// </summary>
        internal static StuckWay StuckWayNow
        { get { StuckWay w; return StuckWayKey != null && System.Enum.TryParse(StuckWayKey.Value, true, out w) ? w : StuckWay.Either; } }
        /// <summary>
        /// PushHarder and Either both allow pushing through while still holding the mag. Only
        /// OpenHand rules it out.
        /// </summary>
        internal static bool StuckByHold { get { return StuckWayNow != StuckWay.OpenHand; } }
        /// <summary>
        /// The mirror of StuckByHold: OpenHand and Either allow the open-hand push, and PushHarder
        /// does not.
        /// </summary>
        internal static bool StuckByHand { get { return StuckWayNow != StuckWay.PushHarder; } }
        /// <summary>
        /// Stores the enum name so StuckWayNow parses it back, then saves at once.
        /// </summary>
        internal static void SetStuckWay(StuckWay w) { StuckWayKey.Value = w.ToString(); Save(); }
        /// <summary>
        /// The parsed form of StuckGunsKey, so StuckGunOn is a set lookup rather than a string
        /// parse per call. ReadStuckGuns and SetStuckGun keep the two in step.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<GunKind> _stuckGuns = new System.Collections.Generic.HashSet<GunKind>();
        static void ReadStuckGuns()
        {
            // Cleared first, so names taken out of the list stop counting.
            _stuckGuns.Clear();
            // A null Value reads as empty, which parses to no kinds, so no gun type sticks. A null
            // entry falls back to the default list.
            string raw = StuckGunsKey != null ? (StuckGunsKey.Value ?? "") : StuckGunsDef;
            foreach (string part in raw.Split(','))
                if (System.Enum.TryParse(part.Trim(), true, out GunKind g)) _stuckGuns.Add(g);
        }
        internal static bool StuckGunOn(GunKind k) { return _stuckGuns.Contains(k); }
        internal static void SetStuckGun(GunKind k, bool on)
        {
            // Updates the set first, then rebuilds the string from it, so the two agree.
            if (on) _stuckGuns.Add(k); else _stuckGuns.Remove(k);
            var list = new System.Collections.Generic.List<string>();
            foreach (GunKind g in System.Enum.GetValues(typeof(GunKind)))   // rewrite in the enum's order
                if (_stuckGuns.Contains(g)) list.Add(g.ToString());
            // Because the string is rebuilt from the set, any names in the old text that did not
            // parse are dropped. An empty set writes an empty string.
            StuckGunsKey.Value = string.Join(",", list);
            Save();
        }
        /// <summary>
        /// Like the palm getters, these return the default instead of throwing before Init.
        /// </summary>
        internal static float StuckChanceK { get { return StuckChance != null ? Mathf.Clamp(StuckChance.Value, StuckChanceMin, StuckChanceMax) : StuckChanceDef; } }
        internal static float StuckPushM { get { return StuckPush != null ? Mathf.Clamp(StuckPush.Value, StuckPushMin, StuckPushMax) : StuckPushDef; } }

        // settings-menu reset: every setting back to its starting value
        internal static void Defaults()
        {
            // Each default is written straight to Value without clamping. That holds because every
            // Def lies inside its range.
            Slide.Value = true;
            Catch.Value = CatchDef;
            Depth.Value = DepthDef;
            Friction.Value = FrictionDef;
            GunFollows.Value = true;
            KeepHand.Value = true;
            Regrab.Value = true;
            LockHand.Value = false;
            Palm.Value = true;
            SmoothPalm.Value = true;
            PalmStyleKey.Value = PalmStyle.COD.ToString();
            PalmFingers.Value = true;
            PalmSound.Value = true;
            PalmVibe.Value = true;
            PalmSway.Value = false;
            PalmTake.Value = true;
            PalmSpeed.Value = PalmSpeedDef;
            PalmReach.Value = PalmReachDef;
            PouchPalm.Value = true;
            Vibrate.Value = true;
            CatchVibe.Value = true;
            ClickVibe.Value = true;
            VibeStrength.Value = VibeDef;
            SmoothCatch.Value = true;
            Guard.Value = true;
            GuardSlam.Value = SlamDef;
            Detect.Value = true;
            VisualLock.Value = true;
            LockLine.Value = true;
            Reseat.Value = true;
            ShellSlide.Value = true;
            ShellDepth.Value = ShellDepthDef;
            GentleEject.Value = true;
            Stuck.Value = true;
            StuckChance.Value = StuckChanceDef;
            StuckPush.Value = StuckPushDef;
            StuckWayKey.Value = StuckWay.Either.ToString();
            StuckGunsKey.Value = StuckGunsDef;
            // Must follow the string reset so StuckGunOn sees the default list. Save then writes
            // the reset to disk.
            ReadStuckGuns();
            Save();
        }
    }
}
