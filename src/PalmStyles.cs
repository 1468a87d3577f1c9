/*
 * Maps the chosen grip style to a hand pose, then turns that pose into a position and rotation for
 * the spare mag relative to the held one. Current reads the style from preferences through
 * TryParse. Next cycles through the style list, and Name and Describe give the text shown for each
 * style. For picks a PalmPose from the style and, for V Grip only, from the gun kind. Resolve then
 * applies that pose and a PalmNudge to the two mags' half sizes, the thumb side and the pivot end
 * to give the spare mag's centre offset and rotation.
 */
using System;
using UnityEngine;

namespace MagSlide;

// Grip Style picks how the second mag sits in the fist. COD and V Grip open the two mags into
// a V; Original keeps a single fist with the spare mag tipped back.
// V Grip reads the kind of gun: pistol mags open wide, longer mags open narrow.
/// <summary>
///     Moves a hand pose before it is used.
/// </summary>
internal struct PalmNudge
{
    public UnityEngine.Vector3 Shift;
    public float SplayK;
    public bool PivotTop;
    public float Raise;
    /// <summary>
    /// Resolve multiplies the splay by SplayK, so a default PalmNudge, whose SplayK is 0, would
    /// flatten the V. None keeps the pose's splay at full strength, with no shift and no raise.
    /// </summary>
    internal static PalmNudge None => new() { SplayK = 1f };
}

internal static class PalmStyles
{
    internal static readonly PalmStyle[] Order = { PalmStyle.COD, PalmStyle.Original, PalmStyle.VGrip };
    /// <summary>
    /// A missing preference, an unknown name or ByGunType all fall back to COD.
    /// </summary>
    internal static PalmStyle Current => Prefs.PalmStyleKey != null &&
                                         TryParse(Prefs.PalmStyleKey.Value, out PalmStyle s)
        ? s
        : PalmStyle.COD;

    internal static bool TryParse(string v, out PalmStyle s)
    {
        s = PalmStyle.COD;
        if (string.IsNullOrEmpty(v)) return false;
        // Spaces are removed so a saved "V Grip" matches the enum name VGrip, and the comparison
        // ignores case; on any failure s is left at COD.
        string c = v.Replace(" ", "").Trim();
        if (string.Equals(c, "ByGunType", StringComparison.OrdinalIgnoreCase)) return false;
        for (int i = 0; i < Order.Length; i++)
            if (string.Equals(Order[i].ToString(), c, StringComparison.OrdinalIgnoreCase))
            {
                s = Order[i];
                return true;
            }

        return false;
    }

    internal static PalmStyle Next(PalmStyle s)
    {
        int i = Array.IndexOf(Order, s);
        // A style not in Order gives index -1, which wraps to Order[0], COD. Otherwise the cycle
        // runs COD, Original, VGrip and back to COD.
        return Order[(i + 1) % Order.Length];
    }

    internal static string Name(PalmStyle s)
    {
        switch (s)
        {
            case PalmStyle.Original: return "Tucked Behind";
            case PalmStyle.VGrip: return "V Grip";
            default: return "COD";
        }
    }

    internal static string Describe(PalmStyle s)
    {
        switch (s)
        {
            case PalmStyle.Original:
                return "The spare mag tucked behind the first and tipped back, your fingers and thumb round it.";
            case PalmStyle.VGrip:
                return "Both mags in your fist in a wide V on pistol mags, a narrow V on longer mags.";
            default:
                return "Like Call of Duty: both mags in your fist, the second one opening into a V, your thumb up its side.";
        }
    }

    internal static string KindName(GunKind k)
    {
        switch (k)
        {
            case GunKind.Pistol: return "pistol";
            case GunKind.SMG: return "SMG";
            case GunKind.AR: return "AR";
            case GunKind.AK: return "AK";
            case GunKind.BattleRifle: return "battle rifle";
            case GunKind.Sniper: return "sniper";
            case GunKind.Shotgun: return "shotgun";
            case GunKind.Heavy: return "LMG";
            default: return "gun";
        }
    }

