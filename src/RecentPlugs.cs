/*
 * Remembers up to four ids and when each was last seen. Saw returns false for an id seen again
 * within half a second, and Forget or Clear empty the slots.
 */
namespace MagSlide;

internal sealed class RecentPlugs
{
    private const int Slots = 4;
    private const float Gap = 0.5f;
    private readonly int[] _ids = new int[Slots];
    private readonly float[] _at = new float[Slots];

    internal bool Saw(int id, float now)
    {
        // Zero marks an empty slot, so it is never stored and always counts as new.
        if (id == 0) return true;
        int free = -1, oldest = 0;
        for (int i = 0; i < Slots; i++)
        {
            if (_ids[i] == id) { bool fresh = now - _at[i] > Gap; _at[i] = now; return fresh; }
            if (_ids[i] == 0 && free < 0) free = i;
            if (_at[i] < _at[oldest]) oldest = i;
        }
        int use = free >= 0 ? free : oldest; _ids[use] = id; _at[use] = now; return true;
    }

    internal void Forget(int id)
    {
        for (int i = 0; i < Slots; i++) if (_ids[i] == id) { _ids[i] = 0; _at[i] = 0f; }
    }

    internal void Clear()
    {
        for (int i = 0; i < Slots; i++) { _ids[i] = 0; _at[i] = 0f; }
    }
}
