// The host's part, done here because MelonLoader and the game can't be had: load the mod as
// MelonLoader does, build a small scene of stand-in objects, and run frames.
using System;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;

public static class Host
{
    public static MelonMod Mod;
    public static Hand Left, Right;
    public static Gun Gun;
    public static AmmoSocket Socket;
    public static Magazine[] Mags;
    public static ArtRig Art;

    /// <summary>MelonLoader's load: find the melon by its assembly's info attribute, create and
    /// register it, then initialize it.</summary>
    public static MelonMod Load()
    {
        Assembly asm = typeof(MagSlide.Mod).Assembly;
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.Register(info, asm);
        Mod.OnInitializeMelon();
        return Mod;
    }

    static T Add<T>(GameObject go) where T : Component, new() => go.AddComponent<T>();

    static GameObject Child(string name, Transform parent, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }

    static Hand MakeHand(string name, RigManager rig, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var hand = Add<Hand>(go);
        hand.manager = rig;
        hand.rb = Add<Rigidbody>(go);
        hand.rb.isKinematic = true;
        Add<SphereCollider>(go).radius = 0.04f;
        hand.palmPositionTransform = Child(name + " palm", go.transform, Vector3.zero).transform;
        hand.Controller = Add<BaseController>(Child(name + " controller", rig.transform, at));
        hand.Controller._gripForce = 1f;
        hand.Animator = MakeFingers(go.transform);
        return hand;
    }

    /// <summary>The hand's drawn bones: a wrist, and three bones a finger along the hand's +Z,
    /// the index on its +Y side and the thumb beside it.</summary>
    static HandPoseAnimator MakeFingers(Transform hand)
    {
        var wrist = Child("wrist", hand, new Vector3(0f, 0f, -0.05f)).transform;
        var an = Add<HandPoseAnimator>(wrist.gameObject);
        Transform[] Finger(string name, Vector3 knuckle, Vector3 step)
        {
            var b1 = Child(name + "1", wrist, knuckle).transform;
            var b2 = Child(name + "2", b1, step).transform;
            return new[] { b1, b2, Child(name + "3", b2, step * 0.75f).transform };
        }
        var f = Finger("thumb", new Vector3(0.01f, 0.03f, 0.03f), new Vector3(0f, 0.012f, 0.022f));
        (an.thumb1, an.thumb2, an.thumb3) = (f[0], f[1], f[2]);
        f = Finger("index", new Vector3(0f, 0.025f, 0.08f), new Vector3(0f, 0f, 0.035f));
        (an.index1, an.index2, an.index3) = (f[0], f[1], f[2]);
        f = Finger("middle", new Vector3(0f, 0.008f, 0.085f), new Vector3(0f, 0f, 0.038f));
        (an.middle1, an.middle2, an.middle3) = (f[0], f[1], f[2]);
        f = Finger("ring", new Vector3(0f, -0.008f, 0.082f), new Vector3(0f, 0f, 0.035f));
        (an.ring1, an.ring2, an.ring3) = (f[0], f[1], f[2]);
        f = Finger("pinky", new Vector3(0f, -0.024f, 0.075f), new Vector3(0f, 0f, 0.028f));
        (an.pinky1, an.pinky2, an.pinky3) = (f[0], f[1], f[2]);
        return an;
    }

