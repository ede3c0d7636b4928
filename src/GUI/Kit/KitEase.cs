using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A cubic-bezier easing, per CSS-transition semantics (implicit 0,0 and 1,1
/// endpoints).
/// </summary>
public readonly struct KitEase
{
    private readonly float _x1, _y1, _x2, _y2;
    public KitEase(float x1, float y1, float x2, float y2)
    { _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2; }

    /// <summary>Maps linear 0..1 time to eased 0..1 progress.</summary>
    public float Eval(float t)
    {
        // Inputs outside 0..1 clamp to the endpoints without solving.
        if (t <= 0f) return 0f;
        if (t >= 1f) return 1f;
        // Solve bezier-x(s) = t by Newton, falling back to bisection.
        float s = t;
        for (int i = 0; i < 6; i++)
        {
            float fs = Bezier(s, _x1, _x2) - t;
            if (Mathf.Abs(fs) < 1e-5f) return Bezier(s, _y1, _y2);
            float d = Slope(s, _x1, _x2);
            // A near-flat slope would make the Newton step blow up, so the solver switches to
            // bisection.
            if (Mathf.Abs(d) < 1e-6f) break;
            s -= fs / d;
        }
        // Bisection relies on x(s) rising over 0..1, which holds when x1 and x2 lie in 0..1. After
        // 24 halvings the bracket is about 6e-8 wide.
        float lo = 0f, hi = 1f; s = t;
        for (int i = 0; i < 24; i++)
        {
            float x = Bezier(s, _x1, _x2);
            if (Mathf.Abs(x - t) < 1e-5f) break;
            if (x < t) lo = s; else hi = s;
            s = (lo + hi) * 0.5f;
        }
        return Bezier(s, _y1, _y2);
    }

    private static float Bezier(float s, float p1, float p2)
    {
        float u = 1f - s;
        // This is the Bernstein form with P0 = 0 and P3 = 1, which is why the endpoint terms drop
        // out.
        return 3f * u * u * s * p1 + 3f * u * s * s * p2 + s * s * s;
    }

    private static float Slope(float s, float p1, float p2)
    {
        float u = 1f - s;
        // This is the derivative of Bezier with respect to s, used as the Newton step's slope.
        return 3f * u * u * p1 + 6f * u * s * (p2 - p1) + 3f * s * s * (1f - p2);
    }

    /// <summary>Soft start, gentle settle.</summary>
    public static readonly KitEase Soft   = new(0.33f, 0f, 0.2f, 1f);
    /// <summary>Fast first stroke, no perceptible settle.</summary>
    public static readonly KitEase Out    = new(0.2f, 0.8f, 0.2f, 1f);
    /// <summary>Linear.</summary>
    public static readonly KitEase Linear = new(0f, 0f, 1f, 1f);
    /// <summary>Slow rise, slow fall.</summary>
    public static readonly KitEase InOut  = new(0.42f, 0f, 0.58f, 1f);
}
