/*
 * Builds the Mag Slide page tree in the BoneLib menu and keeps each setting element in a static
 * field so it can be refreshed later. Build creates the root page and its main controls, then adds
 * the palming, reload feel, Q&A and advanced pages in that order. Every setting control passes
 * through Tip, which adds a tooltip and hands the same element back. Each callback writes the
 * chosen value into Prefs, often converting menu units such as mm or percent into meters or
 * fractions with a clamp, and most save straight away. Reset runs the other way: Prefs.Defaults,
 * then ShowValues copies every pref back into the stored elements so the sliders and toggles
 * match.
 */
namespace MagSlide;

using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;

/// Everything the player can change, in one place. Open the Bonelab menu
/// and press Mag Slide.
///
/// Every setting has a small (i) button next to it that explains it, and
/// the Menu page has a Question and Answer book for the whole mod.
internal static class Menu
{
    /// <summary>
    /// The menu elements are kept in fields because ShowValues has to push new values into them
    /// after a reset; a field stays null if its element was never created, and Set skips nulls.
    /// </summary>
    static BoolElement _slide, _keep, _regrab, _lock, _palm, _smoothPalm;
    static BoolElement _follows, _smooth, _visual, _sideways, _vibe, _catchVibe, _clickVibe, _guard, _detect, _log;
    static BoolElement _fingers, _palmSound, _palmVibe, _sway;
    static BoolElement _pouch, _take, _shells, _gentle, _stuck;
    static FloatElement _catch, _depth, _friction, _strength, _slam;
    static FloatElement _palmSpeed, _palmReach, _stuckChance, _stuckPush, _shellDepth;
    /// <summary>
    /// The two function buttons are kept so their names can be rewritten, because each label shows
    /// the current choice and is only fixed text at creation.
    /// </summary>
    static FunctionElement _styleBtn;
    static FunctionElement _unstickBtn;
    /// <summary>
    /// One toggle per gun kind for stuck mags, filled by AddGunType and walked by ShowValues;
    /// adding the same kind twice replaces the earlier entry.
    /// </summary>
    static readonly Dictionary<GunKind, BoolElement> _gunTypes = new();

    /// <summary>
    /// Creates the root page and fills it. The elements it stores in the static fields are the ones
    /// ShowValues later refreshes.
    /// </summary>
    internal static void Build()
    {
        Page root = Page.Root.CreatePage("Mag Slide", new Color(0.95f, 0.55f, 0.20f));

        // The callback runs each time the toggle flips: it saves the pref, logs the change and
        // shows a short notice.
        _slide = Tip(root.CreateBool("Mag Slide", Color.cyan, Prefs.Slide.Value, on =>
        {
            Prefs.Slide.Value = on; Prefs.Save();
            L.M(on ? "switched ON from the menu" : "switched OFF from the menu");
            // Only switching off calls Wells.RestoreAll; switching on just changes the pref and
            // leaves the guns as they are.
            if (!on) Wells.RestoreAll();
            Notify(on ? "On. Touch a mag to the bottom of the gun and push it in." : "Off. Mags load the normal way.",
                NotificationType.Information, 2.5f);
        }), "The main switch. When on, mags do not fly into the gun by themselves. "
          + "Touch the top of the mag to the bottom of the gun, it catches, then push it up until it clicks.");

        // The slider works in millimeters while the pref is in meters, so the start value is the
        // pref times 1000, rounded; with step 5 and range 1 to 80.
        _catch = Tip(root.CreateFloat("Catch Range (mm)", Color.white,
                Mathf.Round(Prefs.Catch.Value * 1000f), 5f, 1f, 80f, v =>
                {
                    // It steps in five so the wheel does not land on numbers nobody
                    // would ever type, and 1 is the closest it goes.
                    float v2 = v < 5f ? 1f : Mathf.Round(v / 5f) * 5f;
                    // The check against null matters because the callback can run before Tip
                    // returns and the field is set. If snapping changed the value, the slider is
                    // moved to the snapped number so what it shows matches what is saved.
                    if (!Mathf.Approximately(v2, v) && _catch != null) _catch.Value = v2;
                    // Converts back to meters and keeps it between 1 mm and 80 mm, so a snapped 15
                    // is stored as 0.015. For example 3 snaps to 1, 12 gives 12/5 = 2.4, rounds to
                    // 2 and becomes 10, and 13 gives 2.6, rounds to 3 and becomes 15.
                    Prefs.Catch.Value = Mathf.Clamp(v2 / 1000f, Prefs.CatchMin, Prefs.CatchMax);
                    Prefs.Save();
                }),
            "How close the top of the mag has to get to the gun before it catches. "
            + "Higher catches from further away. Lower needs better aim.");

        // Shown as a percent and stored as a fraction: 85 on the slider is saved as 0.85, clamped
        // to 0.4 through 1.
        _depth = Tip(root.CreateFloat("Clicks In At (%)", new Color(0.6f, 1f, 0.6f),
                Mathf.Round(Prefs.Depth.Value * 100f), 5f, 40f, 100f, v =>
                {
                    Prefs.Depth.Value = Mathf.Clamp(v / 100f, Prefs.DepthMin, Prefs.DepthMax);
                    Prefs.Save();
                }),
            "How far up you push the mag before it clicks in. 100% is all the way. Lower clicks it in sooner.");

        // A sub page of the root holding the three toggles about the hand that rests on a loaded
        // mag.
        Page magHold = root.CreatePage("Hand On Mag", new Color(0.7f, 1f, 0.7f));

        _keep = Tip(magHold.CreateBool("Hand Stays On Mag", Color.cyan, Prefs.KeepHand.Value, on =>
        {
            Prefs.KeepHand.Value = on; Prefs.Save();
        }), "After the mag clicks in, your hand stays on it like a real reload, until you let go of grip. "
          + "Press the mag release while holding it and the mag comes out in your hand.");

        _regrab = Tip(magHold.CreateBool("Grab Without Pulling", new Color(0.8f, 1f, 0.8f),
                Prefs.Regrab.Value, on =>
                {
                    Prefs.Regrab.Value = on; Prefs.Save();
                }),
            "Grab a mag that is already in the gun and your hand holds onto it there, same as after a reload. "
            + "Turn this off and grabbing a loaded mag pulls it out like normal.");

        _lock = Tip(magHold.CreateBool("Mag Hand Stays Still", new Color(0.6f, 0.9f, 1f),
                Prefs.LockHand.Value, on =>
                {
                    Prefs.LockHand.Value = on; Prefs.Save();
                }),
            "Your hand on the mag stays perfectly still and only your gun hand aims. "
            + "When off, that hand moves a little and helps you steer, like a normal two handed grip.");

        // The sub pages are built after the main controls, so they come below them on the root
        // page.
        BuildPalming(root);
        BuildReloadFeel(root);
        BuildQuestions(root);
        BuildAdvanced(root);
    }

