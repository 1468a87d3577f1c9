namespace MagSlide;

// Log levels. Messages and warnings always show in the console; Trace only shows when tracing
// is on in the preferences.
internal static class L
{
    internal static MelonLoader.MelonLogger.Instance I;
    internal static bool Tracing;

    internal static void M(string s)
    {
        try { I.Msg(s); } catch { }
    }

    internal static void W(string s)
    {
        try { I.Warning(s); } catch { }
    }

    internal static void Refresh()
    {
        try
        {
            Tracing = Prefs.Trace != null && Prefs.Trace.Value;
        }
        catch
        {
            Tracing = false;
        }
    }

    internal static void T(string s)
    {
        if (Tracing) M("[trace] " + s);
    }
}
