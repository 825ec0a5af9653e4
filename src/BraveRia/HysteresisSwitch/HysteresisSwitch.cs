using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BraveRia.HysteresisSwitch;

/// <summary>
/// Hysteresis switch.
/// </summary>
/// <typeparam name="T">Type of input value</typeparam>
public class HysteresisSwitch<T> where T:IComparable<T>
{
    /// <summary>
    /// Internal counter of position in range.
    /// </summary>
    protected int counter = -1;

    /// <summary>
    /// Current range.
    /// </summary>
    protected int currentRange = -1;

    /// <summary>
    /// Number of values for which a new range won't be set.
    /// </summary>
    protected int lag = 5;

    /// <summary>
    /// Ranges boundaries.
    /// </summary>
    protected IReadOnlyList<T> boundaries = new T[1];  

    /// <summary>
    /// Balues of range boundaries. Must be in ascending order.
    /// </summary>
    public IReadOnlyList<T> Boundaries
    {
        get
        {
            return this.boundaries;
        }
        set
        {
            int count;
            // Rejects null, empty and any pair of equal or descending neighbours. A new list takes
            // effect on the next TestValue without resetting the current range.
            if (value == null || (count=value.Count) == 0)
                throw new ArgumentException("Can't be null or empty.", nameof(Boundaries));
            for (int i=1; i<count; i++)
            {
                if (value[i].CompareTo(value[i-1]) <= 0)
                    throw new ArgumentException("Values must be in ascending order.", nameof(Boundaries));
            }
            this.boundaries = value;
        }
    }

    /// <summary>
    /// Number of values for which a new range won't be set.
    /// </summary>
    public int Lag
    {
        get
        {
            return this.lag;
        }
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(Lag));
            this.lag = value;
        }  
    }

    /// <summary>
    /// Current range.
    /// </summary>
    public int CurrentRange
    {
        get => currentRange;
        protected set => currentRange = value;
    }

    /// <summary>
    /// Calculates absolute value.
    /// </summary>
    /// <param name="v">Value</param>
    /// <returns>Absolute value of v</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected static int Abs(int v)
    {
        if (v < 0)
            return -v;
        return v;
    }

    /// <summary>
    /// Tests new value.
    /// </summary>
    /// <param name="val">New value.</param>
    /// <param name="changed"><see langword="true"/> if current range has been changed.</param>
    /// <returns>Current range.</returns>
    public int TestValue(T val, out bool changed)
    {
        int range = 0;
        // The range is the number of boundaries the value is at or above. With boundaries {10,
        // 20}, 5 gives 0, 10 gives 1 and 25 gives 2, so ranges run from 0 to Count.
        for (int i = this.boundaries.Count - 1; i >= 0; i--) 
        { 
            if (val.CompareTo(boundaries[i]) >= 0)
            {
                range = i + 1;
                break;
            }
        }
        if (range != this.currentRange)
        {
            // Right after construction or Reset the counter is -1, so the first value switches at
            // once. Otherwise a different range must be seen lag times in a row. A jump of more
            // than one range needs only lag / 2 readings (integer division, so lag 5 needs 3).
            // With lag 0 every change is immediate.
            changed = this.counter < 0 || (++this.counter >= this.lag 
                || (Abs(range - this.currentRange) > 1 && this.counter >= this.lag / 2));
            if (changed)
            {
                this.currentRange = range;
                this.counter = 0;
            }
        }
        else
        {
            // Any value back in the current range restarts the count. The readings outside it need
            // not agree on the same range.
            this.counter = 0;
            changed = false;
        }
        return this.currentRange;
    }

    /// <summary>
    /// Tests new value.
    /// </summary>
    /// <param name="val">New value.</param>
    /// <param name="range">Current range.</param>
    /// <returns><see langword="true"/> if current range has been changed, <see langword="false"/> otherwise. This is equivalent to comparison of <paramref name="range"/> after the call with <paramref name="range"/> before the call.</returns>
    public bool TestValue(T val, out int range)
    {
        bool changed;
        range = TestValue(val, out changed);
        return changed;
    }

    /// <summary>
    /// Resets <see cref="counter"/> and <see cref="CurrentRange"/>.
    /// </summary>
    public void Reset()
    {
        // After this the next TestValue adopts its range immediately, as on a new instance.
        this.currentRange = -1;
        this.counter = -1;
    }
}