    /// The easy part of the menu: the answers a player actually asks, in
    /// plain words, so nobody has to read the rest to find out how to load.
    static void BuildQuestions(Page page)
    {
        // Questions are plain function buttons made by Answer; tapping one opens its answer
        // through Show, and none of them change a setting.
        Page qa = page.CreatePage("Q&A", new Color(1f, 0.85f, 0.45f));

        Answer(qa, "What does this mod do?",
            "Reloading is in your hands. A mag catches when you touch it to the bottom of the gun, then you push it up until it clicks, and your hand can stay on it like a real reload. You can also hold a spare mag in the same hand, push shotgun shells in one at a time, and mags sometimes get stuck like in COD.");

        // Loading questions sit on their own page under Q&A, while the first and last answers stay
        // on the Q&A page itself.
        Page loading = qa.CreatePage("Loading Questions", new Color(1f, 0.9f, 0.6f));
        Answer(loading, "How do I load?",
            "Bring the top of the mag to the bottom of the gun. You feel a tap when it catches. Push it up until it clicks in. You can stop halfway or slide it back down.");
        Answer(loading, "How do I unload?",
            "Press the mag release on the gun and the mag slides out the bottom. If your hand is on the mag when you press it, the mag comes out in your hand.");
        Answer(loading, "Mag does not catch?",
            "Line the mag up with the gun, touch its top to the bottom of the gun and push. It has to be a mag that fits that gun. Still too picky? Raise Catch Range on the main page.");
        Answer(loading, "New mag does not swap?",
            "That is Loaded Mag Stays In. Eject the loaded mag first, or slam the new one in hard. You can turn it off in Advanced, Loaded Mag Stays In.");
        Answer(loading, "Mag got stuck?",
            "That is Mags Can Get Stuck. Keep holding it and push it in harder, or let go and push or slap it in with your open hand. Which of those works is your choice under Shells, Ejects, Stuck Mags, then Stuck Mags, Unstick With. There you can also pick which guns stick, how often, or turn it off.");
        Answer(loading, "How do I load shells?",
            "Hold a shell and touch its tip to the loading port under the shotgun. It catches. Push it in until it clicks. Let go halfway and it stays there until you push it the rest of the way. A full tube takes no more.");

        // Hand and palming questions get their own page, matching the Mag Palming and Hand On Mag
        // pages they point to.
        Page hands = qa.CreatePage("Palming And Hand Questions", new Color(1f, 0.9f, 0.6f));
        Answer(hands, "How do I palm a mag?",
            "Hold a mag and touch its bottom to another mag lying around, or hold its bottom in your ammo pouch for a moment. You hear it and now hold both. Load the first one and keep squeezing: as your hand comes away from the gun, the second moves into your grip. Open your hand and both drop.");
        Answer(hands, "Two light ticks?",
            "That mag could not be palmed. It may not fit the gun you are holding, or it was too far away. Mag Palming, Fine Tune, Last Palm Details says why.");
        Answer(hands, "Spare mag poses?",
            "All of them hold both mags in your fist, your fingers wrapped round the second one too. COD opens the second one into a V like in Call of Duty. Tucked Behind lays it against the first with its top tipped back. V Grip holds the two in a V. Palm a mag, then press Spare Mag Pose to watch each one.");
        Answer(hands, "Hand stays on the mag?",
            "That is Hand Stays On Mag. Your hand stays on the mag like in a real reload until you let go of grip. You can turn it off on the Hand On Mag page.");

        // Kept last so it shows at the bottom of the Q&A page.
        Answer(qa, "What do the settings do?",
            "Every setting has a small info button next to it. Press it to see what that setting does.");
    }