    internal static PalmPose For(PalmStyle style, GunKind kind)
    {
        switch (style)
        {
            case PalmStyle.Original:
                // One fist, whatever the mag.
                return new PalmPose
                {
                    Original = true, Tilt = 0f, Wrap = true, Fist = true, MinSplayK = 1f,
                    ThumbOpen = 55f
                };

            case PalmStyle.VGrip:
            {
                // Pistol mags in V Grip get a 22 degree splay against 8 for every other kind, and
                // also a fixed drop whose minimum and maximum are equal.
                if (kind == GunKind.Pistol)
                    return new PalmPose
                    {
                        SideGap = 0.0005f, EndsLevel = true, PivotInner = true, Splay = 22f, Wrap = true,
                        Fist = true,
                        DropK = 1f, DropMin = 0.01f, DropMax = 0.01f, MinSplayK = 0.8f
                    };
                return new PalmPose
                {
                    SideGap = 0.0015f, EndsLevel = true, PivotInner = true, Splay = 8f, Wrap = true, Fist = true
                };
            }

            case PalmStyle.COD:
            {
                return new PalmPose
                {
                    SideGap = 0.0005f, EndsLevel = true, PivotInner = true, Splay = 16f, Wrap = true, Fist = true
                };
            }

            default:
            {
                // Any style outside the three named ones gets the COD pose for the same kind.
                return For(PalmStyle.COD, kind);
            }
        }
    }

    /// <summary>
    ///     Mag lengths up to this count as small, so they get the pistol pose.
    /// </summary>
    private const float LongMag = 0.17f;

    internal static void Resolve(PalmPose p, float mHalfSide, float mHalfLen, float sHalfSide, float sHalfLen,
        float thumb, bool left, float gripY, PalmNudge n,
        out Vector3 c, out Quaternion r)
    {
        if (p.Original)
        {
            // Fixed poses: one for small mags, one for long mags, mirrored on the thumb side.
            bool big = mHalfLen * 2f > LongMag;
            // With the 0.17 threshold, a mag 0.16 long (half length 0.08) takes the pistol pose
            // plus the fist offset, and one 0.20 long takes the rifle pose. A negative thumb
            // replaces only x, keeping y and z.
            c = big ? RiflePose : PistolPose + PistolFist;
            if (thumb < 0f) c.x = big ? RifleSideRight : PistolSideRight;
            c += n.Shift;
            c.y += n.Raise;
            // The tilt turns about the local x axis by the pistol or rifle angle, negated. In this
            // path the nudge shifts and raises the mag, but SplayK has no effect.
            r = Quaternion.AngleAxis(-(big ? RifleTilt : PistolTilt), Vector3.right);
            return;
        }

        // The second mag goes to the thumb side.
        float side = thumb < 0f ? -1f : 1f;
        bool top = n.PivotTop;
        // Both half widths plus the pose's gap put the two centres side by side, so the mags just
        // clear each other before the splay is applied.
        float dis = mHalfSide + sHalfSide + p.SideGap;

        // Shorter mag level with the longer one's pivot end, or centred on it.
        float dz = p.EndsLevel ? top ? mHalfLen - sHalfLen : sHalfLen - mHalfLen : 0f;
        dz += n.Raise;

        Vector3 inner = new Vector3(side * dis, dz, 0f) + n.Shift;
        // The angle's sign flips with the pivot end and, in the next line, with the thumb side, so
        // the two hands and the two hinge ends mirror each other.
        float a = p.Splay * n.SplayK * (top ? -1f : 1f);
        // In a quaternion product the right-hand factor acts first, so the tilt about x is applied
        // before the splay about z.
        r = Quaternion.AngleAxis(-side * a, Vector3.forward) * Quaternion.AngleAxis(-p.Tilt, Vector3.right);

        // The pole is the end where the mags hinge. PivotInner hinges at the inner side of the
        // second mag; otherwise it hinges on its centre line.
        Vector3 pole = new Vector3(p.PivotInner ? -side * sHalfSide : 0f, top ? sHalfLen : -sHalfLen, 0f);
        // This rotates the mag about the pole rather than its centre: c + r*pole equals inner +
        // pole, so the hinge point stays fixed. With no splay and no tilt, r is the identity and c
        // equals inner.
        c = inner + pole - r * pole;
    }

    private static readonly Vector3 PistolPose = new Vector3(0.0196f, -0.0088f, -0.0378f);
    private static readonly Vector3 PistolFist = new Vector3(0f, -0.010f, 0.0080f);
    private static readonly Vector3 RiflePose = new Vector3(0.0244f, -0.0507f, -0.0463f);
    private const float PistolSideRight = -0.0196f;
    private const float PistolTilt = 60f;
    private const float RifleSideRight = -0.0207f;
    private const float RifleTilt = 75f;

    internal static readonly float[] WrapCurl =
        { 0.8f, 0.82f, 0.78f, 0.78f, 0.82f };
}
