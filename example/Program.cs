// The start: loads the mod as MelonLoader does and plays one short session on stand-in objects.
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;

Host.Load();
Host.BuildScene();
// The mod's own trace setting, so the log shows each step it takes.
MagSlide.Prefs.Trace.Value = true;
Hooking.RaiseLevelLoaded(new LevelInfo { title = "Example" });
for (int i = 0; i < 10; i++) Host.Frame();

// The gun in the right hand, a mag in the left.
Host.Grab(Host.Right, Host.Gun.triggerGrip);
var mag = Host.Mags[0];
Host.Left.transform.position = mag.grip.targetTransform.position;
Host.Grab(Host.Left, mag.grip);
var magRb = mag.GetComponent<Rigidbody>();

// Carry the mag under the well, line it up, and push it in along the well axis.
Transform well = Host.Socket.transform;
Vector3 axisIn = -well.right;
Vector3 plugOff = mag.magazinePlug.transform.position - mag.transform.position;
Host.Carry(Host.Left, magRb, well.position - axisIn * 0.1f - plugOff, 30);
mag.transform.rotation = well.rotation;
plugOff = mag.magazinePlug.transform.position - mag.transform.position;
Host.Carry(Host.Left, magRb, well.position + axisIn * 0.08f - plugOff, 15);
for (int i = 0; i < 20; i++) Host.Frame();
MelonLoader.MelonLogger.Output($"[host] mag seated: {mag.isMagazineInserted}");

// Pull it back out.
Host.Socket.EjectMagazine();
Host.Carry(Host.Left, magRb, well.position - axisIn * 0.2f, 40);
for (int i = 0; i < 10; i++) Host.Frame();
MelonLoader.MelonLogger.Output($"[host] mag seated after pulling: {mag.isMagazineInserted}");

// Switch Mag Slide off and on again from its menu page.
var page = Page.Root.Find<Page>("Mag Slide");
var toggle = page?.Find<BoolElement>("Mag Slide");
toggle?.Toggle();
for (int i = 0; i < 5; i++) Host.Frame();
toggle?.Toggle();
for (int i = 0; i < 5; i++) Host.Frame();

Host.Mod.OnDeinitializeMelon();
