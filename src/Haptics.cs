/*
 * Mutes controller vibration for a short window after a magazine locks, and only when the Tap On
 * Catch option is off. MuteCatch records the haptor pointers of the two hands and sets a deadline
 * CatchMute seconds ahead in unscaled time. MutePrefix, installed by Install as a Harmony prefix
 * on five Haptor methods, skips the game's vibration for any recorded haptor until that deadline.
 * The list is cleared lazily, by the next MuteCatch or MutePrefix call after the deadline, not by
 * a timer.
 */
using System.Collections.Generic;

using Il2CppSLZ.Marrow;

using UnityEngine;

namespace MagSlide;

// With Tap On Catch on (the default) the vibration of a magazine locking onto
// a catch plays as usual. Turning the option off mutes the vibration for a
// moment after a lock, and only on the two hands involved in the lock.
internal static class Haptics
{
    /// <summary>
    /// Seconds of unscaled time a lock stays muted; a second lock inside the window pushes the
    /// deadline out again.
    /// </summary>
    private const float CatchMute = 0.15f;

    private static readonly List<nint> _muted = new(2);
    private static float _until;

    internal static void Install()
    {
        var vibes = new[] {"Haptic_Subtle", "Haptic_Tap", "Haptic_Hit", "Haptic_Knock", "Haptic_Click"};
        int hooked = 0;
        foreach (var name in vibes)
            if (Hooks.Prefix(typeof(Haptor), name, typeof(Haptics), nameof(MutePrefix))) hooked++;
        // Only a total failure is reported; if any of the five methods patched, the rest fail
        // silently.
        if (hooked == 0)
            L.W("vibration hooks failed: with Tap On Catch off the game re-grab buzz still plays.");
    }

    // Mutes the vibration of both hands for a moment after a lock.
    internal static void MuteCatch(Hand magHand, Hand gunHand)
    {
        if (Prefs.CatchVibe == null || Prefs.CatchVibe.Value) return;

        float now = Time.unscaledTime;
        // An expired window's hands are dropped first, so a new lock mutes only its own two hands,
        // while a lock inside a live window adds to the earlier ones.
        if (now > _until) _muted.Clear();
        _until = now + CatchMute;
        Add(magHand);
        Add(gunHand);
    }

    private static void Add(Hand hand)
    {
        try
        {
            var controller = hand == null ? null : hand.Controller;
            var haptor = controller == null ? null : controller.haptor;
            // Contains keeps one entry per haptor, so passing the same hand twice adds it once.
            if (haptor != null && !_muted.Contains(haptor.Pointer))
                _muted.Add(haptor.Pointer);
        }
        catch { }
    }

    // While the option is on nothing is muted.
    public static bool MutePrefix(Haptor __instance)
    {
        if (_muted.Count == 0) return true;
        try
        {
            if (Time.unscaledTime > _until) { _muted.Clear(); return true; }
            // Returning false skips the game's vibration; a null instance or an exception lets it
            // play.
            return __instance == null || !_muted.Contains(__instance.Pointer);
        }
        catch { return true; }
    }
}