    /// Everything a player does not have to touch to get by: how the mag
    /// slides, vibration, the loaded mag guard, support for other mod
    /// guns, and the tools if something gets stuck.
    static void BuildAdvanced(Page page)
    {
        // The Advanced page collects the slide feel, vibration, loaded mag guard, other mod guns
        // and tools sub pages.
        Page advanced = page.CreatePage("Advanced", new Color(0.65f, 0.65f, 0.65f));

        // Pressing it opens a box with the text from Status, which reads the live prefs and level
        // counters each time rather than a copy made at build.
        Tip(advanced.CreateFunction("Version 1.0", new Color(0.6f, 0.6f, 0.6f), () =>
            {
                Show("Mag Slide 1.0", Status());
            }),
            "Shows which version is running and what it is doing right now.");

        Page feel = advanced.CreatePage("Slide Feel", new Color(0.6f, 0.9f, 1f));

        // Raw value with no unit change: step 1, range 0 to 20, and the callback clamps it to the
        // same range again.
        _friction = Tip(feel.CreateFloat("Slide Drag", Color.yellow,
                Prefs.Friction.Value, 1f, 0f, 20f, v =>
                {
                    Prefs.Friction.Value = Mathf.Clamp(v, Prefs.FrictionMin, Prefs.FrictionMax); Prefs.Save();
                }),
            "How much the mag drags as it slides. A mag you let go of gently stays put anyway. "
            + "This sets how far a shoved mag carries on and how freely an ejected mag drops out. 0 is no drag.");

        _follows = Tip(feel.CreateBool("Gun Moves With Mag", new Color(1f, 0.8f, 0.4f),
                Prefs.GunFollows.Value, on =>
                {
                    Prefs.GunFollows.Value = on; Prefs.Save();
                }),
            "Push a caught mag sideways and the gun moves with it, instead of the mag being pulled back in line. "
            + "Feels more solid with two hands.");

        _smooth = Tip(feel.CreateBool("Ease Mag Into Line", new Color(0.9f, 0.8f, 1f),
                Prefs.SmoothCatch.Value, on =>
                {
                    Prefs.SmoothCatch.Value = on; Prefs.Save();
                }),
            "A caught mag eases into line as you push it in, so nothing jumps. "
            + "Turn it off and the mag snaps into line the moment it catches.");

        _visual = Tip(feel.CreateBool("Mag Looks Lined Up", new Color(0.6f, 1f, 0.8f),
                Prefs.VisualLock.Value, on =>
                {
                    Prefs.VisualLock.Value = on; Prefs.Save();
                }),
            "A sliding mag always looks lined up with the gun, even if your hand is a bit off to the side. "
            + "Stops it looking like the mag goes through the gun.");

        _sideways = Tip(feel.CreateBool("Mag Slides Straight", new Color(0.8f, 1f, 1f),
                Prefs.LockLine.Value, on =>
                {
                    Prefs.LockLine.Value = on; Prefs.Save();
                }),
            "A caught mag only slides straight up and down. Turn it off and it can wobble side to side.");

        // Vibration settings: the sliding buzz with its strength, and the separate taps on catch
        // and click.
        Page vibes = advanced.CreatePage("Vibration", new Color(0.7f, 0.9f, 1f));

        _vibe = Tip(vibes.CreateBool("Buzz While Sliding", Color.cyan, Prefs.Vibrate.Value, on =>
        {
            Prefs.Vibrate.Value = on; Prefs.Save();
        }), "Your controllers buzz while a mag slides.");

        // Percent on the slider, fraction in the pref: 40 is saved as 0.4, clamped to 0.05 through
        // 1.
        _strength = Tip(vibes.CreateFloat("Slide Buzz Strength (%)", Color.white,
                Mathf.Round(Prefs.VibeStrength.Value * 100f), 5f, 5f, 100f, v =>
                {
                    Prefs.VibeStrength.Value = Mathf.Clamp(v / 100f, Prefs.VibeMin, Prefs.VibeMax); Prefs.Save();
                }),
            "How strong the buzz is while a mag slides.");

        _catchVibe = Tip(vibes.CreateBool("Tap On Catch", new Color(0.8f, 1f, 1f),
                Prefs.CatchVibe.Value, on =>
                {
                    Prefs.CatchVibe.Value = on; Prefs.Save();
                }),
            "A short tap in your hand when a mag catches the bottom of the gun, or comes back off it. "
            + "Turn it off and nothing buzzes when a mag snaps on, not even the grab buzz the game makes.");

        _clickVibe = Tip(vibes.CreateBool("Tap On Click", new Color(0.9f, 1f, 0.8f),
                Prefs.ClickVibe.Value, on =>
                {
                    Prefs.ClickVibe.Value = on; Prefs.Save();
                }),
            "The hand pushing the mag feels a short click when the mag goes in. "
            + "Your gun hand already feels one from the game.");

        // The guard toggle and the slam speed that overrides it share one page.
        Page guardPage = advanced.CreatePage("Loaded Mag Stays In", new Color(1f, 0.7f, 0.7f));

        _guard = Tip(guardPage.CreateBool("Loaded Mag Stays In", Color.cyan, Prefs.Guard.Value, on =>
        {
            Prefs.Guard.Value = on; Prefs.Save();
        }), "Touching a new mag to a loaded gun no longer knocks the loaded mag out by accident. "
          + "Eject first, or slam the new mag in hard to swap. Works even when Mag Slide is off.");

        // Stored as meters per second without conversion, with half steps from 1 to 15.
        _slam = Tip(guardPage.CreateFloat("Slam To Swap (m/s)", Color.yellow,
                Prefs.GuardSlam.Value, 0.5f, 1f, 15f, v =>
                {
                    Prefs.GuardSlam.Value = Mathf.Clamp(v, Prefs.SlamMin, Prefs.SlamMax); Prefs.Save();
                }),
            "How hard you have to slam a new mag into a loaded gun to swap it anyway. Higher means harder.");

        Page compat = advanced.CreatePage("Guns With Own Slide", new Color(0.8f, 0.9f, 0.6f));

        _detect = Tip(compat.CreateBool("Let Guns Use Own Slide", Color.cyan, Prefs.Detect.Value, on =>
        {
            Prefs.Detect.Value = on; Prefs.Save();
            // Turning it off calls Builtins.Forget and turning it on calls Builtins.Reprime, so
            // each direction has its own follow up before the log line.
            if (!on) Builtins.Forget(); else Builtins.Reprime();
            L.M(on ? "Let Guns Use Own Slide switched ON" : "Let Guns Use Own Slide switched OFF");
        }), "Some modded guns come with their own mag slide or their own grip on the mag. "
          + "This lets them keep using it, so the two never fight over the mag or your hand.");

        Tip(compat.CreateFunction("Show Those Guns", new Color(0.9f, 1f, 0.7f), () =>
        {
            // The list comes from Builtins.Summary at press time and is shown through Show, so it
            // falls back to a notification if the dialog fails.
            Show("Guns With Own Slide", Builtins.Summary());
        }), "Lists the guns found so far that have their own mag slide or mag hold.");

        Page tools = advanced.CreatePage("Tools", new Color(0.4f, 1f, 0.6f));

        Tip(tools.CreateFunction("Fix Stuck Hands", new Color(0.4f, 1f, 0.6f), () =>
        {
            // was counts what needed fixing so the notice can say whether anything was wrong.
            int was = 0;
            try
            {
                // The counts are read before any reset runs, since the resets that follow would
                // clear what is being counted.
                was = Grips.CountOffHandBodies() + Rails.Live + Palms.Count;
                // Palms first, then wells, held mags and rails, and the hands last;
                // RestoreAllHands returns its own count, which is added on top.
                Palms.FixStuck();
                Wells.RestoreAll();
                Wells.ClearHolds();
                Rails.Reset();
                was += Grips.RestoreAllHands();
            }
            catch { }
            // The notice always appears, even if a step above threw; was then holds whatever was
            // summed before the throw, so a throw in the first count leaves it at 0.
            Notify(was > 0
                       ? "Fixed. Your hands and every gun are back to normal."
                       : "Your hands were fine. Every gun has been reset anyway.",
                NotificationType.Success, 2.5f);
        }), "If a hand ever passes through things, or a mag gets stuck on a gun or in your hand, press this. "
          + "Every gun and both hands go back to normal.");

        Tip(tools.CreateFunction("Reset Settings", Color.red, () =>
        {
            // The reset only runs from the dialog's confirm callback, passed through Confirm.
            Confirm("Reset Settings", "Put every setting back to how it started?", () =>
            {
                Prefs.Defaults();
                // ShowValues is wrapped because it renames buttons and writes into BoneLib
                // elements; the reset itself has already happened by then.
                try { ShowValues(); } catch { }
                // Logs Prefs.Summary after the reset so the log records the values now in effect.
                L.M("settings reset: " + Prefs.Summary());
                Notify("Every setting is back to default.", NotificationType.Success, 2.5f);
            });
        }), "Puts every setting back to how it started. Asks first.");

        Tip(tools.CreateFunction("Write Report To Log", new Color(1f, 0.6f, 0.2f), () =>
        {
            // Wells.Diagnose writes the report; the notice only tells the player where to find it.
            Wells.Diagnose();
            Notify("Wrote a report on the guns around you and your palmed mags to your log file.",
                NotificationType.Success, 2.5f);
        }), "Writes details about the gun in your hand, the guns around you and your palmed mags to your log file. "
          + "Handy when you report a problem.");

        _log = Tip(tools.CreateBool("Log Every Reload", new Color(0.7f, 0.7f, 0.7f),
                Prefs.Trace.Value, on =>
                {
                    // L.Refresh runs after Trace is set and before Save, so the logger is
                    // refreshed with the new value in place.
                    Prefs.Trace.Value = on; L.Refresh(); Prefs.Save();
                }),
            "Writes every catch and reload to your log file. Only turn it on to report a problem, since it makes the log big.");
    }

