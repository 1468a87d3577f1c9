/*
 * Holds everything tracked for a single caught mag or shell, as public mutable fields with no
 * behaviour of its own. Several fields start at marker values rather than zero: -1 for times, drag
 * and solver iteration counts, Infinity for CeilingT, and identity for rotations.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagSlide
{
    // State of one caught mag or shell while it slides into the gun.
    internal class Rail
    {
        public ConfigurableJoint Joint;
        public Magazine Mag;
        public Transform MagT;
        public Rigidbody MagRb;
        public AmmoPlug Plug;
        public Transform PlugT;
        public int PlugId;
        public Collider[] MagCols;
        public Collider[] GunCols;
        public List<Rigidbody> HandRbs;        // mag and gun grip rigidbodies
        /// <summary>
        /// Hands are kept as raw IntPtr values rather than object references, so they compare by
        /// value.
        /// </summary>
        public IntPtr MagHandPtr, GunHandPtr;
        public Collider[] GunHandCols;
        public bool Settling;
        public Vector3 OffSL;
        /// <summary>
        /// Rotation fields start at identity because a default Quaternion is all zeros, which is
        /// not a valid rotation.
        /// </summary>
        public Quaternion RotOff = Quaternion.identity;
        public float Ease;                               // seconds the parking slide takes; 0 snaps
        public float EaseProgress, EaseClock, EaseFrom, EaseLen;
        public float SnapPos0, SnapAng0;                 // snap arrival: distances at settle start
        public bool Armed;
        public bool Parked;
        public bool HandsFreed;                           // parking broke the mag away from its grip hold
        public float DragApplied = -1f;                   // matched linear drag while sliding, -1 at native
        /// <summary>
        /// Starts at -1 like DragApplied, so zero is never the unset value.
        /// </summary>
        public float HandRestoreAt = -1f;
        public float NoParkUntil;
        public float LatchTime, LatchT, NextUpkeep = 0f;
        public float PeakT = -1f, ReleasedAt = -1f, PushedAt = -1f;
        public float LastT;
        public float NextBuzz;
        /// <summary>
        /// Starts at Infinity, so any test that a position is below it passes until a real ceiling
        /// is stored.
        /// </summary>
        public float CeilingT = Mathf.Infinity;
        public float StallSince;
        public float Bottom;
        public bool EverHeld;                     // the mag has been held in hand at some point during this catch
        public float NextBrakeLog, NextWallLog;   // log rate limits
        public bool FromEject, BrakeHeldCounted;
        public int JamSteps;
        public int ForeignSeen;
        public Vector3 PlugOff, SockOffPos;
        public Quaternion SockOffRot = Quaternion.identity;
        public bool OffsetsReady;
        public bool Drawn;
        public Vector3 SavedPos; public Quaternion SavedRot = Quaternion.identity, DrawnRot = Quaternion.identity;
        public Vector3 DrawnPos;
        public float NextHoldLog;                 // held log rate limiter
        public float HoldMaxRot, HoldMaxLat;      // worst mismatch while held, degrees and metres
        public int HoldGunSteps, HoldMagSteps;
        public int MagIt0 = -1, MagVelIt0 = -1;   // mag solver iterations
        public int GunIt0 = -1, GunVelIt0 = -1;   // the same two numbers for the gun body
        public Rigidbody GunRb;
        public List<Collider[]> PassCols;
        /// <summary>
        /// A set of raw pointers, so each object is recorded at most once however often it is seen.
        /// </summary>
        public HashSet<IntPtr> PassSeen;
        public bool GentleOut;
        public bool Shell;                        // shotgun shell moving through the loading port
        public bool Snag;                         // the catch snagged and needs extra force to move
        public bool SnagPassed;                   // the push has got past the stuck point
        public float SnagT;                       // stick point
        public bool SnagHit;
        public bool SnagLimitOn;
        public IntPtr SnagLimitJoint;
        public bool SnagCtrlOk, SnagGunCtrlOk;
        public IntPtr SnagGunHand, SnagMagHand;
        public Vector3 SnagCtrlInG;
        public Vector3 SnagPlugInG;
        public Vector3 SnagBaseInG;
        public Vector3 SnagAxisInG;
        public float SnagPush;
        public float SnagPushMax;
        public float SnagDeep;
        public float NextSnagBuzz;
        public float LastHandVel;
        public bool SnagDrive;
    }
}
