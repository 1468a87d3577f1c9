/*
 * Sorts the gun a mag belongs to into a GunKind, along with a name and a reason for the log.
 * Classify and OfWell first look for a gun: the one in the other hand, the one in the socket a mag
 * last left, or the one in a well's socket. They sort that gun with OfGun and fall back to OfMag
 * on the mag alone when there is no gun or its kind stays Unknown. OfGun tries the gun's name,
 * then its default mag's platform, then FromData on slot, ammo group, round count and fire mode.
 * It caches each verdict by the gun's native pointer. Every name test goes through ByName, which
 * splits text into lowercase words plus adjacent-word joints and checks the word lists in a fixed
 * priority.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace MagSlide;

// Works out what kind of gun the loaded mag goes into: by its name first, then its mag type,
// then its ammo, sling slot, round count, fire mode and mag shape.
// Roles: shotguns, LMGs, sniper bolt guns, battle rifles, ARs, AKs, SMGs, pistols.
internal static class GunTypes
{
    /// <summary>
    /// The verdict cache is keyed by the gun's native pointer and holds Unknown verdicts as well.
    /// It is emptied when it is past 128 entries and a new gun arrives, so at most 129 entries stay
    /// in it.
    /// </summary>
    private static readonly Dictionary<nint, Verdict> _guns = new Dictionary<nint, Verdict>();
    /// <summary>
    /// Every list is matched against whole words and joints, never against substrings, so "mg" only
    /// hits a name that contains mg as a word of its own.
    /// </summary>
    private static readonly string[] ShotgunWords =
    {
        "shotgun", "aa12", "spas", "spas12", "m1014", "benelli", "mossberg", "ksg", "usas", "usas12", "saiga12",
        "vepr12", "super90", "m870", "870", "r870", "trenchgun", "jak12", "r90", "origin12", "vlk", "model680",
        "lockwood", "expedite", "bryson", "broadside", "riveter", "haymaker", "reclaimer", "sgun", "12ga", "gauge"
    };

    private static readonly string[] HeavyWords =
    {
        "lmg", "m249", "saw", "pkm", "pkp", "m60", "mg42", "mg3", "mg34", "negev", "minimi", "m240", "hamr",
        "ultimax", "rpk", "rpk74", "rpd", "bren", "lewis", "drum", "rapp", "sakin", "hcr56", "ralmg",
        "pulemyot", "holger26", "bruen", "mg82", "m91", "sa87", "dg58", "mg"
    };

    private static readonly string[] SniperWords =
    {
        "sniper", "awp", "awm", "l96", "l115", "m24", "m40", "m200", "intervention", "barrett", "m82",
        "m107", "cheytac", "msr", "r700", "trg", "trg22", "ax50", "hecate", "kar98", "kar98k", "mosin",
        "victus", "signal50", "spx80", "mcpr300", "longbow", "katt", "kattamr", "fjx", "lalyre", "mors",
        "xrk", "bolt"
    };

    // Before ArWords, so a BCM MK17 is a battle rifle instead of an AR platform.
    private static readonly string[] BattleWords =
    {
        "fal", "fnfal", "g3", "g3a3", "hk417", "sr25", "ar10", "mk17", "scarh", "m14", "m1a", "ebr", "m110",
        "svd", "dragunov", "g28", "garand", "l1a1", "dmr", "battle", "marksman", "hk51", "msg90", "psg1",
        "lachmann762", "taqv", "basb", "so14", "mtz762", "sidewinder", "bas"
    };

    private static readonly string[] AkWords =
    {
        "ak", "akm", "akms", "aks", "aks74", "aks74u", "ak47", "ak74", "ak74m", "ak12", "ak15", "ak101",
        "ak103", "ak105", "kalashnikov", "krinkov", "draco", "vepr", "galil", "saiga", "zastava", "m70",
        "type56", "kastov", "kastov762", "kastov545", "kastov74u", "cr56", "amax", "aek", "vaporizer"
    };

    private static readonly string[] SmgWords =
    {
        "smg", "mp5", "mp5k", "mp5sd", "mp7", "mp7a1", "mpx", "mp9", "uzi", "microuzi", "vector", "kriss", "ump",
        "ump45", "ump9", "p90", "pp19", "bizon", "mac10", "mac11", "tec9", "scorpion", "evo", "evo3", "mp40",
        "ppsh", "ppsh41", "thompson", "sten", "pdw", "cbj", "fmg9", "lc10", "fennec", "bullfrog", "vityaz",
        "pp2000", "aug9", "veresk", "mx9", "minibak", "pdsw", "vel46", "cx9", "basp", "striker", "rival",
        "superi", "hrm9", "amr9", "wsp", "lachmannsub", "vaznev", "iso45", "iso9mm", "static"
    };

    private static readonly string[] ArWords =
    {
        "ar15", "ar", "m4", "m4a1", "m16", "m16a4", "hk416", "416", "mk18", "mcx", "scar", "scarl", "aug",
        "famas", "g36", "g36c", "tavor", "x95", "acr", "m27", "l85", "sa80", "bcm", "car15", "xm177",
        "sig516", "mk12", "spr", "hk433", "m4carbine", "556", "stanag", "pmag", "mdr", "icr", "icr1",
        "icr7", "m13", "m13b", "m13c", "taq56", "stb556", "chimera", "mcw", "holger", "holger556", "mtz556",
        "lachmann556", "fr556", "svoa", "kilo141", "grau"
    };

    private static readonly string[] PistolWords =
    {
        "pistol", "handgun", "glock", "1911", "m1911", "m9", "m9a1", "m9a3", "92fs", "beretta", "p226", "p229",
        "p250", "p320", "p365", "p30", "p2000", "usp", "usp45", "hk45", "vp9", "deagle", "eagle", "fn57",
        "fiveseven", "fnx", "fnx45", "fns", "cz75", "makarov", "tokarev", "tt33", "walther", "ppk", "p99", "pdp",
        "luger", "revolver", "magnum", "python", "sp2022", "staccato", "hipower", "sr9", "taurus", "kimber", "xdm",
        "g17", "g18", "g19", "g26", "g27", "g34", "g45", "renetti", "x12", "x13", "p890", "50gs", "basilisk",
        "cor45", "tyr", "daemon", "grizzly", "winmag"
    };

    /// <summary>
    /// Scratch buffers are shared by ByName, Has and Words, and each ByName call overwrites what
    /// the last call left in them.
    /// </summary>
    private static readonly List<string> _words = new List<string>(8);
    private static readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(64);

    /// <summary>
    /// Drops every cached verdict, so each gun is sorted afresh on its next lookup.
    /// </summary>
    internal static void Clear() => _guns.Clear();

    // Works out the kind from the gun in the other hand, the gun the second or first mag last
    // came out of, or else the first mag alone. gunName and how describe the gun for the log.
    internal static GunKind Classify(Hand hand, Magazine main, Magazine spare, float len, float depth, float thick,
        out string gunName, out string how)
    {
        gunName = null;
        Gun gun = null;
        string source = null;
        // A failure while reading the other hand is swallowed, and the search moves on to the
        // mags' last guns.
        try
        {
            gun = OtherHandGun(hand);
            if (gun != null) source = "the gun in your other hand";
        }
        catch
        {
        }

        if (gun == null)
        {
            gun = LastGun(spare);
            if (gun != null) source = "the gun the second mag came out of";
        }

        if (gun == null)
        {
            gun = LastGun(main);
            if (gun != null) source = "the gun the first mag was last in";
        }

        if (gun != null)
        {
            Verdict g;
            try
            {
                g = OfGun(gun, len, depth, thick);
            }
            catch
            {
                g = new Verdict { Kind = GunKind.Unknown, Name = "?", How = "?" };
            }

            // An Unknown verdict, including the one built after an exception, still falls through
            // to sorting by the mag.
            if (g.Kind != GunKind.Unknown)
            {
                gunName = g.Name;
                how = $"{source} ({g.Name}), {g.How}";
                return g.Kind;
            }
        }

        // main may be null here: NameOf then gives null, the state read throws and is caught, the
        // group comes back null, and sorting ends on the mag shape from len, depth and thick.
        return OfMag(main, len, depth, thick, out how);
    }

    // Same sort for a well: the gun in its socket first, then the mag.
    internal static GunKind OfWell(Well w, Magazine mag, out string gunName, out string how)
    {
        gunName = null;
        how = "?";
        Palms.MagSize(mag, out var len, out var depth, out var thick);
        Gun gun = null;
        try
        {
            // A missing socket, or any failure while reading it, leaves gun null.
            gun = w.Socket == null ? null : w.Socket.gun;
        }
        catch
        {
        }

        if (gun != null)
        {
            Verdict g;
            try
            {
                g = OfGun(gun, len, depth, thick);
            }
            catch
            {
                g = new Verdict { Kind = GunKind.Unknown, Name = "?", How = "?" };
            }

            if (g.Kind != GunKind.Unknown)
            {
                gunName = g.Name;
                how = g.Name + ", " + g.How;
                return g.Kind;
            }
        }

        // Unlike Classify, a null mag ends the search with Unknown and leaves how as "?".
        if (mag == null) return GunKind.Unknown;
        return OfMag(mag, len, depth, thick, out how);
    }

    // The gun a mag goes with, in order: the gun it last came out of, the gun in the other
    // hand, the gun the other mag last came out of.
    internal static Gun GunFor(Hand hand, Magazine mag, Magazine other)
    {
        // The order differs from Classify: this mag's own last gun wins over the gun in the other
        // hand.
        Gun g = LastGun(mag);
        if (g == null)
            try
            {
                g = OtherHandGun(hand);
            }
            catch
            {
            }

        if (g == null) g = LastGun(other);
        return g;
    }

    // The gun held in the hand opposite this one, if any.
    private static Gun OtherHandGun(Hand hand)
    {
        if (hand == null) return null;
        Hand other = null;
        var lh = Player.LeftHand;
        var rh = Player.RightHand;
        // Hands are matched by native pointer, not by wrapper object. A hand that is neither
        // player hand finds no other hand and gives null.
        if (lh != null && lh.Pointer == hand.Pointer) other = rh;
        else if (rh != null && rh.Pointer == hand.Pointer) other = lh;
        var go = other == null ? null : other.m_CurrentAttachedGO;
        if (go == null) return null;
        // The Gun may sit on a parent of the attached object, so the search walks up the
        // hierarchy.
        return go.GetComponentInParent<Gun>();
    }

    private static Gun LastGun(Magazine mag)
    {
        try
        {
            var p = mag == null ? null : mag.magazinePlug;
            var last = p == null ? null : p._lastSocket;
            // The plug's last socket counts only when it casts to an AmmoSocket. An inactive gun,
            // or any exception on the way, gives null.
            var sock = last == null ? null : last.TryCast<AmmoSocket>();
            var g = sock == null ? null : sock.gun;
            if (g == null || !g.gameObject.activeInHierarchy) return null;
            return g;
        }
        catch
        {
            return null;
        }
    }

    private static Verdict OfGun(Gun gun, float len, float depth, float thick)
    {
        var key = gun.Pointer;
        // A cache hit returns this gun's first verdict, whatever mag sizes are passed now.
        if (_guns.TryGetValue(key, out var g)) return g;
        // On a miss, g starts as a default Verdict, and each later stage overwrites both Kind and
        // How.
        g.Name = NameOf(gun);
        g.Kind = ByName(g.Name);
        g.How = "by its name";
        MagazineData mag = null;
        try
        {
            mag = gun.defaultMagazine;
        }
        catch
        {
        }

        if (g.Kind == GunKind.Unknown)
        {
            string mname = null;
            try
            {
                mname = mag == null ? null : mag.platform;
            }
            catch
            {
            }

            g.Kind = ByName(mname);
            g.How = "by its magazine type";
        }

        if (g.Kind == GunKind.Unknown)
        {
            int sidearm = -1;
            try
            {
                var wslot = gun.weaponSlot;
                // The low bit of the slot type sets sidearm to 1, otherwise 0. A value of -1 means
                // there is no slot or the read failed, and FromData treats it as not known.
                if (wslot != null)
                    sidearm = ((int)wslot.slotType & 1) != 0 ? 1 : 0;
            }
            catch
            {
            }

            string group = null;
            try
            {
                group = GroupOf(gun.defaultCartridge);
            }
            catch
            {
            }

            // A count of -1 stands for unknown, and FromData's round-count tests only accept
            // positive counts, so -1 skips them.
            int rounds = -1;
            try
            {
                if (mag != null) rounds = mag.rounds;
            }
            catch
            {
            }

            int mode = -1;
            try
            {
                mode = (int)gun.fireMode;
            }
            catch
            {
            }

            g.Kind = FromData(sidearm, group, rounds, mode, len, depth, thick, out var how);
            g.How = how;
        }

        if (_guns.Count > 128) _guns.Clear();
        _guns[key] = g;
        return g;
    }

    // Sorts by the mag alone: its name, then the platform on its data, then the ammo group
    // and the round count.
    private static GunKind OfMag(Magazine mag, float len, float depth, float thick, out string how)
    {
        var nm = NameOf(mag);
        var k = ByName(nm);
        if (k != GunKind.Unknown)
        {
            how = "the mag name (" + nm + ")";
            return k;
        }

        MagazineData data = null;
        CartridgeData cart = null;
        try
        {
            var s = mag.magazineState;
            data = s == null ? null : s.magazineData;
            cart = s == null ? null : s.cartridgeData;
        }
        catch
        {
        }

        string platform = null;
        try
        {
            platform = data == null ? null : data.platform;
        }
        catch
        {
        }

        k = ByName(platform);
        if (k != GunKind.Unknown)
        {
            how = "the mag type (" + platform + ")";
            return k;
        }

        var rounds = -1;
        try
        {
            if (data != null) rounds = data.rounds;
        }
        catch
        {
        }

        string group = null;
        try
        {
            group = GroupOf(cart);
        }
        catch
        {
        }

        // A bare mag has no slot and no fire mode, so -1 is passed for both, and light ammo then
        // splits on mag length alone.
        k = FromData(-1, group, rounds, -1, len, depth, thick, out how);
        how = "the mags alone, " + how;
        return k;
    }

    // Sorts a gun by what the game says about it: its sling slot, the ammo group of its
    // cartridge, its round count and its fire mode. Mag size marks a drum and breaks the ties
    // when the data says little.
    private static GunKind FromData(int sidearm, string group, int rounds, int mode, float len, float depth,
        float thick, out string how)
    {
        // The drum test comes before the ammo tests: a mag at least 0.05 thick and 0.07 deep is
        // Heavy, whatever it fires.
        if (thick >= 0.05f && depth >= 0.07f)
        {
            how = "it takes a drum";
            return GunKind.Heavy;
        }

        if (group == "light")
        {
            how = "it takes light ammo";
            if (sidearm == 1) return GunKind.Pistol;
            // Example: light ammo on a gun that is not a sidearm with a mag 0.20 long gives SMG.
            // With a mag 0.12 long it is SMG only if the mode is 2, otherwise Pistol.
            if (sidearm == 0) return mode == 2 || len > 0.15f ? GunKind.SMG : GunKind.Pistol;
            return len > 0.15f ? GunKind.SMG : GunKind.Pistol;
        }

        if (group == "medium")
        {
            how = "it takes medium ammo";
            if (sidearm == 1)
            {
                how += " and holsters at the hip";
                return GunKind.Pistol;
            }

            // Example with medium ammo: 30 rounds with len 0.20 and depth 0.11 gives AK, since
            // 0.11 >= 0.10, while depth 0.06 gives AR. 20 rounds with thick 0.03 gives
            // BattleRifle. Unknown rounds (-1) skip both count tests.
            if (rounds > 50) return GunKind.Heavy;
            if (rounds > 0 && rounds <= 25 && thick >= 0.027f) return GunKind.BattleRifle;
            return depth >= 0.5f * len ? GunKind.AK : GunKind.AR;
        }

        if (group == "heavy")
        {
            how = "it takes heavy ammo";
            if (sidearm == 1) return GunKind.Pistol;
            // Heavy ammo splits on fire mode alone: 0 gives Sniper, and any other value, including
            // -1 for unknown, gives Shotgun.
            return mode == 0 ? GunKind.Sniper : GunKind.Shotgun;
        }

        how = "by the mag shape";
        // Example: 0.12 long and 0.04 deep is Pistol, and 0.20 long and 0.04 deep is SMG. A mag
        // 0.18 long, 0.06 deep and 0.03 thick is AR, because its length passes 0.17.
        if (len <= 0.15f && depth <= 0.05f) return GunKind.Pistol;
        if (depth <= 0.05f) return GunKind.SMG;
        if (depth >= 0.5f * len) return GunKind.AK;
        if (thick >= 0.027f && len <= 0.17f) return GunKind.BattleRifle;
        return GunKind.AR;
    }

    // The ammo group of a cartridge: from the inventory's groups first, then from the name of
    // the group the inventory reports for it.
    private static string GroupOf(CartridgeData c)
    {
        if (c == null) return null;
        var inv = AmmoInventory.Instance;
        if (inv != null)
        {
            // Membership is tested in the order light, medium, heavy, so a cartridge listed in two
            // groups takes the first.
            if (InGroup(inv.lightAmmoGroup, c)) return "light";
            if (InGroup(inv.mediumAmmoGroup, c)) return "medium";
            if (InGroup(inv.heavyAmmoGroup, c)) return "heavy";
            string g = null;
            try
            {
                g = inv.GetGroupByCartridge(c);
            }
            catch
            {
            }

            // As a last step the reported group name is searched for the three words. No
            // inventory, or no match, gives null, which FromData sends on to the shape tests.
            if (!string.IsNullOrEmpty(g))
            {
                g = g.ToLowerInvariant();
                if (g.Contains("light")) return "light";
                if (g.Contains("medium")) return "medium";
                if (g.Contains("heavy")) return "heavy";
            }
        }

        return null;
    }

    private static bool InGroup(AmmoGroup g, CartridgeData c)
    {
        try
        {
            var arr = g == null ? null : g.cartridges;
            if (arr == null) return false;
            for (var i = 0; i < arr.Length; i++)
            {
                var x = arr[i];
                // Entries are compared by native pointer. A null entry is skipped, and any failure
                // reads as not in the group.
                if (x != null && x.Pointer == c.Pointer) return true;
            }
        }
        catch
        {
        }

        return false;
    }

    // The crate title first, then the pooled object's name, then the GameObject's name.
    internal static string NameOf(Component c)
    {
        if (c == null) return null;
        try
        {
            var pl = c.GetComponentInParent<Poolee>();
            if (pl != null)
            {
                try
                {
                    var cr = pl.SpawnableCrate;
                    // An empty title, or a failure while reading the crate, falls back to the
                    // Poolee's name. Any other exception yields null, which ByName sorts as
                    // Unknown.
                    var t = cr == null ? null : Builtins.StripTags(cr.Title);
                    if (!string.IsNullOrEmpty(t)) return t;
                }
                catch
                {
                }

                return Builtins.CleanName(pl.name);
            }

            return Builtins.CleanName(c.gameObject.name);
        }
        catch
        {
            return null;
        }
    }

    // Word matching, case insensitive. Also builds two-word joints, so "A K" proves to be an AK.
    internal static GunKind ByName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return GunKind.Unknown;
        Words(raw.ToLowerInvariant());
        // n is fixed at the first word count, so only adjacent original words are joined and
        // joints are never joined again. Example: "A K-47" gives a, k and 47, then ak and k47, and
        // ak hits the AK list.
        for (int n = _words.Count, i = 0; i + 1 < n; i++) _words.Add(_words[i] + _words[i + 1]);
        // The order of the tests is the priority. For example, "Saiga 12" gives the joint saiga12
        // and becomes a shotgun before the AK list's saiga is ever checked.
        if (Has(ShotgunWords)) return GunKind.Shotgun;
        // "BAS-P" splits into bas and p, and bas is a battle rifle word, so the joint basp is
        // checked first to make it an SMG.
        if (_words.Contains("basp")) return GunKind.SMG;
        if (Has(HeavyWords)) return GunKind.Heavy;
        if (Has(SniperWords)) return GunKind.Sniper;
        if (Has(BattleWords)) return GunKind.BattleRifle;
        if (Has(AkWords)) return GunKind.AK;
        if (Has(SmgWords)) return GunKind.SMG;
        if (Has(ArWords)) return GunKind.AR;
        if (Has(PistolWords)) return GunKind.Pistol;
        return GunKind.Unknown;
    }

    private static bool Has(string[] list)
    {
        for (var i = 0; i < _words.Count; i++)
        {
            var w = _words[i];
            for (var j = 0; j < list.Length; j++)
                if (w == list[j])
                    return true;
        }

        return false;
    }

    private static void Words(string s)
    {
        _words.Clear();
        _sb.Clear();
        // The loop runs one step past the end with a space as a sentinel, so the last word is
        // flushed. Any character that is neither a letter nor a digit ends a word, so "ak-47"
        // gives ak and 47.
        for (var i = 0; i <= s.Length; i++)
        {
            var c = i < s.Length ? s[i] : ' ';
            if (char.IsLetterOrDigit(c))
            {
                _sb.Append(c);
                continue;
            }

            if (_sb.Length > 0)
            {
                _words.Add(_sb.ToString());
                _sb.Clear();
            }
        }
    }

    private struct Verdict
    {
        public GunKind Kind;
        public string Name;
        public string How;
    }
}