    /// <summary>
    /// Builds the Mag Palming page with its Fine Tune and Sound And Feel sub pages.
    /// </summary>
    static void BuildPalming(Page page)
    {
        Page palm = page.CreatePage("Mag Palming", new Color(1f, 0.85f, 0.6f));

        _palm = Tip(palm.CreateBool("Hold Two Mags", new Color(1f, 0.85f, 0.6f),
                Prefs.Palm.Value, on =>
                {
                    Prefs.Palm.Value = on; Prefs.Save();
                    L.M(on ? "Hold Two Mags ON" : "Hold Two Mags OFF");
                }),
            "Hold a spare mag in the same hand. With a mag in your hand, touch its bottom to another mag and you hold both. "
          + "Load the first and, as your hand comes away from the gun, the spare moves into your grip, ready for the next reload. "
          + "Open your hand and both drop.");

        // The label is built from the current pose when the button is made; each press moves to
        // PalmStyles.Next of the current pose and SetStyle renames the button.
        _styleBtn = Tip(palm.CreateFunction(StyleLabel(), new Color(1f, 0.95f, 0.45f), () =>
                {
                    SetStyle(PalmStyles.Next(PalmStyles.Current), true);
                }),
            "How the spare mag sits in your hand. Press to go to the next pose. "
          + "COD: both mags in your fist like in Call of Duty. "
          + "Tucked Behind: the spare tucked behind the first and tipped back. "
          + "V Grip: a wide V on pistol mags, a narrow V on longer mags. "
          + "Palm a mag first and you can watch it change.");

        _pouch = Tip(palm.CreateBool("Spare From Pouch", new Color(0.9f, 1f, 0.7f),
                Prefs.PouchPalm.Value, on =>
                {
                    Prefs.PouchPalm.Value = on; Prefs.Save();
                }),
            "With a mag in your hand, hold its bottom in your ammo pouch for a moment and a fresh mag for your gun comes out into your palm. "
          + "Open your hand at the pouch and it goes back in. Off in multiplayer.");

        _take = Tip(palm.CreateBool("Other Hand Takes Spare", new Color(0.8f, 1f, 0.85f),
                Prefs.PalmTake.Value, on =>
                {
                    Prefs.PalmTake.Value = on; Prefs.Save();
                }),
            "Reach in with your other empty hand and squeeze grip on the spare mag to take it out of your palm, like a real hand. "
          + "Your palming hand keeps the first mag.");

        Page fine = palm.CreatePage("Fine Tune", new Color(1f, 0.9f, 0.65f));

        // The slider starts from PalmSpeedK in percent and writes PalmSpeed as a fraction: 150
        // becomes 1.5, clamped to 0.5 through 2.
        _palmSpeed = Tip(fine.CreateFloat("Spare Mag Speed (%)", new Color(1f, 0.9f, 0.5f),
                Mathf.Round(Prefs.PalmSpeedK * 100f), 10f, 50f, 200f, v =>
                {
                    Prefs.PalmSpeed.Value = Mathf.Clamp(v / 100f, Prefs.PalmSpeedMin, Prefs.PalmSpeedMax); Prefs.Save();
                }),
            "How fast the spare mag moves into your palm, and into your grip after a reload. Higher is quicker. 100% is normal.");

        // Starts from PalmReachM in mm and writes PalmReach in meters: 25 is saved as 0.025, kept
        // between 0.01 and 0.04.
        _palmReach = Tip(fine.CreateFloat("Palm Touch Range (mm)", new Color(1f, 0.85f, 0.7f),
                Mathf.Round(Prefs.PalmReachM * 1000f), 5f, 10f, 40f, v =>
                {
                    Prefs.PalmReach.Value = Mathf.Clamp(v / 1000f, Prefs.PalmReachMin, Prefs.PalmReachMax); Prefs.Save();
                }),
            "How close the bottom of your mag has to come to another mag to palm it. Higher palms from further away. Lower means a real touch.");

        _smoothPalm = Tip(fine.CreateBool("Spare Glides In", new Color(1f, 0.9f, 0.7f),
                Prefs.SmoothPalm.Value, on =>
                {
                    Prefs.SmoothPalm.Value = on; Prefs.Save();
                }),
            "On: the spare mag glides into your hand when you touch it. Off: it is in your hand the moment you touch it.");

        _fingers = Tip(fine.CreateBool("Fingers Hold Spare", new Color(0.9f, 1f, 0.8f),
                Prefs.PalmFingers.Value, on =>
                {
                    Prefs.PalmFingers.Value = on; Prefs.Save();
                }),
            "While you palm a mag your fingers close on it: each finger rests on the spare instead of going through it or stopping short of it, in every pose. "
          + "Off: your fingers stay as they hold the first mag.");

        // Shows the text from Palms.LastReport, read when the button is pressed.
        Tip(fine.CreateFunction("Last Palm Details", new Color(0.85f, 0.85f, 0.85f), () =>
            {
                Show("Last Palm", Palms.LastReport());
            }),
            "Shows your last palm: the gun type, the pose it used, how many fingers hold it and how it ended. "
          + "Also why the last touch did not palm.");

        // Sound, tap and sway for palming, kept apart from the grip settings on Fine Tune.
        Page clack = palm.CreatePage("Sound And Feel", new Color(0.8f, 0.95f, 1f));

        _palmSound = Tip(clack.CreateBool("Clack When Mags Meet", new Color(0.8f, 0.95f, 1f),
                Prefs.PalmSound.Value, on =>
                {
                    Prefs.PalmSound.Value = on; Prefs.Save();
                }),
            "A soft clack when the two mags meet.");

        _palmVibe = Tip(clack.CreateBool("Tap When Mags Meet", new Color(0.8f, 1f, 1f),
                Prefs.PalmVibe.Value, on =>
                {
                    Prefs.PalmVibe.Value = on; Prefs.Save();
                }),
            "A short tap when the two mags meet, a softer one when the spare settles in your hand and when it lands in your grip, and two light ticks when a mag cannot be palmed.");

        _sway = Tip(clack.CreateBool("Spare Mag Sways", new Color(1f, 0.8f, 0.9f),
                Prefs.PalmSway.Value, on =>
                {
                    Prefs.PalmSway.Value = on; Prefs.Save();
                }),
            "The spare mag swings a tiny bit when you move your hand fast, as if your fingers were holding it. "
          + "Off: it stays perfectly still in your hand.");
    }

