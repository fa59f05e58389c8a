/*
 * Throttles a screen check to once per 0.2 seconds unless invalidated, keeping the last blocked
 * result between samples.
 */
using UnityEngine;

namespace AutoMiner;

internal struct BatchScreenSample
{
    internal const float Interval = .2f;
    private float next;
    internal bool Blocked { get; private set; }
    internal bool Due(float now, bool invalidated) => invalidated || now >= next;
    internal void Set(float now, bool blocked)
    {
        Blocked = blocked;
        next = now + Interval;
    }
}
