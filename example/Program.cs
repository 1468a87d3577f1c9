// The start: loads the mod as MelonLoader does and plays one short session on stand-in objects.
using BoneLib;
using BoneLib.BoneMenu;

Host.Load();
Host.BuildScene();
// The mod's own trace setting, so the log shows each step it takes.
MagSlide.Prefs.Trace.Value = true;
Hooking.RaiseLevelLoaded(new LevelInfo { title = "Example" });
for (int i = 0; i < 10; i++) Host.Frame();

// Mag Hand Stays Still on, from the Hand On Mag page.
var page = Page.Root.Find<Page>("Mag Slide");
var still = page.Find<Page>("Hand On Mag").Find<BoolElement>("Mag Hand Stays Still");
if (!still.Value) still.Toggle();

// The gun in the right hand; the left hand takes a mag, carries it under the well, lines it up
// and pushes it in along the well axis.
Host.Grab(Host.Right, Host.Gun.triggerGrip);
var mag = Host.Mags[0];
Host.PushIn(Host.Left, mag);
for (int i = 0; i < 20; i++) Host.Frame();
MelonLoader.MelonLogger.Output($"[host] mag seated: {mag.isMagazineInserted}");

// The loading hand stayed on the mag; it lets go, then grabs the seated mag back into the hold.
Host.LetGo(Host.Left);
for (int i = 0; i < 30; i++) Host.Frame();
Host.Grab(Host.Left, mag.grip);
for (int i = 0; i < 10; i++) Host.Frame();

// Eject it and pull it back out.
Host.Socket.EjectMagazine();
if (Host.Left.m_CurrentAttachedGO == null) Host.Grab(Host.Left, mag.grip);
Host.PullOut(Host.Left, mag, 40);
for (int i = 0; i < 10; i++) Host.Frame();
MelonLoader.MelonLogger.Output($"[host] mag seated after pulling: {mag.isMagazineInserted}");

// Loaded Mag Stays In: with the mag seated again, a second one brought slowly is turned away;
// slammed in, it swaps.
Host.LetGo(Host.Left);
Host.PushIn(Host.Left, mag);
Host.LetGo(Host.Left);
Host.BringTo(Host.Left, Host.Mags[1], 40);
MelonLoader.MelonLogger.Output($"[host] brought slowly: first seated {mag.isMagazineInserted}, second {Host.Mags[1].isMagazineInserted}");
Host.BringTo(Host.Left, Host.Mags[1], 2);
MelonLoader.MelonLogger.Output($"[host] slammed: first seated {mag.isMagazineInserted}, second {Host.Mags[1].isMagazineInserted}");

// Hold Two Mags: the seated mag ejected, the left hand takes one mag and touches it to another,
// which is palmed; it loads the first and, as the hand comes away from the gun, the spare is
// handed into its grip.
Host.LetGo(Host.Left);
Host.Socket.EjectMagazine();
Host.Mags[0].transform.position = new UnityEngine.Vector3(-0.3f, 1f, 0.4f);
Host.Mags[2].transform.position = new UnityEngine.Vector3(-0.3f, 1f, 0.8f);
mag.transform.rotation = Host.Mags[2].transform.rotation = UnityEngine.Quaternion.identity;
for (int i = 0; i < 30; i++) Host.Frame();
Host.Left.transform.position = mag.grip.targetTransform.position;
Host.Grab(Host.Left, mag.grip);
Host.Carry(Host.Left, mag.GetComponent<UnityEngine.Rigidbody>(), Host.Mags[2].transform.position + new UnityEngine.Vector3(0, 0, 0.04f), 20);
for (int i = 0; i < 20; i++) Host.Frame();
Host.PushIn(Host.Left, mag);
for (int i = 0; i < 20; i++) { Host.Left.transform.position += new UnityEngine.Vector3(0, -0.01f, 0); Host.Frame(); }
for (int i = 0; i < 100; i++) Host.Frame();
MelonLoader.MelonLogger.Output($"[host] palmed and handed off: left hand holds {Host.Left.m_CurrentAttachedGO?.name}");
// Fingers Hold Spare and Clack When Mags Meet: the fingers on the spare, and the knocks heard.
MelonLoader.MelonLogger.Output($"[host] last palm: {MagSlide.Palms.LastReport().Replace("\n", "; ")}; mags clacked {Il2CppSLZ.Marrow.Audio.Audio3dManager.played.Count} time(s)");

// A mag let go part way up the rail: the loading hand gets its collisions back while the mag rides.
Host.LetGo(Host.Left);
Host.Socket.EjectMagazine();
for (int i = 0; i < 30; i++) Host.Frame();
var third = Host.Mags[1];
Host.BringTo(Host.Left, third, 20);
Host.Carry(Host.Left, third.GetComponent<UnityEngine.Rigidbody>(), third.transform.position - Host.Socket.transform.right * 0.03f, 5);
MelonLoader.MelonLogger.Output($"[host] on the rail, held: hand collisions {Host.Left.rb.detectCollisions}");
Host.LetGo(Host.Left);
for (int i = 0; i < 20; i++) Host.Frame();
MelonLoader.MelonLogger.Output($"[host] let go on the rail: railed {MagSlide.Rails.IsRailed(third.magazinePlug)}, hand collisions {Host.Left.rb.detectCollisions}");

// Switch Mag Slide off and on again from its menu page.
var toggle = page?.Find<BoolElement>("Mag Slide");
toggle?.Toggle();
for (int i = 0; i < 5; i++) Host.Frame();
toggle?.Toggle();
for (int i = 0; i < 5; i++) Host.Frame();

// Reset Settings from Advanced > Tools: it asks first, and the player says yes.
page.Find<Page>("Advanced").Find<Page>("Tools").Find<FunctionElement>("Reset Settings").Press();
BoneLib.BoneMenu.Menu.Answer(true);

// The next level: the mod reports, clears what it knew of this one and finds the gun again.
Hooking.RaiseLevelLoaded(new LevelInfo { title = "Next level" });
for (int i = 0; i < 5; i++) Host.Frame();

Host.Mod.OnDeinitializeMelon();