    /// <summary>
    /// Builds the page for shells, ejects and stuck mags, with its Stuck Mags page and the per gun
    /// list under it.
    /// </summary>
    static void BuildReloadFeel(Page page)
    {
        Page feel = page.CreatePage("Shells, Ejects, Stuck Mags", new Color(1f, 0.7f, 0.5f));

        _shells = Tip(feel.CreateBool("Push Shells In By Hand", new Color(1f, 0.75f, 0.55f),
                Prefs.ShellSlide.Value, on =>
                {
                    Prefs.ShellSlide.Value = on; Prefs.Save();
                    L.M(on ? "Push Shells In By Hand ON" : "Push Shells In By Hand OFF");
                }),
            "Shotgun shells work like mags. Touch a shell to the loading port under the gun, it catches, "
          + "then push it in until it clicks. Let go halfway and it stays there until you push it the rest of the way. "
          + "Off: shells snap in like normal.");

        // Starts from ShellDepthM in mm and saves ShellDepth in meters: 55 is saved as 0.055,
        // clamped to 0.03 through 0.08.
        _shellDepth = Tip(feel.CreateFloat("Shell Clicks In At (mm)", new Color(1f, 0.85f, 0.65f),
                Mathf.Round(Prefs.ShellDepthM * 1000f), 5f, 30f, 80f, v =>
                {
                    Prefs.ShellDepth.Value = Mathf.Clamp(v / 1000f, Prefs.ShellDepthMin, Prefs.ShellDepthMax); Prefs.Save();
                }),
            "How far a shell goes into the loading port before it clicks in. 55 is all the way, so the shell disappears into the gun. "
          + "Lower clicks it in sooner, with part of it still sticking out.");

        _gentle = Tip(feel.CreateBool("Ejected Mags Just Drop", new Color(0.8f, 0.9f, 1f),
                Prefs.GentleEject.Value, on =>
                {
                    Prefs.GentleEject.Value = on; Prefs.Save();
                    L.M(on ? "Ejected Mags Just Drop ON" : "Ejected Mags Just Drop OFF");
                }),
            "When you eject a mag it just drops out of the gun, with no push. Off: the game flicks it out like normal.");

        // Stuck mag settings: the main toggle, the unstick method, how often and how hard, then a
        // page of gun kinds.
        Page stuck = feel.CreatePage("Stuck Mags", new Color(1f, 0.6f, 0.6f));

        _stuck = Tip(stuck.CreateBool("Mags Can Get Stuck", new Color(1f, 0.6f, 0.6f),
                Prefs.Stuck.Value, on =>
                {
                    Prefs.Stuck.Value = on; Prefs.Save();
                    L.M(on ? "Mags Can Get Stuck ON" : "Mags Can Get Stuck OFF");
                }),
            "Like in COD, a mag sometimes gets stuck partway in and needs more from you to go in. Choose how below. "
          + "Shotgun shells never stick.");

        // The label shows the current method from UnstickLabel and is rewritten after each press.
        _unstickBtn = Tip(stuck.CreateFunction(UnstickLabel(), new Color(1f, 0.85f, 0.5f), () =>
                {
                    // Steps to the next method by its number and wraps with modulo 3, so from the
                    // value numbered 2 it goes back to the one numbered 0.
                    Prefs.StuckWay next = (Prefs.StuckWay)(((int)Prefs.StuckWayNow + 1) % 3);
                    Prefs.SetStuckWay(next);
                    // Renaming is wrapped on its own so a failure there still lets the log line
                    // and notice run.
                    try { if (_unstickBtn != null) _unstickBtn.ElementName = UnstickLabel(); } catch { }
                    L.M("unstick with: " + UnstickName(next));
                    Notify(UnstickName(next) + ". " + UnstickHelp(next), NotificationType.Information, 3.5f);
                }),
            "How a stuck mag gets through. Press to change. Push Harder: keep holding the mag and push it in harder. "
          + "Open Hand: let go of the mag and push or slap it in with your open hand. Either: both work.");

        // Percent in, fraction out: 25 becomes 0.25, with 5% as the floor and 100% meaning every
        // mag sticks.
        _stuckChance = Tip(stuck.CreateFloat("How Often Mags Stick (%)", new Color(1f, 0.75f, 0.75f),
                Mathf.Round(Prefs.StuckChanceK * 100f), 5f, 5f, 100f, v =>
                {
                    Prefs.StuckChance.Value = Mathf.Clamp(v / 100f, Prefs.StuckChanceMin, Prefs.StuckChanceMax); Prefs.Save();
                }),
            "How often a mag sticks. 100% means every mag sticks.");

        // Millimeters on the slider, meters in the pref: 20 becomes 0.02, kept between 0.01 and
        // 0.05.
        _stuckPush = Tip(stuck.CreateFloat("Push To Unstick (mm)", new Color(1f, 0.85f, 0.75f),
                Mathf.Round(Prefs.StuckPushM * 1000f), 5f, 10f, 50f, v =>
                {
                    Prefs.StuckPush.Value = Mathf.Clamp(v / 1000f, Prefs.StuckPushMin, Prefs.StuckPushMax); Prefs.Save();
                }),
            "How much it takes to get a stuck mag through. Higher means you have to push harder, and slap harder with an open hand.");

        Page pick = stuck.CreatePage("Guns That Can Stick", new Color(1f, 0.9f, 0.7f));
        // One toggle per gun kind, nine in all, each built by AddGunType with its own label.
        AddGunType(pick, GunKind.Pistol, "Pistols");
        AddGunType(pick, GunKind.SMG, "SMGs");
        AddGunType(pick, GunKind.AR, "ARs");
        AddGunType(pick, GunKind.AK, "AKs");
        AddGunType(pick, GunKind.BattleRifle, "Battle Rifles");
        AddGunType(pick, GunKind.Sniper, "Snipers");
        AddGunType(pick, GunKind.Shotgun, "Shotguns (mags)");
        AddGunType(pick, GunKind.Heavy, "LMGs");
        AddGunType(pick, GunKind.Unknown, "Other Guns");
    }

