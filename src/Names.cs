/*
 * Returns the name of the component's topmost transform, or "?" if reading it throws.
 */
using UnityEngine;

namespace MagSlide;

internal static class Names
{
    internal static string Of(Component c) { try { return c.transform.root.name; } catch { return "?"; } }
}
