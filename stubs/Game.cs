// Stand-in for the game's own types (the Il2CppSLZ.* namespaces): not the game. It holds only the
// fields and methods the mod reads, writes, calls or patches. The patched methods exist by the
// names and parameter names the mod's hooks use, are never inlined (so Harmony can patch them),
// and do the game's part plainly: a socket takes and lets go of a plug, a hand attaches to and
// detaches from a grip through a joint, a haptor counts its pulses. There is no physics engine and
// no animation: the host moves bodies and hands itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour { public VirtualController virtualController = new(); }

    /// <summary>The hand's controller: grip readings the host sets, and the hand's haptor.</summary>
    public class BaseController : MonoBehaviour
    {
        public float _gripForce;
        public float _solvedGrip;
        public bool isBelowGripThreshold;
        public Haptor haptor = new Haptor();
        public float GetGripForce() => _gripForce;
    }

    /// <summary>Sends vibration pulses to a controller; here each pulse is counted.</summary>
    public class Haptor : Il2CppObjectBase
    {
        public int pulses;
        public float lastAmplitude;
        public void SENDHAPTIC(float delay, float duration, float frequency, float amplitude) { pulses++; lastAmplitude = amplitude; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Haptic_Subtle() => SENDHAPTIC(0f, 0.02f, 80f, 0.2f);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Haptic_Tap() => SENDHAPTIC(0f, 0.03f, 120f, 0.4f);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Haptic_Hit() => SENDHAPTIC(0f, 0.05f, 150f, 0.7f);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Haptic_Knock() => SENDHAPTIC(0f, 0.04f, 100f, 0.6f);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Haptic_Click() => SENDHAPTIC(0f, 0.01f, 180f, 0.3f);
    }

    public class PhysHand : MonoBehaviour
    {
        public enum HandPhysState { Free, Attached }
        public HandPhysState handPhysState;
        public Rigidbody rbHand, rbUpper, rbLower, _lowerArmRb;
        public Collider handCol, fingersCol, cUpper, cLower;
    }

    public class SkeletonHand : MonoBehaviour
    {
        public bool hovering;
        public void OnGripHoverEnd() { hovering = false; }
    }

    /// <summary>Finger bones and their curl, 0 open to 1 closed.</summary>
    public class HandPoseAnimator : MonoBehaviour
    {
        public Transform thumb1, thumb2, thumb3, index1, index2, index3, middle1, middle2, middle3,
            ring1, ring2, ring3, pinky1, pinky2, pinky3;
        public float _currentThumb, _currentIndex, _currentMiddle, _currentRing, _currentPinky;
        public void CurlOverride(float thumb, float index, float middle, float ring, float pinky)
        {
            _currentThumb = thumb; _currentIndex = index; _currentMiddle = middle; _currentRing = ring; _currentPinky = pinky;
        }
    }

    /// <summary>Draws the rig's hands each frame; the host calls ArtOutputUpdate.</summary>
    public class ArtRig : MonoBehaviour
    {
        public HandPoseAnimator _leftAnimatorHand, _rightAnimatorHand;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ArtOutputUpdate() { }
    }

    public class HandReciever : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public BaseController Controller;
        public HandPoseAnimator Animator;
        public SkeletonHand Skeleton;
        public PhysHand physHand;
        public Rigidbody rb;
        public Transform palmPositionTransform;
        public HandReciever HoveringReceiver;
        public HandReciever farHoveringReciever;
        /// <summary>The joint that holds the hand to what it grabbed.</summary>
        public ConfigurableJoint joint;
        public ConfigurableJoint tempJoint;
        public GameObject m_CurrentAttachedGO;

        public void DetachJoint(bool isImmediate, Grip grip)
        {
            if (tempJoint != null) { Object.Destroy(tempJoint); tempJoint = null; }
            if (grip == null && joint != null) { Object.Destroy(joint); joint = null; }
        }
    }

    /// <summary>A hand's state on one grip: its target pose and running coroutines.</summary>
    public class HandToGripState : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppObjectBase> coroutines = new();
        public SimpleTransform target;
    }

    /// <summary>A place a hand can hold: grabbing joins the hand to the host's body.</summary>
    public class Grip : HandReciever
    {
        public Transform targetTransform;
        readonly Dictionary<nint, HandToGripState> _states = new();
        readonly List<Hand> _hands = new();

        public InteractableHost Host => GetComponentInParent<InteractableHost>();
        public Hand GetHand() => _hands.Count > 0 ? _hands[0] : null;
        public HandToGripState GetHandState(Hand hand)
        {
            if (hand == null) return null;
            if (!_states.TryGetValue(hand.Pointer, out var s)) _states[hand.Pointer] = s = new HandToGripState();
            return s;
        }
        public SimpleTransform GetTargetInWorld(Hand hand)
        {
            var s = GetHandState(hand);
            if (s?.target != null) return s.target;
            var t = targetTransform != null ? targetTransform : transform;
            return new SimpleTransform { position = t.position, rotation = t.rotation };
        }
        public void SetTargetInWorld(Hand hand, Vector3 position, Quaternion rotation)
            => GetHandState(hand).target = new SimpleTransform { position = position, rotation = rotation };
        /// <summary>The hand starts to hover the grip; instant is a hand already at it, as its
        /// grab's confirm is instant.</summary>
        public void OnHandHoverBegin(Hand hand, bool isInstant)
        {
            if (hand != null) hand.HoveringReceiver = this;
        }

        /// <summary>The grab: the hand is joined to the host's body at its current pose and attached.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrabConfirm(Hand hand, bool isInstant)
        {
            if (hand == null || _hands.Contains(hand)) return;
            var host = Host;
            if (hand.m_CurrentAttachedGO != null || (host != null && host.IsInteractionDisabled)) return;
            // A seated mag is taken through its socket's mag grip.
            var plug = GetComponentInParent<Magazine>()?.magazinePlug;
            if (plug != null && plug._isLocked && plug._lastSocket is AmmoSocket seat && seat.proxyGrip != null)
            {
                seat.proxyGrip.OnGrabConfirm(hand, isInstant);
                return;
            }
            var target = GetTargetInWorld(hand);
            hand.transform.position = target.position;
            hand.transform.rotation = target.rotation;
            var j = hand.gameObject.AddComponent<ConfigurableJoint>();
            j.connectedBody = host == null ? null : host.Rb;
            j.autoConfigureConnectedAnchor = false;
            if (j.connectedBody != null) j.connectedAnchor = j.connectedBody.transform.InverseTransformPoint(hand.transform.position);
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Locked;
            hand.joint = j;
            hand.m_CurrentAttachedGO = gameObject;
            hand.HoveringReceiver = null;
            _hands.Add(hand);
            if (host != null) host.AttachHand(hand);
            hand.Controller?.haptor?.Haptic_Subtle();
            // The socket's mag grip taken: the game starts pulling the seated mag out.
            var socket = GetComponentInParent<AmmoSocket>();
            if (socket != null && socket.proxyGrip == this && socket.LockedPlug is AlignPlug locked) locked.OnProxyGrab(hand);
        }

        /// <summary>Lets the hand go: its joint is dropped and the host is told.</summary>
        public void ForceDetach(Hand hand)
        {
            if (hand == null || !_hands.Remove(hand)) return;
            _states.Remove(hand.Pointer);
            hand.DetachJoint(true, null);
            if (hand.m_CurrentAttachedGO == gameObject) hand.m_CurrentAttachedGO = null;
            var host = Host;
            if (host != null) host.DetachHand(hand);
        }
    }

    /// <summary>Pulls a far object into the hand.</summary>
    public class ForcePullGrip : MonoBehaviour
    {
        public Grip grip => GetComponent<Grip>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pull(Hand hand)
        {
            var g = grip;
            if (hand == null || g == null) return;
            hand.farHoveringReciever = null;
            g.SetTargetInWorld(hand, hand.transform.position, hand.transform.rotation);
            var rb = GetComponentInParent<Rigidbody>();
            if (rb != null) { rb.transform.position = hand.transform.position; rb.velocity = Vector3.zero; }
            g.OnGrabConfirm(hand, true);
        }
    }

    /// <summary>The grabbable object: its body, colliders and the hands that hold it.</summary>
    public class InteractableHost : MonoBehaviour
    {
        readonly List<Hand> _hands = new();
        bool _disabled;
        public Rigidbody Rb => GetComponent<Rigidbody>();
        public Il2CppArrayBase<Collider> Colliders => GetComponentsInChildren<Collider>(true);
        public bool IsInteractionDisabled => _disabled;
        public bool IsAttached => _hands.Count > 0;
        public void DisableInteraction() { _disabled = true; }
        public void EnableInteraction() { _disabled = false; }
        public int HandCount() => _hands.Count;
        public Hand GetHand(int index) => index >= 0 && index < _hands.Count ? _hands[index] : null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttachHand(Hand hand) { if (hand != null && !_hands.Contains(hand)) _hands.Add(hand); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetachHand(Hand hand) { _hands.Remove(hand); }
    }

    /// <summary>The game's hand tracking: a pair of a hand and the grip it holds.</summary>
    public class HandGripPair : Il2CppObjectBase
    {
        public Hand hand;
        public Grip grip;
    }

    public class VirtualControllerSettings : Il2CppObjectBase
    {
        public float lookRotationWeight = 1f, handTwistWeight = 1f, handSwingWeight = 1f, positionWeight = 1f;
        public float jointSwingLimit = 90f, jointTwistLimit = 90f;
    }

    public class VirtualController : Il2CppObjectBase
    {
        public VirtualControllerSettings settings = new();
        /// <summary>True when the hand has drifted further than maxDistance from its grip's target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckHandDesync(HandGripPair pair, float maxDistance)
        {
            if (pair == null || pair.hand == null || pair.grip == null) return false;
            var t = pair.grip.GetTargetInWorld(pair.hand);
            return Vector3.Distance(t.position, pair.hand.transform.position) > maxDistance;
        }
    }

    public class WeaponSlot : MonoBehaviour
    {
        public enum SlotType { Rifle = 0, Sidearm = 1 }
        public SlotType slotType;
    }

    public class MagazineState : Il2CppObjectBase
    {
        public MagazineData magazineData;
        public CartridgeData cartridgeData;
        public int AmmoCount;
    }

    public class Magazine : MonoBehaviour
    {
        public MagazineState magazineState = new MagazineState();
        public Grip grip;
        public AmmoPlug magazinePlug;
        public InteractableHost interactableHost;
        public bool claimed;
        public bool isMagazineInserted => magazinePlug != null && magazinePlug._isLocked;
        public void Initialize(CartridgeData cartridge, int count)
        {
            magazineState.cartridgeData = cartridge;
            magazineState.AmmoCount = count;
        }
        public void Claim() { claimed = true; }
    }

    public class Gun : MonoBehaviour
    {
        public enum FireMode { SemiAutomatic, Automatic, Burst, Manual }
        public InteractableHost host;
        public AmmoSocket ammoSocket;
        public Grip triggerGrip;
        public Transform firePointTransform;
        public MagazineData defaultMagazine;
        public CartridgeData defaultCartridge;
        public MagazineData internalMagazine;
        public MagazineState MagazineState;
        public FireMode fireMode;
        public WeaponSlot weaponSlot;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPoolInitialize() { }
    }

    /// <summary>The gun's ammo counts by cartridge and its ammo groups.</summary>
    public class AmmoInventory : MonoBehaviour
    {
        public static AmmoInventory Instance;
        public AmmoGroup lightAmmoGroup, mediumAmmoGroup, heavyAmmoGroup;
        public readonly Dictionary<nint, int> counts = new();
        public int GetCartridgeCount(CartridgeData cartridge) => cartridge != null && counts.TryGetValue(cartridge.Pointer, out var n) ? n : 0;
        public string GetGroupByCartridge(CartridgeData cartridge)
        {
            foreach (var g in new[] { lightAmmoGroup, mediumAmmoGroup, heavyAmmoGroup })
                if (g?.cartridges != null) foreach (var c in (CartridgeData[])g.cartridges) if (c == cartridge) return g.name;
            return null;
        }
    }

    /// <summary>The ammo pouch on the body: the mag it would hand out now, and the mags it handed out.</summary>
    public class InventoryAmmoReceiver : MonoBehaviour
    {
        public MagazineData _selectedMagazineData;
        public CartridgeData _selectedCartridgeData;
        public Il2CppReferenceArray<AudioClip> grabClips;
        public Transform validateTarget;
        public readonly List<Magazine> magazines = new();
        public void RegisterMagazine(Magazine mag) { if (mag != null && !magazines.Contains(mag)) magazines.Add(mag); }
        public void UnregisterMagazine(Magazine mag) { magazines.Remove(mag); }
    }

    public class Socket : MonoBehaviour
    {
        /// <summary>How far a plug travels from the socket's mouth to its end.</summary>
        public float endDistance = 0.1f;
        public Transform endTransform;
        public Plug LockedPlug;
        public InteractableHost host;
        public Il2CppSystem.Collections.Generic.HashSet<Plug> _hoveredPlugs = new();
        public Il2CppSystem.Collections.Generic.List<Plug> _plugStays = new();

        /// <summary>A plug came into reach: it is hovered until it is locked or leaves.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPlugEnter(Plug plug)
        {
            if (plug == null) return;
            _hoveredPlugs.Add(plug);
            if (!_plugStays.Contains(plug)) _plugStays.Add(plug);
            plug._lastSocket = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPlugExit(Plug plug)
        {
            if (plug == null) return;
            _hoveredPlugs.Remove(plug);
            _plugStays.Remove(plug);
            if (LockedPlug == plug) LockedPlug = null;
        }

        /// <summary>The plug reached the end: it is locked in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPlugLocked(Plug plug)
        {
            LockedPlug = plug;
            _hoveredPlugs.Remove(plug);
        }
    }

    /// <summary>A gun's mag well.</summary>
    public class AmmoSocket : Socket
    {
        public Gun gun;
        public Grip proxyGrip;
        public float influenceRadius = 0.05f;
        public bool despawnOnInsert;
        public string platform;
        public bool _isMagazineInserted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal override void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawn() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlugEnter(Plug plug)
        {
            base.OnPlugEnter(plug);
            // A new mag at a loaded well swaps: the loaded one is let go and the new one taken in.
            if (LockedPlug is AlignPlug old && old != plug && plug is AlignPlug mag)
            {
                old.EjectPlug();
                mag.ForceInSocket(this);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlugExit(Plug plug)
        {
            bool was = LockedPlug == plug && plug != null;
            base.OnPlugExit(plug);
            if (was) _isMagazineInserted = false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlugLocked(Plug plug)
        {
            base.OnPlugLocked(plug);
            _isMagazineInserted = plug != null;
            var mag = (plug as AmmoPlug)?.magazine;
            if (gun != null && mag != null) gun.MagazineState = mag.magazineState;
            // A mag that locks in leaves the hands that held it.
            if (mag != null)
                foreach (var g in mag.GetComponentsInChildren<Grip>(true))
                    while (g.GetHand() is Hand h) g.ForceDetach(h);
        }

        /// <summary>The eject button: the locked mag is let go. A mag held by its mag grip first goes
        /// through the exit transition, the hand riding out with it; the host's frame ends it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectMagazine()
        {
            if (LockedPlug is not AlignPlug p) return;
            if (proxyGrip != null && proxyGrip.GetHand() != null) p._isExitTransition = true;
            else p.EjectPlug();
        }
    }

    public class Plug : MonoBehaviour
    {
        public InteractableHost host;
        public Socket _lastSocket;
    }

    /// <summary>A plug that slides into its socket along the socket's axis.</summary>
    public class AlignPlug : Plug
    {
        public Grip proxyGrip;
        public bool _isEnterTransition, _isExitTransition, _isLocked, _isStageTwoAnimation;

        /// <summary>The plug enters the socket and starts its way in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InsertPlug(Socket socket)
        {
            if (socket == null) return;
            _lastSocket = socket;
            _isEnterTransition = true;
            _isExitTransition = false;
            // The socket holds the plug from the start of its way in.
            socket.LockedPlug = this;
        }

        /// <summary>The plug is put straight into its locked place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceInSocket(Socket socket)
        {
            if (socket == null) return;
            InsertPlug(socket);
            var end = socket.endTransform != null ? socket.endTransform : socket.transform;
            var body = host != null ? host.transform : transform;
            body.rotation = end.rotation * Quaternion.Inverse(Quaternion.Inverse(body.rotation) * transform.rotation);
            body.position += end.position - transform.position;
            _isEnterTransition = false;
            _isLocked = true;
            socket.OnPlugLocked(this);
            if (this is AmmoPlug a) a.OnPlugInsertComplete();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProxyGrab(Hand hand)
        {
            // The pull-out: the mag leaves the socket and is handed from the mag grip to the hand.
            var grip = (_lastSocket as AmmoSocket)?.proxyGrip;
            EjectPlug();
            grip?.ForceDetach(hand);
            (this as AmmoPlug)?.magazine?.grip?.OnGrabConfirm(hand, true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProxyRelease(Hand hand) { if (proxyGrip != null) proxyGrip.ForceDetach(hand); }

        /// <summary>Lets go of the socket: unlocked and on its way out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectPlug()
        {
            var s = _lastSocket;
            _isLocked = false;
            _isEnterTransition = false;
            _isExitTransition = false;
            if (s != null) s.OnPlugExit(this);
        }
    }

    public class AmmoPlug : AlignPlug
    {
        public Magazine magazine;
        public bool inserted;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlugInsertComplete() { inserted = true; }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class CartridgeData : Object { public string platform; }
    public class MagazineData : Object
    {
        public string platform;
        public int rounds;
        public Spawnable spawnable;
    }
    public class AmmoGroup : Object { public Il2CppReferenceArray<CartridgeData> cartridges; }

    /// <summary>What can be spawned: here a maker the host gives it.</summary>
    public class Spawnable : Il2CppObjectBase { public System.Func<GameObject> make; }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppObjectBase { public string ID; }
    public class SpawnableCrate : Object
    {
        public string Title;
        public Barcode Barcode;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    using Il2CppCysharp.Threading.Tasks;
    using Il2CppSLZ.Marrow.Warehouse;

    /// <summary>A pooled object: the crate it came from.</summary>
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
        public void Despawn() { gameObject.SetActive(false); }
    }

    /// <summary>Spawns a spawnable at a pose; the result is ready at once.</summary>
    public static class AssetSpawner
    {
        static readonly HashSet<Spawnable> _registered = new();
        public static void Register(Spawnable spawnable) { if (spawnable != null) _registered.Add(spawnable); }
        public static UniTask<Poolee> SpawnAsync(Spawnable spawnable, Vector3 position, Quaternion rotation,
            Il2CppSystem.Nullable<Vector3> scale, Transform parent, bool ignorePolicy, Il2CppSystem.Nullable<int> groupId,
            Il2CppSystem.Action spawnCallback, Il2CppSystem.Action despawnCallback, Il2CppSystem.Action fail)
        {
            var task = new UniTask<Poolee>();
            if (spawnable?.make == null || !_registered.Contains(spawnable)) { task.SetResult(null); return task; }
            var go = spawnable.make();
            go.transform.SetParent(parent);
            go.transform.position = position;
            go.transform.rotation = rotation;
            var p = go.GetComponent<Poolee>() ?? go.AddComponent<Poolee>();
            task.SetResult(p);
            return task;
        }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    using UnityEngine.Audio;

    /// <summary>Impact sounds of an object.</summary>
    public class ImpactSFX : MonoBehaviour { public Il2CppReferenceArray<AudioClip> impactSoft, impactHard; }

    /// <summary>Plays one-shot sounds in the world; here each play is recorded.</summary>
    public static class Audio3dManager
    {
        public static AudioMixerGroup softInteraction = new AudioMixerGroup(), hardInteraction = new AudioMixerGroup();
        public static readonly List<(AudioClip clip, Vector3 at, float volume)> played = new();
        public static void PlayAtPoint(Il2CppReferenceArray<AudioClip> clips, Vector3 position, AudioMixerGroup mixerGroup, float volume,
            float pitch, Il2CppSystem.Nullable<float> pitchRange, Il2CppSystem.Nullable<float> spatialBlend, Il2CppSystem.Nullable<float> minDistance)
        {
            if (clips == null || clips.Length == 0) return;
            played.Add((clips[0], position, volume));
        }
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    /// <summary>A position and rotation.</summary>
    public class SimpleTransform : Il2CppObjectBase
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }
}

// Namespaces the mod names in its usings; nothing of theirs is used.
namespace Il2CppSLZ.Marrow.Interaction { internal static class Namespace { } }
namespace Il2CppSLZ.Marrow.Input { internal static class Namespace { } }
namespace Il2CppSLZ.Interaction { internal static class Namespace { } }