    /// <summary>
    /// Makes one toggle for a gun kind, reading its start value from Prefs.StuckGunOn and writing
    /// changes through Prefs.SetStuckGun.
    /// </summary>
    static void AddGunType(Page page, GunKind kind, string label)
    {
        // Shotgun and Unknown get their own tooltips; every other kind gets a sentence made from
        // its label in lower case, so "ARs" reads "Whether ars can get a stuck mag."
        BoolElement e = Tip(page.CreateBool(label, new Color(1f, 0.9f, 0.75f), Prefs.StuckGunOn(kind), on =>
        {
            Prefs.SetStuckGun(kind, on);
            L.M("stuck mags on " + label + ": " + (on ? "ON" : "OFF"));
        }), kind == GunKind.Shotgun
            ? "Shotguns that take a box mag or a drum. Shotgun shells never stick."
            : kind == GunKind.Unknown
                ? "Guns that are not clearly any of the other types."
                : "Whether " + label.ToLowerInvariant() + " can get a stuck mag.");
        // Stored so ShowValues can set this toggle again after a reset.
        _gunTypes[kind] = e;
    }

    /// <summary>
    /// Any value other than PushHarder and OpenHand is named Either.
    /// </summary>
    static string UnstickName(Prefs.StuckWay w)
    {
        switch (w)
        {
            case Prefs.StuckWay.PushHarder: return "Push Harder";
            case Prefs.StuckWay.OpenHand: return "Open Hand";
            default: return "Either";
        }
    }

