/*
 * Plain data only: a struct of palm-pose settings with no logic or defaults, plus enums for palm
 * style, gun category and haptic event kind.
 */
namespace MagSlide;

internal struct PalmPose
{
    public float SideGap;
    public float Tilt;
    public float Splay;
    public bool  Wrap;
    public bool  EndsLevel;
    public bool  PivotInner;
    public bool  Fist;
    public float DropK;
    public float DropMin, DropMax;
    public float MinSplayK;
    public bool  Original;
    public float ThumbOpen;
}

internal enum PalmStyle { Original, VGrip, COD }

internal enum GunKind { Unknown, Pistol, SMG, AR, AK, BattleRifle, Sniper, Shotgun, Heavy }

internal enum BuzzKind { Catch }