    static Magazine MakeMag(string name, Vector3 at, MagazineData data)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var rb = Add<Rigidbody>(go);
        rb.mass = 0.3f;
        var box = Add<BoxCollider>(go);
        box.size = new Vector3(0.12f, 0.03f, 0.05f);
        var host = Add<InteractableHost>(go);
        var mag = Add<Magazine>(go);
        mag.interactableHost = host;
        mag.magazineState.magazineData = data;
        mag.magazineState.AmmoCount = data.rounds;
        var gripGo = Child(name + " grip", go.transform, Vector3.zero);
        mag.grip = Add<Grip>(gripGo);
        mag.grip.targetTransform = gripGo.transform;
        Add<ForcePullGrip>(gripGo);
        // The knock a mag makes against another.
        var sfx = Add<Il2CppSLZ.Marrow.Audio.ImpactSFX>(go);
        sfx.impactSoft = new[] { new AudioClip { name = name + " knock" } };
        // The plug sits at the mag's -X end, the end that goes into the well first.
        var plug = Add<AmmoPlug>(Child(name + " plug", go.transform, new Vector3(-0.06f, 0f, 0f)));
        plug.magazine = mag;
        plug.host = host;
        mag.magazinePlug = plug;
        return mag;
    }

    /// <summary>The player's rig and hands, a pistol with its grip and mag well, and three mags.</summary>
    public static void BuildScene()
    {
        var rigGo = new GameObject("Rig");
        var rig = Add<RigManager>(rigGo);
        Player.RigManager = rig;
        Player.Head = Child("Head", rigGo.transform, new Vector3(0f, 1.6f, 0f)).transform;
        Left = Player.LeftHand = MakeHand("Left Hand", rig, new Vector3(-0.2f, 1.2f, 0.3f));
        Right = Player.RightHand = MakeHand("Right Hand", rig, new Vector3(0.2f, 1.2f, 0.3f));
        // The rig's drawing of the hands, run by the game each frame.
        Art = Add<ArtRig>(Child("Art Rig", rigGo.transform, Vector3.zero));
        Art._leftAnimatorHand = Left.Animator;
        Art._rightAnimatorHand = Right.Animator;

        var data = new MagazineData { name = "Mag 9mm", platform = "9mm", rounds = 15 };
        var gunGo = new GameObject("Pistol");
        gunGo.transform.position = new Vector3(0.2f, 1.2f, 0.3f);
        var gunRb = Add<Rigidbody>(gunGo);
        gunRb.mass = 1f;
        Add<BoxCollider>(gunGo).size = new Vector3(0.03f, 0.03f, 0.2f);
        var gunHost = Add<InteractableHost>(gunGo);
        Gun = Add<Gun>(gunGo);
        Gun.host = gunHost;
        Gun.defaultMagazine = data;
        Gun.weaponSlot = Add<WeaponSlot>(gunGo);
        Gun.weaponSlot.slotType = WeaponSlot.SlotType.Sidearm;
        Gun.firePointTransform = Child("Fire Point", gunGo.transform, new Vector3(0f, 0.02f, 0.12f)).transform;
        var trigger = Child("Trigger Grip", gunGo.transform, new Vector3(0f, -0.03f, 0f));
        Gun.triggerGrip = Add<Grip>(trigger);
        Gun.triggerGrip.targetTransform = trigger.transform;

        // The well: its axis points down the grip (-right of the socket is the way in, here up),
        // with its end marker 7 cm up the bore.
        var sockGo = Child("Mag Well", gunGo.transform, new Vector3(0f, -0.12f, -0.02f));
        sockGo.transform.localRotation = Quaternion.Euler(0f, 0f, -90f);
        var trig = Add<SphereCollider>(sockGo);
        trig.isTrigger = true;
        trig.radius = 0.15f;
        Socket = Add<AmmoSocket>(sockGo);
        Socket.gun = Gun;
        Socket.host = gunHost;
        Socket.platform = "9mm";
        Socket.endDistance = 0.07f;
        Socket.endTransform = Child("Well End", sockGo.transform, new Vector3(-0.07f, 0f, 0f)).transform;
        var proxy = Child("Mag Grip", sockGo.transform, Vector3.zero);
        Socket.proxyGrip = Add<Grip>(proxy);
        Gun.ammoSocket = Socket;

        Mags = new[]
        {
            MakeMag("Mag A", new Vector3(-0.3f, 1.0f, 0.4f), data),
            MakeMag("Mag B", new Vector3(-0.3f, 1.0f, 0.6f), data),
            MakeMag("Mag C", new Vector3(-0.3f, 1.0f, 0.8f), data),
        };
    }

    /// <summary>One frame: a physics step, then the frame's update and late update, with Time advanced.</summary>
    public static void Frame(float dt = 0.02f)
    {
        Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.frameCount++;
        // The game's trigger: a plug within the well's trigger radius enters it, and leaves it
        // again when it goes out of reach.
        foreach (var mag in Mags)
        {
            var plug = mag.magazinePlug;
            var trig = Socket.GetComponent<SphereCollider>();
            bool near = trig.enabled && Vector3.Distance(plug.transform.position, Socket.transform.position) <= trig.radius;
            bool inside = Socket._hoveredPlugs.Contains(plug) || Socket.LockedPlug == plug;
            if (near && !inside && !plug._isLocked) Socket.OnPlugEnter(plug);
            else if (!near && Socket._hoveredPlugs.Contains(plug)) Socket.OnPlugExit(plug);
        }
        Mod.OnFixedUpdate();
        Mod.OnUpdate();
        Mod.OnLateUpdate();
        Art.ArtOutputUpdate();
        // The game's exit transition ends: the plug on its way out is let go.
        if (Socket.LockedPlug is AlignPlug outgoing && outgoing._isExitTransition) outgoing.EjectPlug();
    }

    /// <summary>A hand grabs a grip as the game's grab does: hover, then confirm.</summary>
    public static void Grab(Hand hand, Grip grip)
    {
        hand.HoveringReceiver = grip;
        grip.OnGrabConfirm(hand, true);
    }

    /// <summary>The hand opens: its grip force drops and it lets go of what it holds.</summary>
    public static void LetGo(Hand hand)
    {
        hand.Controller._gripForce = 0f;
        hand.Controller.isBelowGripThreshold = true;
        hand.m_CurrentAttachedGO?.GetComponent<Grip>()?.ForceDetach(hand);
        Frame();
        hand.Controller._gripForce = 1f;
        hand.Controller.isBelowGripThreshold = false;
    }

    /// <summary>The hand takes the mag, carries it under the well lined up with it, and pushes
    /// it in along the well axis, fast enough to pass a stick point. A mag goes in turned like the
    /// well; a shell at a loading port is turned a half turn more, its plug's +X along the way in.</summary>
    public static void PushIn(Hand hand, Magazine mag, bool shell = false)
    {
        Transform well = Socket.transform;
        mag.transform.rotation = shell ? well.rotation * Quaternion.Euler(0f, 0f, 180f) : well.rotation;
        hand.transform.position = mag.grip.targetTransform.position;
        Grab(hand, mag.grip);
        Rigidbody rb = mag.GetComponent<Rigidbody>();
        Vector3 plugOff = mag.magazinePlug.transform.position - mag.transform.position;
        Carry(hand, rb, well.position + well.right * 0.1f - plugOff, 20);
        Carry(hand, rb, well.position - well.right * 0.08f - plugOff, 15);
    }

    /// <summary>The hand takes the mag, lined up with the well, and brings it from 20 cm out
    /// to the well's mouth over a number of frames: few frames is a slam.</summary>
    public static void BringTo(Hand hand, Magazine mag, int frames)
    {
        Transform well = Socket.transform;
        mag.transform.rotation = well.rotation;
        hand.transform.position = mag.grip.targetTransform.position;
        if (hand.m_CurrentAttachedGO == null) Grab(hand, mag.grip);
        Rigidbody rb = mag.GetComponent<Rigidbody>();
        Vector3 plugOff = mag.magazinePlug.transform.position - mag.transform.position;
        Carry(hand, rb, well.position + well.right * 0.2f - plugOff, 20);
        Carry(hand, rb, well.position + well.right * 0.01f - plugOff, frames);
    }

    /// <summary>The hand pulls the mag it holds away from the well, out along its axis.</summary>
    public static void PullOut(Hand hand, Magazine mag, int frames)
        => Carry(hand, mag.GetComponent<Rigidbody>(), Socket.transform.position + Socket.transform.right * 0.2f, frames);

    /// <summary>The hand carries what it holds to a point over a number of frames.</summary>
    public static void Carry(Hand hand, Rigidbody held, Vector3 to, int frames)
    {
        Vector3 from = hand.transform.position;
        for (int i = 1; i <= frames; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, i / (float)frames);
            Vector3 step = p - hand.transform.position;
            hand.transform.position = p;
            if (held != null)
            {
                held.velocity = step / Time.fixedDeltaTime;
                held.transform.position += step;
            }
            Frame();
        }
        if (held != null) held.velocity = Vector3.zero;
    }
}