    /// <summary>
    /// Falls back to the Either text the same way UnstickName does, so the name and the help always
    /// agree.
    /// </summary>
    static string UnstickHelp(Prefs.StuckWay w)
    {
        switch (w)
        {
            case Prefs.StuckWay.PushHarder: return "Keep holding the stuck mag and push it in harder.";
            case Prefs.StuckWay.OpenHand: return "Let go of the stuck mag and push or slap it in with your open hand.";
            default: return "Push harder while holding it, or let go and slap it in.";
        }
    }

    /// <summary>
    /// Built from the current method each time, which is why the button is renamed by calling this
    /// again instead of keeping a string.
    /// </summary>
    static string UnstickLabel()
    {
        return "Unstick With: " + UnstickName(Prefs.StuckWayNow);
    }

    static string StyleLabel()
    {
        return "Spare Mag Pose: " + PalmStyles.Name(PalmStyles.Current);
    }

    /// <summary>
    /// Saves the pose by its enum name into the string pref, renames the pose button, asks Palms to
    /// restyle any palmed mag, logs it and, when say is true, shows the pose name and description.
    /// </summary>
    static void SetStyle(PalmStyle style, bool say)
    {
        Prefs.PalmStyleKey.Value = style.ToString();
        Prefs.Save();
        // Each BoneLib or palm step is in its own try, so a failed rename still lets the restyle
        // and the log line run.
        try { if (_styleBtn != null) _styleBtn.ElementName = StyleLabel(); } catch { }
        try { Palms.Restyle(); } catch { }
        L.M("spare mag pose: " + PalmStyles.Name(style));
        if (say)
        {
            Notify(PalmStyles.Name(style) + ". " + PalmStyles.Describe(style), NotificationType.Information, 3.5f);
        }
    }

    /// <summary>
    /// Gathers one line per group of settings plus the level counters, joined with line breaks; any
    /// exception while building it returns a single fixed line instead.
    /// </summary>
    static string Status()
    {
        // Local helper that turns each bool into "on" or "off" for the lines below.
        string Onoff(bool b) => b ? "on" : "off";
        try
        {
            // The stuck part adds its chance and method only while stuck mags are on: a chance of
            // 0.25 prints as "25%", since F0 keeps no decimals.
            List<string> lines = new()
            {
                "Mag Slide " + Onoff(Prefs.Slide.Value) + ", loaded mag stays in " + Onoff(Prefs.Guard.Value),
                "Hand on mag: stays " + Onoff(Prefs.KeepHand.Value) + ", grab without pulling " +
                    Onoff(Prefs.Regrab.Value) + ", stays still " + Onoff(Prefs.LockHand.Value),
                "Hold two mags " + Onoff(Prefs.Palm.Value) + ": " + PalmStyles.Name(PalmStyles.Current) +
                    ", spare from pouch " + Onoff(Prefs.PouchPalm.Value),
                "Shells by hand " + Onoff(Prefs.ShellSlideOn) + ", ejected mags just drop " + Onoff(Prefs.GentleEjectOn) +
                    ", " + "mags can get stuck " + Onoff(Prefs.StuckOn) +
                    (Prefs.StuckOn ? " (" + (Prefs.StuckChanceK * 100f).ToString("F0") + "%, unstick with " +
                        UnstickName(Prefs.StuckWayNow) + ")" : ""),
                "This level: " + Stats.Loaded + " loaded, " + Stats.Shells + " shells, " + Stats.Stuck + " stuck, " +
                    Stats.Palmed + " palmed, " + Stats.PalmHandOffs + " into the grip",
            };
            // tail is the same list as lines, so the two lines added below go straight into what
            // is returned.
            List<string> tail = lines;
            // Adds a warning line only when Mod.OtherCopies is set.
            if (Mod.OtherCopies != null)
            {
                tail.Add("Another copy is loaded: " + Mod.OtherCopies + ". Delete all but one.");
            }
            // Names each entry of Hooks.Broken, and adds nothing when that list is empty.
            if (Hooks.Broken.Count > 0) tail.Add("Not working: " + string.Join(", ", Hooks.Broken));
            return string.Join("\n", tail);
        }
        catch { return "Mag Slide 1.0 is running."; }
    }

    /// Adds a question that shows its answer in a box when tapped.
    static void Answer(Page page, string question, string answer)
    {
        // Answer buttons get no tooltip and store no field, since ShowValues has nothing to
        // refresh on them.
        page.CreateFunction(question, Color.white, () =>
        {
            Show(question, answer);
        });
    }

    /// Shows a box in the middle of your view. The dialog is tried first,
    /// then a notification.
    internal static void Show(string title, string message)
    {
        // If the dialog opens, the method returns at once; if OpenBox throws, the message goes out
        // as an 8 second notification and the title is dropped.
        try { OpenBox(title, message); return; } catch { }
        Notify(message, NotificationType.Information, 8f);
    }

