/*
 * Reads a recorded camera path from JSON and samples it over time. Parse checks every field and
 * key and returns null with a message in problem on the first fault; only a fully checked list
 * reaches the private constructor. The constructor turns the keys into three value arrays (x, y
 * and the log of zoom) and gives each key an entry and an exit speed per axis. At finds the
 * segment around a time by binary search, blends its two keys with cubic Hermite weights and turns
 * the zoom axis back with Exp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stitchwork.Util;

// One recorded camera path, read from its file and held in memory. The file is JSON (Newtonsoft.Json):
//   stitchworkCameraPath  the format version, a whole number - a version newer than this build's is refused
//   scene                 the name of the room the path was recorded in
//   clock                 the clock the times are on: real, game or step
//   end                   how the path ends: hold or release
//   keys                  one per key, in order, the first at time 0 and the times rising:
//                         { "t", "x", "y", "zoom", "kind" } - kind is stop, pass or corner

// What the path's times are measured on.
internal enum CameraPathClock
{
    Real,
    Game,
    Step
}

// What the path does past its last key: keep holding it, or hand the camera back to the game.
internal enum CameraPathEnd
{
    Hold,
    Release
}

// How the camera behaves at a key: a stop rests on it; a pass flows through it at a speed blended from both
// sides' chords; a corner arrives and leaves each at its own side's chord.
internal enum CameraKeyKind
{
    Stop,
    Pass,
    Corner
}

// One key: when the camera is there, the point, the zoom, and the kind of key.
internal readonly struct CameraKey
{
    public readonly double T;
    public readonly double X;
    public readonly double Y;
    public readonly double Zoom;
    public readonly CameraKeyKind Kind;

    public CameraKey(double t, double x, double y, double zoom, CameraKeyKind kind)
    {
        T = t;
        X = x;
        Y = y;
        Zoom = zoom;
        Kind = kind;
    }
}

internal sealed class CameraPath
{
    public const int FormatVersion = 1;

    public string Scene { get; }
    public CameraPathClock Clock { get; }
    public CameraPathEnd End { get; }
    public IReadOnlyList<CameraKey> Keys => _keys;
    /// <summary>
    /// Parse refuses an empty key list, so _keys always has a last element here; a single-key path
    /// has Length 0.
    /// </summary>
    public double Length => _keys[_keys.Length - 1].T;
    public bool Playable => _keys.Length >= 2;

    // The path's values per axis: x, y, and log(zoom) (the zoom only ever multiplies, so it is carried in logs),
    // each with a speed in and a speed out at every key, played as Hermite segments.
    private const int Axes = 3;
    private readonly CameraKey[] _keys;
    private readonly double[][] _value = new double[Axes][];
    private readonly double[][] _speedIn = new double[Axes][];
    private readonly double[][] _speedOut = new double[Axes][];

    private CameraPath(string scene, CameraPathClock clock, CameraPathEnd end, CameraKey[] keys)
    {
        Scene = scene;
        Clock = clock;
        End = end;
        _keys = keys;
        // Every axis is handled alike; working in logs makes zoom blend geometrically, e.g. keys
        // at zoom 1 and 4 that both stop give zoom 2 at the segment's midpoint.
        for (var axis = 0; axis < Axes; axis++)
        {
            var value = new double[keys.Length];
            for (var i = 0; i < keys.Length; i++)
                value[i] = axis == 0 ? keys[i].X : axis == 1 ? keys[i].Y : Math.Log(keys[i].Zoom);
            _value[axis] = value;
            _speedIn[axis] = new double[keys.Length];
            _speedOut[axis] = new double[keys.Length];
            SetSpeeds(value, _speedIn[axis], _speedOut[axis]);
        }
    }

    // A key's speed: zero at a stop; at a corner, each side's own chord; at a pass, the weighted harmonic mean of
    // the two chords where both run the same way, and zero where the path turns on the key.
    private void SetSpeeds(double[] value, double[] speedIn, double[] speedOut)
    {
        var last = _keys.Length - 1;
        for (var i = 0; i <= last; i++)
        {
            var kind = _keys[i].Kind;
            if (kind == CameraKeyKind.Pass && (i == 0 || i == last))
                kind = CameraKeyKind.Stop; // a pass at the path's end has no second side
            // Stop keys, and passes whose two slopes differ in sign or where one slope is zero,
            // keep the zero speeds the arrays were created with.
            if (kind == CameraKeyKind.Stop)
                continue;
            // At the ends the missing side's slope is 0; for a corner on the first or last key
            // this only sets the speed on the side no segment uses.
            var slopeIn = i > 0 ? Slope(value, i - 1) : 0;
            var slopeOut = i < last ? Slope(value, i) : 0;
            if (kind == CameraKeyKind.Corner)
            {
                speedIn[i] = slopeIn;
                speedOut[i] = slopeOut;
            }
            else if (slopeIn * slopeOut > 0)
            {
                // Example: times 0, 1, 3 with values 0, 2, 3 give slopes 2 and 0.5, before 1 and
                // after 2, so weights 5 and 4 and a speed of 9 / (2.5 + 8) ≈ 0.857, between the
                // two slopes as a weighted harmonic mean of same-signed numbers always is.
                var before = _keys[i].T - _keys[i - 1].T;
                var after = _keys[i + 1].T - _keys[i].T;
                var chord = 2 * after + before;
                var word = after + 2 * before;
                speedIn[i] = speedOut[i] = (chord + word) / (chord / slopeIn + word / slopeOut);
            }
        }
    }

    /// <summary>
    /// A segment's rise per unit of time; Parse makes times strictly rise, so the divisor is never
    /// zero.
    /// </summary>
    private double Slope(double[] value, int segment) =>
        (value[segment + 1] - value[segment]) / (_keys[segment + 1].T - _keys[segment].T);

    // The camera's view at a time: a Hermite segment's position, speed in and speed out each way, scaled to a
    // segment of one unit, the zoom again expressed from its logs. Past the last key the path holds where it ended.
    public void At(double t, out double x, out double y, out double zoom)
    {
        var last = _keys.Length - 1;
        if (last == 0 || t <= 0)
        {
            View(_keys[0], out x, out y, out zoom);
            return;
        }

        // Past the end the last key is shown; from here on t lies strictly between the first and
        // last key times.
        if (t >= _keys[last].T)
        {
            View(_keys[last], out x, out y, out zoom);
            return;
        }

        var segment = SegmentAt(t);
        var span = _keys[segment + 1].T - _keys[segment].T;
        // u runs from 0 at the segment's first key to 1 at its second; a time equal to an inner
        // key's time lands at u = 0 of the segment that key starts.
        var u = (t - _keys[segment].T) / span;
        var u2 = u * u;
        var u3 = u2 * u;
        // The Hermite basis on [0, 1]; the h00 weight is folded in below, since h00 + h01 = 1
        // turns v0·h00 + v1·h01 into v0 + h01·(v1 − v0).
        var h10 = u3 - 2 * u2 + u;
        var h01 = -2 * u3 + 3 * u2;
        var h11 = u3 - u2;

        // Speeds are per unit of time, so they are multiplied by span to fit the unit segment.
        // Example: keys at times 0 and 1 with values 0 and 2, a stop then a pass of speed 0.857:
        // at u = 0.5, h01 = 0.5 and h11 = −0.125, giving 1 − 0.107 ≈ 0.893.
        double Axis(int axis) => _value[axis][segment] + h01 * (_value[axis][segment + 1] - _value[axis][segment]) +
            span * (h10 * _speedOut[axis][segment] + h11 * _speedIn[axis][segment + 1]);

        x = Axis(0);
        y = Axis(1);
        zoom = Math.Exp(Axis(2));
    }

    private static void View(CameraKey key, out double x, out double y, out double zoom)
    {
        x = key.X;
        y = key.Y;
        zoom = key.Zoom;
    }

    // the keys the camera is between at the time, by halving the span left
    private int SegmentAt(double t)
    {
        // Finds the last key at or before t among indices 0 to n−2, which is the segment's first
        // key. The upper middle (lo + hi + 1) / 2 keeps the loop moving when hi = lo + 1. Example:
        // times 0, 1, 3, 6 and t = 2 go from lo 0 to 1, then mid 2 fails and hi drops to 1, giving
        // segment 1.
        var lo = 0;
        var hi = _keys.Length - 2;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (_keys[mid].T <= t)
                lo = mid;
            else
                hi = mid - 1;
        }

        return lo;
    }

    // the path's file, as text; see the shape at the top of the file
    public static CameraPath Parse(string json, double zoomMin, double zoomMax, out string problem)
    {
        JObject data;
        try
        {
            // Text that does not parse as a JSON object makes JObject.Parse throw, and the
            // exception's message is handed back as the problem.
            data = JObject.Parse(json ?? "");
        }
        catch (JsonException error)
        {
            problem = $"the text is not a JSON object: {error.Message}";
            return null;
        }

        var version = data["stitchworkCameraPath"];
        // Only an integer token counts, so a version written as 1.0 or as a string is refused
        // here.
        if (version == null || version.Type != JTokenType.Integer)
        {
            problem = "the value 'stitchworkCameraPath' (the format version, a whole number) is not there";
            return null;
        }

        // Only a version above FormatVersion is refused; any lower whole number is read with the
        // current rules.
        if ((long)version > FormatVersion)
        {
            problem = Text($"the file has a newer format (version {(long)version}); this build reads version {FormatVersion}");
            return null;
        }

        var scene = Word(data["scene"]);
        if (string.IsNullOrEmpty(scene))
        {
            problem = "the value 'scene' (the name of the room) is not there";
            return null;
        }

        var word = Word(data["clock"]);
        var clock = word switch
        {
            "real" => CameraPathClock.Real,
            "game" => CameraPathClock.Game,
            "step" => CameraPathClock.Step,
            _ => (CameraPathClock?)null
        };

        if (clock == null)
        {
            problem = "the value 'clock' must be 'real', 'game' or 'step'";
            return null;
        }

        word = Word(data["end"]);
        var end = word switch
        {
            "hold" => CameraPathEnd.Hold,
            "release" => CameraPathEnd.Release,
            _ => (CameraPathEnd?)null
        };

        if (end == null)
        {
            problem = "the value 'end' must be 'hold' or 'release'";
            return null;
        }

        if (data["keys"] is not JArray items || items.Count == 0)
        {
            problem = "the file has no key";
            return null;
        }

        var keys = new CameraKey[items.Count];
        for (var i = 0; i < keys.Length; i++)
        {
            var name = Text($"key {i + 1}");
            if (items[i] is not JObject item)
            {
                problem = $"{name} is not an object";
                return null;
            }

            // The first missing or non-finite number stops the chain, and Number has already
            // filled problem.
            if (!Number(item, "t", name, out var t, out problem) ||
                !Number(item, "x", name, out var x, out problem) ||
                !Number(item, "y", name, out var y, out problem) ||
                !Number(item, "zoom", name, out var zoom, out problem))
            {
                return null;
            }

            word = Word(item["kind"]);
            var kind = word switch
            {
                "stop" => CameraKeyKind.Stop,
                "pass" => CameraKeyKind.Pass,
                "corner" => CameraKeyKind.Corner,
                _ => (CameraKeyKind?)null
            };

            if (kind == null)
            {
                problem = $"{name}: the value 'kind' must be 'stop', 'pass' or 'corner'";
                return null;
            }

            // These checks give the constructor and At what they rely on: a start at 0, strictly
            // rising times so no segment has zero span, and a zoom inside the given limits.
            if (i == 0 && t != 0)
            {
                problem = Text($"the first key must have the time 0 (it has {t})");
                return null;
            }

            if (i > 0 && t <= keys[i - 1].T)
            {
                problem = Text($"{name}: the times must rise from key to key ({t} comes after {keys[i - 1].T})");
                return null;
            }

            if (zoom < zoomMin || zoom > zoomMax)
            {
                problem = Text($"{name}: the zoom {zoom} is outside the camera's limits ({zoomMin} to {zoomMax})");
                return null;
            }

            keys[i] = new CameraKey(t, x, y, zoom, kind.Value);
        }

        problem = null;
        return new CameraPath(scene, clock.Value, end.Value, keys);
    }

    // the name in a text value, or null if the value is not one
    private static string Word(JToken token) =>
        token == null || token.Type != JTokenType.String ? null : (string)token;

    // a number off an item of the keys: the file's own numbers are JSON numbers, and a text or a missing one
    // names the key and the value
    private static bool Number(JObject item, string field, string name, out double value, out string problem)
    {
        var token = item[field];
        if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer))
        {
            problem = $"{name}: the value '{field}' (a number) is not there";
            value = 0;
            return false;
        }

        // Newtonsoft can read NaN and Infinity as float tokens, so the converted value is checked
        // before use.
        value = (double)token;
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            problem = $"{name}: the value '{field}' is not a finite number";
            value = 0;
            return false;
        }

        problem = null;
        return true;
    }

    /// <summary>
    /// The invariant culture writes numbers in messages with a '.' decimal point whatever the
    /// player's locale.
    /// </summary>
    private static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
