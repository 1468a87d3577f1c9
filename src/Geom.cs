/*
 * Works out, for one Well, the insertion rail of its ammo socket: an axis stored in the socket's
 * local space, a travel length, whether the mag seats at the socket itself, and a mouth offset and
 * shift that place the rail's base. Ensure is the entry point: it trusts the stored geometry
 * between timed checks of the socket's root and scale, and calls Derive when the geometry is
 * missing or stale. Derive finds the gun's rigidbody and hands guns with an internal magazine to
 * DerivePort. For other guns it reads endTransform, endDistance and any locked plug, and falls
 * back to the gun body's centre of mass when nothing else gives the direction. A direction still
 * unsettled is later fixed from a mag's shape by CheckSignWithMag and AlignWithMag, and
 * VerifyWithSeated corrects the seat mode, direction and travel from a real seat. BaseW, AxisW,
 * RailPoint, Where, Axial and PoseAt rebuild world-space values from the live socket transform on
 * every call.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace MagSlide;

/// <summary>
/// Figures out where the gun's tube is and how to drive a mag along it.
///
/// Everything this file settles is filled in once, from the gun as it sits: the tube
/// direction, its length and which way is in. Drawing and keeping go through
/// AxisW / RailPoint / Where, which rebuild the same numbers every call, so when the
/// gun is scaled the rail scales with it.
/// </summary>
internal static class Geom
{
    /// <summary>
    /// Lengths are world metres. An endTransform span counts only between MinLen and MaxLen, and a
    /// measured depth replaces the derived travel only when the two differ by more than
    /// MeasureTolerance (3 mm).
    /// </summary>
    const float MinLen = 0.01f, MaxLen = 0.4f, MeasureTolerance = 0.003f;
    /// <summary>
    /// An endTransform direction within 5 degrees of +X, or beyond 175 degrees from it, keeps the
    /// socket's X axis instead of its own direction.
    /// </summary>
    const float AxisAgreeDeg = 5f;        // between endTransform and +/-X
    /// <summary>
    /// Seconds between checks of the socket's root and scale in Ensure.
    /// </summary>
    const float RootCheckInterval = 0.25f;

    // Travel bounds for a loading port's end marker, and the fallback travel.
    const float PortLenDefault = 0.04f;
    /// <summary>
    /// DerivePort accepts a marker travel only between these bounds, and clamps a guessed travel
    /// into them.
    /// </summary>
    const float PortLenMin = 0.015f, PortLenMax = 0.15f;

    /// <summary>
    /// Scale is the mean of the absolute lossyScale components, so (2, 1, 0.5) gives 1.1667. A read
    /// failure gives 0, which Ensure treats as having no scale to compare against.
    /// </summary>
    static float ScaleOf(Transform t)
    {
        try
        {
            Vector3 s = t.lossyScale;
            return (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
        }
        catch { return 0f; }
    }

    /// <summary>Re-derives the geometry when the socket has been moved or resized out
    /// from under it, so nothing is read from a gun that is not there any more. The
    /// root and scale are checked at most every RootCheckInterval seconds.</summary>
    internal static bool Ensure(Well w)
    {
        // During a Rails tick, the tick's own clock is used, so every check made in that tick sees
        // the same time.
        float now = Rails.InTick ? Rails.Now : Time.unscaledTime;
        // The fast path needs all three: geometry, the gun body and the socket.
        if (w.HasGeom && w.GunRb != null && w.Socket != null)
        {
            if (w.ShellPort && w.Rail == null)
                w.RailLen = Prefs.ShellDepthM;    // follow the shell depth setting while no rail is running
            // Between root checks the stored geometry is returned as valid without touching the
            // socket.
            if (now < w.NextRootCheck) return true;
            w.NextRootCheck = now + RootCheckInterval;
            int root = 0;
            // An unreadable root gives id 0, which counts as a change unless the stored id is also
            // 0.
            try { root = w.Socket.transform.root.GetInstanceID(); } catch { }
            if (root == w.RootId)
            {
                float s = ScaleOf(w.Socket.transform);
                // The tolerance is 2 percent: a GeomScale of 1.00 accepts a current scale of 1.015
                // but re-reads the rail at 1.03. A stored scale of 0 means the scale was
                // unreadable, and no comparison is made.
                if (w.GeomScale <= 0 || Mathf.Abs(s - w.GeomScale) <= 0.02f * w.GeomScale)
                    return true;
                // a running rail keeps the geometry it started with
                if (w.Rail != null) return true;
                if (L.Tracing) L.T($"GEOM     '{Names.Of(w.Socket)}' was resized ({w.GeomScale:F2} -> {s:F2}): reading its rail again");
                w.HasGeom = false;       // read the rail again
                w.NextGeomTry = 0f;      // and retry now, not after the ordinary half-second
            }
            else
            {
                // A different root means the socket is now under another hierarchy, so a running
                // rail is released before the geometry is dropped.
                if (w.Rail != null) Rails.Release(w, "gun re-parented", 0.6f);
                w.HasGeom = false;   // the socket has moved: read it again
            }
        }
        // Returning false tells callers there is no usable geometry this frame. Derive is
        // attempted only once the retry time has passed.
        if (now < w.NextGeomTry) return false;
        // The next retry time is set before Derive runs, so a Derive that keeps failing is not
        // repeated every frame.
        w.NextGeomTry = now + (w.RigRefused ? 0.15f : 0.5f);
        return Derive(w);
    }

    /// <summary>
    /// The gun's rigidbody: the host's first, then the gun's own or its parents',
    /// then the socket's parents'. A body that belongs to a rig is refused (null).
    /// </summary>
    private static Rigidbody ResolveGunBody(Well w, AmmoSocket s)
    {
        // Each lookup is wrapped on its own, so an exception in one lets the search fall through
        // to the next source.
        Rigidbody rb = null;
        try
        {
            Gun gun = s.gun;
            if (gun != null)
            {
                try
                {
                    InteractableHost host = gun.host;
                    if (host != null)
                        rb = host.Rb;
                }
                catch { }
                if (rb == null)
                {
                    try { rb = gun.GetComponent<Rigidbody>(); } catch { }
                }
                if (rb == null)
                {
                    try { rb = gun.GetComponentInParent<Rigidbody>(); } catch { }
                }
            }
            if (rb == null)
                rb = s.GetComponentInParent<Rigidbody>();
        }
        catch { }
        if (rb == null) return null;
        // A refused body sets RigRefused. Derive uses that flag to choose its failure message, and
        // Ensure uses it to time the next retry.
        if (IsRigBody(rb))
        {
            // logged once per root, not on every read
            int root = 0;
            try { root = s.transform.root.GetInstanceID(); } catch { }
            // RigRefusedRoot records the root already logged, so each new root logs once.
            // Accepting a body resets it to 0, so a later refusal logs again.
            if (w != null && w.RigRefusedRoot != root)
            {
                w.RigRefusedRoot = root;
                L.T($"GEOM     '{Names.Of(s)}' gun body belongs to a rig, refusing to rail (holstered?)");
            }
            if (w != null) w.RigRefused = true;
            return null;
        }
        if (w != null) { w.RigRefusedRoot = 0; w.RigRefused = false; }
        return rb;
    }

    /// <summary>
    /// True for a rigidbody that sits under a rig, or one that is missing or
    /// cannot be read.
    /// </summary>
    internal static bool IsRigBody(Rigidbody rb)
    {
        try
        {
            // A null or unreadable body counts as a rig body, so callers refuse it rather than
            // rail against it.
            if (rb == null) return true;
            return rb.GetComponentInParent<RigManager>() != null;
        }
        catch { return true; }
    }

    /// <summary>
    /// Clearing HasGeom lets Ensure retry after its throttle. The false result lets Derive hand it
    /// straight back as its own result.
    /// </summary>
    static bool Fail(Well w, string why)
    {
        w.HasGeom = false;
        w.GeomSource = "none";
        if (w.LastFailWhy != why)
        {
            w.LastFailWhy = why;     // explain a new failure once, not every half second
            L.T($"GEOM     '{Names.Of(w.Socket)}' no rail: {why}");
        }
        return false;
    }

    /// <summary>Typical insertion: from where the mag rests on the gun, to seated.</summary>
    static float DefaultLen(Well w) => Wells.IsPistol(w) ? 0.10f : 0.045f;

    /// <summary>A socket that despawns what it takes, or a gun whose default magazine
    /// holds one or two rounds, takes single rounds.</summary>
    private static bool TakesSingleRounds(Il2CppSLZ.Marrow.AmmoSocket s)
    {
        // Each test is guarded on its own, so a failed despawnOnInsert read still lets the
        // magazine test run.
        try { if (s.despawnOnInsert) return true; } catch { }
        try
        {
            Il2CppSLZ.Marrow.Gun gun = s.gun;
            Il2CppSLZ.Marrow.Data.MagazineData d = gun == null ? null : gun.defaultMagazine;
            // Only a default magazine of exactly 1 or 2 rounds qualifies. A magazine of 0 rounds,
            // or of 3 or more, does not.
            if (d != null && d.rounds >= 1 && d.rounds <= 2) return true;
        }
        catch { }
        return false;
    }

    /// <summary>A gun with an internal magazine is loaded through a port.</summary>
    private static bool IsShellPort(Il2CppSLZ.Marrow.AmmoSocket s)
    {
        try
        {
            Il2CppSLZ.Marrow.Gun gun = s.gun;
            // Any non-null internal magazine makes Derive take the port path.
            return gun != null && gun.internalMagazine != null;
        }
        catch { return false; }
    }

    /// <summary>The travel of a loading port's slide: the shell depth setting.</summary>
    private static float PortRail(Transform st) => Prefs.ShellDepthM;

    /// <summary>
    /// Derives a loading port: the axis and travel from the end marker, and, when the
    /// gun's fire point lines up with the marker, the barrel's direction as the axis
    /// with the marker's sideways offset as the mouth shift.
    /// </summary>
    private static bool DerivePort(Well w, Il2CppSLZ.Marrow.AmmoSocket s, Transform st, Rigidbody gunRb)
    {
        // The axis starts as the socket's local +X. An along value of 0 means no travel has been
        // found yet.
        Vector3 axis = Vector3.right;
        float along = 0f;
        string src = "loading port";
        bool endSeen = false;

        // The end marker's distance along the socket's X is the insertion travel.
        try
        {
            Transform marker = s.endTransform;
            if (marker != null)
            {
                // The marker's offset is projected on the socket's world X. A marker at -0.05
                // along X flips the axis to -X and gives a travel of 0.05.
                Vector3 d = marker.position - st.position;
                Vector3 ax = st.TransformDirection(Vector3.right);
                float al = Vector3.Dot(d, ax.normalized);
                if (al < 0f) { axis = Vector3.left; al = -al; src += " flipped"; }
                if (al >= PortLenMin && al <= PortLenMax)
                {
                    along = al;
                    src += ", travel from the end marker";
                }
                // A marker longer than PortLenMax still settles the direction even though its
                // length is not used as the travel.
                endSeen = al >= PortLenMin;
            }
        }
        catch { }
        if (along <= 0f)     // no marker of usable length
        {
            float guess = 0f;
            try { guess = s.endDistance; } catch { }
            // The travel never goes below PortLenDefault before clamping. An endDistance of 0.02
            // gives 0.04, 0.3 gives 0.15, and an unreadable value of 0 gives 0.04.
            along = Mathf.Clamp(Mathf.Max(guess, PortLenDefault), PortLenMin, PortLenMax);
            src += ", travel guessed";
        }

        Vector3 vert = Vector3.zero;   // sideways shift of the mouth off the socket
        float vertLen = 0f;

        try
        {
            Gun g = s.gun;
            Transform ft = g == null ? null : g.firePointTransform;
            Transform east = s.endTransform;        // the well's own marker: the base of its bore
            if (ft != null && east != null)
            {
                // The fire point's forward direction stands for the barrel. The marker's offset is
                // split into a part along the barrel and a part across it.
                Vector3 f = ft.forward; Vector3 fwd = f.normalized;
                Vector3 sd = east.position - st.position;
                float axial = Vector3.Dot(sd, fwd);
                // Reversing the barrel direction keeps the axial part positive, so the axis always
                // points from the socket toward the marker.
                if (axial < 0f) { fwd = -fwd; axial = -axial; }
                Vector3 rej = sd - fwd * axial;
                // Accepted only when the along-barrel travel is in range and the marker lies less
                // than 6 cm off the barrel line. A match overrides the axis and travel taken from
                // the marker alone.
                if (axial >= PortLenMin && axial <= PortLenMax && rej.magnitude < 0.06f)
                {
                    // Converting to socket-local space keeps the axis following the socket when
                    // the gun turns or moves.
                    f = st.InverseTransformDirection(fwd);
                    axis = f.normalized;     // the bore direction along the barrel
                    along = axial;           // the mouth-to-marker travel
                    float off = rej.magnitude;
                    // An offset of 0.5 mm or less stores no shift, so vert stays zero and vertLen
                    // stays 0.
                    if (off > 0.0005f)
                    {
                        f = st.InverseTransformDirection(rej / off);
                        vert = f.normalized;       // toward the line through the end marker
                        vertLen = off;
                    }
                    else off = 0f;
                    endSeen = true;
                    src = $"loading port, level along the barrel, raised {off * 1000f:F0} mm to the end marker";
                }
            }
        }
        catch { }

        // The root id and scale are the snapshot that Ensure compares against later.
        try { w.RootId = st.root.GetInstanceID(); } catch { w.RootId = 0; }
        w.GeomScale = ScaleOf(st);
        w.GunRb = gunRb;
        w.AxisSL = axis;
        w.MouthShiftDirSL = vert;
        w.MouthShiftLen = vertLen;
        // The measured travel is kept in PortTravel. RailLen instead takes the shell depth
        // setting, which Ensure keeps refreshing while no rail is running.
        w.PortTravel = along;
        w.RailLen = PortRail(st);
        w.SeatAtSocket = false;
        w.MouthOffset = 0f;
        w.SignChecked = endSeen;   // the end marker settled the direction; no mag needed
        w.GeomSource = src;
        // A port counts as checked straight away, because VerifyWithSeated never runs for ports.
        w.GeomChecked = true;
        w.HasGeom = true;
        w.LastFailWhy = null;
        L.T($"GEOM     '{Names.Of(s)}' len={along:F4} axisSL=({axis.x:F2},{axis.y:F2},{axis.z:F2}) src={src} " +
            $"[shell port: {(Prefs.ShellSlideOn ? "shells slide in" : "Shell Sliding off, tight native catch")}]");
        return true;
    }

    /// <summary>
    /// Which way the mag's plug points, seen from the mag's centre of mass, with the
    /// mag turned to `rot`: +1 along axisW, -1 against it, 0 when it is unclear.
    /// </summary>
    internal static float InwardSign(Magazine mag, AmmoPlug plug, Quaternion rot, Vector3 axisW)
    {
        try
        {
            if (mag == null || plug == null) return 0f;
            Transform mt = mag.transform;
            Rigidbody mrb = mag.GetComponent<Rigidbody>();
            // The offset from the centre of mass (or from the mag's pivot when it has no body) to
            // the plug is expressed in the mag's local frame. It is then turned by rot, so the
            // answer reflects the pose the mag would take, not the pose it has now.
            Vector3 mCom = mrb != null ? mrb.worldCenterOfMass : mt.position;
            Vector3 toPlug = plug.transform.position - mCom;
            toPlug = rot * (Quaternion.Inverse(mt.rotation) * toPlug);
            float len = toPlug.magnitude;
            // A plug closer than 1 cm to the centre gives no usable direction.
            if (len < MinLen) return 0f;
            float cos = Vector3.Dot(toPlug, axisW) / len;
            // A cosine threshold of 0.3 means within about 72.5 degrees of the axis or its
            // reverse. A cosine of 0.2 returns 0.
            if (cos > 0.3f) return 1f;
            if (cos < -0.3f) return -1f;
        }
        catch { }
        return 0f;
    }

    /// <summary>
    /// Reads which way is in off the first mag offered, posed at the seat, while
    /// nothing else has settled it.
    /// </summary>
    internal static void CheckSignWithMag(Well w, AmmoPlug plug)
    {
        // Runs only until the direction is settled, and only when the geometry exists.
        if (w.SignChecked || !w.HasGeom) return;
        try
        {
            Magazine mag = plug.magazine;
            Quaternion rot;
            // SeatRotation gives the mag's rotation with its plug on the seat, so the read matches
            // the mag's seated pose.
            if (mag == null || !SeatRotation(w, plug, out rot)) return;
            if (AlignWithMag(w, mag, plug, rot, "the first mag offered"))
                w.SignChecked = true;        // an ambiguous shape is left for the next one
        }
        catch { }
    }

    /// <summary>
    /// Returns true when the axis is confirmed, flipped or snapped to a socket axis. Returns false
    /// when the plug offset is under 1 cm, when no socket axis lies within about 45 degrees of the
    /// read, or when something throws.
    /// </summary>
    internal static bool AlignWithMag(Well w, Magazine mag, AmmoPlug plug, Quaternion seatRot, string from)
    {
        try
        {
            Transform mt = mag.transform;
            Rigidbody mrb = mag.GetComponent<Rigidbody>();
            Vector3 mCom = mrb != null ? mrb.worldCenterOfMass : mt.position;
            // where this mag's own plug is, measured from its own CoM, with the mag
            // turned to the seat rotation
            Vector3 plugOff = plug.transform.position - mCom;
            Vector3 inSlide = seatRot * (Quaternion.Inverse(mt.rotation) * plugOff);
            float l = inSlide.magnitude;
            if (l < MinLen) return false;
            inSlide /= l;
            Vector3 axisW = AxisW(w);
            float s = Vector3.Dot(inSlide, axisW);
            // A dot of 0.5 or more means the mag's read is within 60 degrees of the current axis.
            if (s >= 0.5f) return true;      // already agreed
            if (s <= -0.5f)                  // the axis is right, the direction is not
            {
                w.AxisSL = -w.AxisSL;
                w.GeomSource += " flipped by the mag's shape";
                L.T($"GEOM     '{Names.Of(w.Socket)}' direction flipped: {from} says in is the other way");
                return true;
            }
            // across the axis: take the nearest of the six socket axes to the mag's read
            Vector3 nearest = w.Socket.transform.InverseTransformDirection(inSlide).normalized;
            Vector3 best = Vector3.right;
            float bestDot = -2f;
            foreach (var a in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                float d = Vector3.Dot(a, nearest);
                if (d > bestDot) { bestDot = d; best = a; }
            }
            // A best dot below 0.7 (about 45.6 degrees) is too far from every axis to trust, and
            // the axis is left unchanged.
            if (bestDot < 0.7f) return false;
            w.AxisSL = best;
            w.GeomSource += " axis from the mag's shape";
            L.T($"GEOM     '{Names.Of(w.Socket)}' socket +X is not the insertion axis " +
                $"({Mathf.Acos(Mathf.Clamp(Mathf.Abs(s), 0f, 1f)) * Mathf.Rad2Deg:F0} deg off); " +
                $"using ({best.x:F0},{best.y:F0},{best.z:F0}) from {from}");
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Rebuilds every field of the Well from the socket as it sits. It returns false through Fail
    /// when there is no socket or no usable gun body, or when endDistance is too long to be a rail.
    /// </summary>
    internal static bool Derive(Well w)
    {
        AmmoSocket s = w.Socket;
        if (s == null) return Fail(w, "no socket");

        Transform st;
        Rigidbody gunRb;
        try
        {
            st = s.transform;
            gunRb = ResolveGunBody(w, s);
            if (gunRb == null) return Fail(w, w.RigRefused ? "gun is on a body (holstered)" : "no gun body found");
        }
        catch { return Fail(w, "could not read the gun"); }

        w.GunRb = gunRb;
        // SingleRound and ShellPort are set before the port branch, so both kinds of socket carry
        // them.
        w.SingleRound = TakesSingleRounds(s);
        w.ShellPort = IsShellPort(s);

        // The gun's platform key: the default magazine's, or for a loading port the
        // socket's own when it has one.
        w.GunPlatform = null;
        try
        {
            Gun g = s.gun;
            MagazineData cd = g == null ? null : g.defaultMagazine;
            // A non-empty platform on a loading port's socket overrides the default magazine's
            // platform.
            if (cd != null) w.GunPlatform = cd.platform;
            if (w.ShellPort)
            {
                string pk = s.platform;
                if (!string.IsNullOrEmpty(pk)) w.GunPlatform = pk;
            }
        }
        catch { }

        if (w.ShellPort) return DerivePort(w, s, st, gunRb);

        // The insertion axis defaults to the socket's +X; the endTransform's offset
        // gives the length, and the axis when it lies clearly off +/-X.
        Vector3 axis = Vector3.right;
        float len = 0f;
        string src = null;
        bool endSeen = false;
        bool seatAt = false;

        float dist = 0f;
        // An unreadable endDistance stays 0. Since that is below MinLen, it leads to the
        // seat-at-socket case.
        try { dist = s.endDistance; } catch { }

        try
        {
            Transform et = s.endTransform;
            if (et != null)
            {
                Vector3 d = et.position - st.position;
                float m = d.magnitude;
                // Only a marker between 1 cm and 40 cm from the socket gives a span.
                if (m >= MinLen && m <= MaxLen)
                {
                    Vector3 sa = st.InverseTransformDirection(d / m).normalized;
                    float ang = Vector3.Angle(sa, axis);
                    // An angle strictly between 5 and 175 degrees takes the marker's own direction
                    // as the axis. Otherwise +X is kept and flipped when the marker lies behind
                    // it. A marker 0.06 m along -X has an angle of 180, so the axis becomes -X and
                    // the length 0.06.
                    if (ang > AxisAgreeDeg && ang < 175f) { axis = sa; src = "endTransform axis"; }
                    else { if (ang >= 90f) axis = -axis; src = "socket +X"; }
                    // The length is the marker offset projected on the chosen axis, not its full
                    // distance.
                    len = Mathf.Abs(Vector3.Dot(d, st.TransformDirection(axis).normalized));
                    endSeen = true;
                }
                else if (m < MinLen)
                {
                    // the marker sits on the socket: the mag seats at the socket
                    seatAt = true;
                }
                // else a marker too far away to be a span: ignored
            }
        }
        catch { }

        if (src == null)
        {
            // With no span read, either the marker sat on the socket or endDistance is under 1 cm.
            // In that case the travel is endDistance when it is between 2 and 20 cm, and
            // DefaultLen otherwise.
            if (seatAt || dist < MinLen)
            {
                // the seated state is the socket itself
                seatAt = true;
                len = dist >= 0.02f && dist <= 0.2f ? dist : DefaultLen(w);
                src = "seat at socket";
            }
            else
            {
                // An endDistance between MinLen and MaxLen is used directly as the travel.
                // Anything longer fails the derivation.
                if (dist > MaxLen) return Fail(w, $"endDistance {dist:F3} is not a rail");
                len = dist;
                src = "endDistance";
            }
        }

        // A plug locked in the socket shows where a mag really seats.
        bool seatChecked = false;
        try
        {
            Plug lp = s.LockedPlug;
            if (lp != null)
            {
                Vector3 ax = st.TransformDirection(axis).normalized;
                // Depth is the locked plug's signed distance along the current world axis.
                float depth = Vector3.Dot(lp.transform.position - st.position, ax);
                AmmoPlug capPlug = null;
                Magazine capMag = null;
                try
                {
                    capPlug = lp.TryCast<AmmoPlug>();
                    capMag = capPlug == null ? null : capPlug.magazine;
                }
                catch { }
                // A magazine that reports itself inserted gives a trustworthy depth. A plug that
                // is only locked may be part-way in.
                bool capHeld = capMag != null && capMag.isMagazineInserted;
                // A plug within 1 cm of the socket means the mag seats at the socket. The
                // direction then comes from the mag's shape in its current rotation.
                if (Mathf.Abs(depth) < MinLen)
                {
                    if (!seatAt)
                    {
                        // the plug sits at the socket: it seats there
                        seatAt = true;
                        if (len < 0.02f || len > 0.2f) len = DefaultLen(w);
                        src = "seat at socket (seen)";
                    }
                    float ls0 = InwardSign(capMag, capPlug, capMag != null ? capMag.transform.rotation : Quaternion.identity, ax);
                    if (ls0 < 0f) { axis = -axis; src += " flipped"; }
                    if (ls0 != 0f) endSeen = true;
                    // Only a held mag with a clear shape reading marks the geometry as checked.
                    if (capHeld) seatChecked = ls0 != 0;
                }
                else if (!seatAt)
                {
                    // the locked plug's distance along the axis is the travel
                    if (depth < 0f) { axis = -axis; depth = -depth; src += " flipped"; }
                    endSeen = true;
                    if (capHeld)
                    {
                        // A held mag's depth replaces the travel when it lies in range and differs
                        // from the current travel by more than 3 mm.
                        if (depth >= MinLen && depth <= MaxLen && Mathf.Abs(depth - len) > MeasureTolerance)
                        {
                            len = depth;         // from the seated mag
                            src += " measured";
                        }
                        seatChecked = true;      // the travel measure settled it
                    }
                    else src += " (mid-insert, length not measured)";
                }
                else
                {
                    // seats at the socket but the plug is away from it: the mag's
                    // shape settles the direction
                    float ls = InwardSign(capMag, capPlug, capMag != null ? capMag.transform.rotation : Quaternion.identity, ax);
                    if (ls < 0f) { axis = -axis; src += " flipped"; }
                    if (ls != 0f) endSeen = true;
                }
            }
        }
        catch { }
        // Both ends of the rail are compared with the gun body's centre of mass, and the axis
        // flips only on a clear margin.
        if (!endSeen)
        {
            // nothing settled the direction: take the one toward the gun body's
            // centre of mass when it is clearly closer
            try
            {
                Vector3 ax0 = st.TransformDirection(axis).normalized;
                Vector3 com = gunRb.worldCenterOfMass;
                if (!seatAt)
                {
                    // Here the rail runs from the socket to +len. The axis flips when the -len
                    // point is under 80 percent of the +len point's distance from the centre of
                    // mass.
                    float dEnd = (st.position + ax0 * len - com).magnitude;
                    if ((st.position - ax0 * len - com).magnitude < dEnd * 0.8f) { axis = -axis; src += " com-flipped"; }
                }
                else
                {
                    // When seated at the socket, the rail runs from -len to the socket. The axis
                    // flips when the +len point is more than 1.25 times as far from the centre of
                    // mass as the -len point, so the mouth ends up on the farther side.
                    float dEnd = (st.position - ax0 * len - com).magnitude;
                    if ((st.position + ax0 * len - com).magnitude > dEnd * 1.25f) { axis = -axis; src += " com-flipped"; }
                }
            }
            catch { }
        }

        try { w.RootId = st.root.GetInstanceID(); } catch { w.RootId = 0; }
        w.GeomScale = ScaleOf(st);
        w.GunRb = gunRb;
        w.AxisSL = axis.normalized;
        w.RailLen = len;
        w.SeatAtSocket = seatAt;
        // For a seat at the socket, the base moves len behind it, so RailPoint(len) lands on the
        // socket. With len 0.1 the base is at -0.1 along the axis, and t = 0.1 gives the socket.
        w.MouthOffset = seatAt ? -len : 0f;
        w.SignChecked = endSeen;
        w.GeomSource = src;
        // GeomChecked is true only when a held, locked plug confirmed the geometry above.
        w.GeomChecked = seatChecked;
        w.HasGeom = true;
        w.LastFailWhy = null;
        L.T($"GEOM     '{Names.Of(s)}' len={len:F4} axisSL=({axis.x:F3},{axis.y:F3},{axis.z:F3}) src={src}" +
            (seatAt ? " [seats at the socket]" : "") +
            (w.SingleRound ? " [single rounds: tight native catch]" : ""));
        return true;
    }

    /// <summary>
    /// Called whenever a real seat is noticed. Checks the derived rail against where
    /// the seated plug really is, and corrects the seat mode, direction and travel.
    /// </summary>
    internal static void VerifyWithSeated(Well w, AmmoPlug plug)
    {
        try
        {
            if (w.ShellPort) return;    // the shells slide, there is no seated mag to verify against
            // Ensure may re-derive the geometry first. Its false result, or a missing plug or
            // socket, ends the check.
            if (!Ensure(w) || plug == null || w.Socket == null) return;
            Vector3 axisW = AxisW(w);
            Vector3 sp = w.Socket.transform.position;
            Vector3 pp = plug.transform.position;
            // s is the seated plug's signed distance from the socket along the current axis.
            float s = Vector3.Dot(pp - sp, axisW);

            if (Mathf.Abs(s) < MinLen)
            {
                // seated at the socket: the direction comes from the mag's own shape
                if (!w.SeatAtSocket)
                {
                    w.SeatAtSocket = true;
                    if (w.RailLen < 0.02f || w.RailLen > 0.2f) w.RailLen = DefaultLen(w);
                    w.GeomSource += " -> seats at the socket";
                    L.T($"GEOM     '{Names.Of(w.Socket)}' seats at the socket: rail rebuilt outward from it");
                }
                Magazine mag = plug.magazine;
                if (mag != null && AlignWithMag(w, mag, plug, mag.transform.rotation, "a real seat"))
                    w.SignChecked = true;
                axisW = AxisW(w);                // just corrected
                s = Vector3.Dot(pp - sp, axisW);
                // This offset puts RailPoint(RailLen) exactly at the seated plug. A plug at s =
                // 0.004 with RailLen 0.1 gives a MouthOffset of -0.096.
                w.MouthOffset = s - w.RailLen;
                w.GeomChecked = true;
                return;
            }

            if (w.SeatAtSocket)
            {
                w.SeatAtSocket = false;
                w.MouthOffset = 0f;
                w.GeomSource += " -> seats away from the socket";
            }
            // sa measures the seat from the rail's base rather than from the socket.
            float sa = s - w.MouthOffset;
            // A seat 1 to 40 cm on the negative side is read as an axis pointing the wrong way.
            if (sa < 0f && -sa >= MinLen && -sa <= MaxLen)
            {
                // seated on the other side: the axis points the wrong way
                w.AxisSL = -w.AxisSL;
                sa = -sa;
                w.GeomSource += " flipped";
                L.T($"GEOM     '{Names.Of(w.Socket)}' axis flipped from a real seat");
            }
            // The real seat's depth replaces RailLen only when it lies in range and differs by
            // more than 3 mm.
            if (sa >= MinLen && sa <= MaxLen && Mathf.Abs(sa - w.RailLen) > MeasureTolerance)
            {
                // the real seat's depth replaces the derived travel
                L.T($"GEOM     '{Names.Of(w.Socket)}' travel {w.RailLen:F4} -> {sa:F4} from a real seat");
                w.RailLen = sa;
                w.GeomSource += " measured";
            }
            w.SignChecked = true;
            w.GeomChecked = true;
        }
        catch { }
    }

    /// <summary>Everything below works from the socket as it is now, nothing cached,
    /// so a resize mid-insert never aims the slide at the wrong place.</summary>
    internal static Vector3 BaseW(Well w)
    {
        try
        {
            // Returns the zero vector when the socket cannot be read.
            Vector3 b = w.Socket.transform.position;
            // The mouth offset is applied along the current world axis, so it scales and turns
            // with the socket.
            if (w.MouthOffset != 0f) b += AxisW(w) * w.MouthOffset;
            // the mouth shift follows the socket's own local direction
            if (w.MouthShiftLen != 0f)
            {
                Vector3 b0 = b;
                Vector3 d = w.Socket.transform.TransformDirection(w.MouthShiftDirSL);
                b = b0 + d.normalized * w.MouthShiftLen;
            }
            return b;
        }
        catch { return Vector3.zero; }
    }

    internal static Vector3 AxisW(Well w)
    {
        try
        {
            // Returns world up when the socket cannot be read.
            Vector3 a = w.Socket.transform.TransformDirection(w.AxisSL);
            return a.normalized;
        }
        catch { return Vector3.up; }
    }

    /// <summary>
    /// t is in metres from the base. For a magazine, t = 0 is the mouth and t = RailLen is the
    /// seat.
    /// </summary>
    internal static Vector3 RailPoint(Well w, float t) => BaseW(w) + AxisW(w) * t;

    /// <summary>Axial position (along the slide, from its base) and the lateral miss from
    /// the slide line, both in world metres.</summary>
    internal static void Where(Well w, Vector3 plugW, out float axial, out float lateral)
    {
        // With an axis of (1, 0, 0) and a relative position of (0.05, 0.003, 0.004), the axial
        // position is 0.05 and the lateral miss is 0.005.
        Vector3 axis = AxisW(w);
        Vector3 rel = plugW - BaseW(w);
        axial = Vector3.Dot(rel, axis);
        lateral = (rel - axis * axial).magnitude;
    }

    /// <summary>
    /// The result is signed: a negative value means the plug is still outside the mouth.
    /// </summary>
    internal static float Axial(Well w, Vector3 plugW) =>
        Vector3.Dot(plugW - BaseW(w), AxisW(w));

    /// <summary>
    /// The mag's pose at slide position `t`. The rotation is what makes the plug the
    /// thing that sits on the rail: aim it at the socket and, at full travel, it lands
    /// exactly on the seat. The position then rotates the mag's own plug-to-mag vector
    /// the same way, so the plug stays centred on the line as things turn.
    /// </summary>
    internal static bool PoseAt(Well w, AmmoPlug plug, float t, out Vector3 magPosW, out Quaternion magRotW)
    {
        magPosW = Vector3.zero;
        magRotW = Quaternion.identity;
        try
        {
            Magazine mag = plug.magazine;
            if (mag == null || w.Socket == null || w.GunRb == null) return false;
            Transform st = w.Socket.transform, mt = mag.transform, pt = plug.transform;
            // Returns false when the plug has no magazine, or the Well has no socket or gun body.
            if (w.ShellPort)
            {
                // a shell is turned from where it is so its plug's +X lies along the axis
                Vector3 pw = pt.TransformDirection(Vector3.right);
                Vector3 axis = AxisW(w);
                if (pw.sqrMagnitude < 1e-6f) return false;
                magRotW = Quaternion.FromToRotation(pw.normalized, axis) * mt.rotation;
            }
            else
            {
                // offset is the plug's rotation relative to the mag. The mag's rotation is chosen
                // so that the plug's rotation equals the socket's.
                Quaternion offset = Quaternion.Inverse(mt.rotation) * pt.rotation;
                magRotW = st.rotation * Quaternion.Inverse(offset);
            }
            // delta is the turn from the mag's current rotation to the target one. Applying it to
            // the plug-to-mag vector and adding the rail point keeps the plug exactly on the line.
            Quaternion delta = magRotW * Quaternion.Inverse(mt.rotation);
            magPosW = RailPoint(w, t) + delta * (mt.position - pt.position);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Rotation a mag must have while standing on the slide at its full depth,
    /// with its plug sitting exactly on the seat.</summary>
    internal static bool SeatRotation(Well w, AmmoPlug plug, out Quaternion rotW)
    {
        Vector3 p;
        // The pose at t = RailLen is computed and its position discarded. For a loading port,
        // RailLen is the shell depth setting.
        return PoseAt(w, plug, w.RailLen, out p, out rotW);
    }
}