    /// <summary>
    /// Passes yes to the dialog as its confirm callback, so the action runs when the player
    /// confirms there.
    /// </summary>
    static void Confirm(string title, string message, Action yes)
    {
        try { OpenConfirm(title, message, yes); return; } catch { }
        try { yes(); } catch { }
    }

    /// <summary>
    /// Returns the same element it was given, which lets a create call be wrapped inline and
    /// assigned to a field; a failed tooltip is ignored and the element is still returned.
    /// </summary>
    static T Tip<T>(T element, string text) where T : Element
    {
        try { SetTip(element, text); } catch { }
        return element;
    }

    // BoneLib's calls are kept in their own methods so a missing call
    // fails inside one catch.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SetTip(Element element, string text) { if (element != null) element.SetTooltip(text); }

    /// <summary>
    /// NoInlining keeps each call compiled in its own method, so if the library member cannot be
    /// resolved the error is raised when this method is called, inside the caller's try, and not
    /// when the caller itself is compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void OpenBox(string title, string message)
    {
        // The three null arguments leave the dialog without callbacks, so it only shows the text.
        BoneLib.BoneMenu.Menu.DisplayDialog(title, message, null, null, null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void OpenConfirm(string title, string message, Action yes)
    {
        // The same dialog as OpenBox, but with yes passed as the confirm callback.
        BoneLib.BoneMenu.Menu.DisplayDialog(title, message, null, yes, null);
    }

    /// <summary>
    /// Copies every pref back into its menu element, using the same conversions the sliders use
    /// when made, such as meters times 1000 rounded for the mm sliders. It also renames the two
    /// label buttons, restyles palmed mags and walks the gun kind toggles. Reset Settings is the
    /// one caller.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void ShowValues()
    {
        Set(_slide, Prefs.Slide.Value);
        Set(_keep, Prefs.KeepHand.Value);
        Set(_regrab, Prefs.Regrab.Value);
        Set(_lock, Prefs.LockHand.Value);
        Set(_palm, Prefs.Palm.Value);
        Set(_smoothPalm, Prefs.SmoothPalm.Value);
        Set(_fingers, Prefs.PalmFingers.Value);
        Set(_palmSound, Prefs.PalmSound.Value);
        Set(_palmVibe, Prefs.PalmVibe.Value);
        Set(_sway, Prefs.PalmSway.Value);
        Set(_pouch, Prefs.PouchPalm.Value);
        Set(_take, Prefs.PalmTake.Value);
        Set(_palmSpeed, Mathf.Round(Prefs.PalmSpeedK * 100f));
        Set(_palmReach, Mathf.Round(Prefs.PalmReachM * 1000f));
        // The pose button is renamed and Palms restyled here, because a reset can change the pose
        // without passing through SetStyle.
        try { if (_styleBtn != null) _styleBtn.ElementName = StyleLabel(); } catch { }
        try { Palms.Restyle(); } catch { }
        Set(_follows, Prefs.GunFollows.Value);
        Set(_smooth, Prefs.SmoothCatch.Value);
        Set(_visual, Prefs.VisualLock.Value);
        Set(_sideways, Prefs.LockLine.Value);
        Set(_vibe, Prefs.Vibrate.Value);
        Set(_catchVibe, Prefs.CatchVibe.Value);
        Set(_clickVibe, Prefs.ClickVibe.Value);
        Set(_guard, Prefs.Guard.Value);
        Set(_detect, Prefs.Detect.Value);
        Set(_log, Prefs.Trace.Value);
        Set(_catch, Mathf.Round(Prefs.Catch.Value * 1000f));
        Set(_depth, Mathf.Round(Prefs.Depth.Value * 100f));
        Set(_friction, Prefs.Friction.Value);
        Set(_strength, Mathf.Round(Prefs.VibeStrength.Value * 100f));
        Set(_slam, Prefs.GuardSlam.Value);
        Set(_shells, Prefs.ShellSlide.Value);
        Set(_gentle, Prefs.GentleEject.Value);
        Set(_stuck, Prefs.Stuck.Value);
        Set(_stuckChance, Mathf.Round(Prefs.StuckChanceK * 100f));
        Set(_stuckPush, Mathf.Round(Prefs.StuckPushM * 1000f));
        Set(_shellDepth, Mathf.Round(Prefs.ShellDepthM * 1000f));
        // The unstick button is renamed the same way, since its label holds the method.
        try { if (_unstickBtn != null) _unstickBtn.ElementName = UnstickLabel(); } catch { }
        // Each gun kind toggle is read again from Prefs.StuckGunOn using its dictionary key.
        foreach (KeyValuePair<GunKind, BoolElement> pair in _gunTypes)
            Set(pair.Value, Prefs.StuckGunOn(pair.Key));
    }

    /// <summary>
    /// Both overloads skip null elements, so a field that was never filled does not stop the rest
    /// of ShowValues.
    /// </summary>
    static void Set(BoolElement e, bool v) { if (e != null) e.Value = v; }
    static void Set(FloatElement e, float v) { if (e != null) e.Value = v; }

    /// <summary>
    /// Every notice has the title "Mag Slide", and the length defaults to 2.5 seconds.
    /// </summary>
    internal static void Notify(string message, NotificationType type, float seconds = 2.5f)
    {
        try
        {
            // Any exception from the notifier is swallowed, so a failed notice never stops the
            // menu action that asked for it.
            Notifier.Send(new Notification
            {
                Title = new NotificationText("Mag Slide"),
                Message = new NotificationText(message),
                PopupLength = seconds,
                Type = type,
            });
        }
        catch { }
    }
}
