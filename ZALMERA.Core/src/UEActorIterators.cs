/*
 * Iterator types that drive script foreach loops over actor lists. On each MoveNext call an
 * iterator advances a private index through its list, writes the next accepted object into the
 * loop variable (or the out arguments) through interp.WriteLValue and returns true. When the list
 * runs out it writes null and returns false. The index is never reset, so an instance walks its
 * list only once. Two iterators share the live/class/tag filter Matches, and the visible-actors
 * iterator reuses the radius test of the radius iterator.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Iterates a fixed list of objects, yielding live ones of the given class and,
/// when a tag is given, with that Tag (case-insensitive).
/// </summary>
public sealed class UEAllActorsIterator : UEIterator
{
    /// <summary>
    /// May be null, in which case MoveNext yields nothing.
    /// </summary>
    private readonly List<UEObject> _items;
    private readonly UClass _baseClass;
    private readonly string _tag;
    /// <summary>
    /// Position of the next element to examine; it is advanced before the test, so neither a
    /// rejected nor a returned element is seen again.
    /// </summary>
    private int _index;

    public UEAllActorsIterator(List<UEObject> items, UClass baseClass = null, string tag = null)
    {
        _items = items;
        _baseClass = baseClass;
        _tag = tag;
    }

    /// <summary>
    /// Rejects null, class-less and destroyed objects, and a null baseClass accepts any class. With
    /// a tag, the Tag property is read as a UEName value or else via ToString. A missing or empty
    /// Tag never matches, even when tag is "".
    /// </summary>
    internal static bool Matches(UEObject o, UClass baseClass, string tag)
    {
        if (o?.Class == null || o.Destroyed)
        {
            return false;
        }
        if (baseClass != null && !UEClassRegistry.Shared.IsChildOfClass(o.Class, baseClass))
        {
            return false;
        }
        if (tag != null)
        {
            object v = o.GetProp(PK.Tag);
            string name = v is UEName n ? n.Value : v?.ToString();
            if (string.IsNullOrEmpty(name) || !string.Equals(name, tag, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Skips past non-matching entries and yields at most one object per call.
    /// </summary>
    public override bool MoveNext(UEInterpreter interp, UEFrame frame)
    {
        if (_items != null)
        {
            while (_index < _items.Count)
            {
                UEObject o = _items[_index++];
                if (Matches(o, _baseClass, _tag))
                {
                    interp.WriteLValue(frame, LoopVar, o);
                    return true;
                }
            }
        }
        // Clears the loop variable so that, after the loop, it does not keep the last object
        // yielded.
        interp.WriteLValue(frame, LoopVar, null);
        return false;
    }
}

/// <summary>
/// Iterates live objects of baseClass for which the given test returns true.
/// </summary>
public sealed class UEActorWalkIterator : UEIterator
{
    private readonly IReadOnlyList<UEObject> _items;
    private readonly UClass _baseClass;
    /// <summary>
    /// Called only on objects that already passed Matches, so it never sees null, destroyed or
    /// wrong-class objects.
    /// </summary>
    private readonly Func<UEObject, bool> _test;
    private int _index;

    public UEActorWalkIterator(IReadOnlyList<UEObject> items, UClass baseClass, Func<UEObject, bool> test)
    {
        _items = items;
        _baseClass = baseClass;
        _test = test;
    }

    public override bool MoveNext(UEInterpreter interp, UEFrame frame)
    {
        if (_items != null)
        {
            while (_index < _items.Count)
            {
                UEObject o = _items[_index++];
                // Matches runs first and short-circuits, so _test is skipped for rejected objects.
                if (UEAllActorsIterator.Matches(o, _baseClass, null) && _test(o))
                {
                    interp.WriteLValue(frame, LoopVar, o);
                    return true;
                }
            }
        }
        interp.WriteLValue(frame, LoopVar, null);
        return false;
    }
}

/// <summary>
/// Iterates the non-null objects of a list that the given filter accepts.
/// </summary>
public sealed class UEVisibleCollidingIterator : UEIterator
{
    private readonly List<UEObject> _items;
    private readonly Func<UEObject, bool> _accept;
    private int _index;

    public UEVisibleCollidingIterator(List<UEObject> items, Func<UEObject, bool> accept)
    {
        _items = items;
        _accept = accept;
    }

    public override bool MoveNext(UEInterpreter interp, UEFrame frame)
    {
        while (_index < _items.Count)
        {
            UEObject o = _items[_index++];
            // The filter is called only for non-null entries, in list order.
            if (o != null && _accept(o))
            {
                interp.WriteLValue(frame, LoopVar, o);
                return true;
            }
        }
        interp.WriteLValue(frame, LoopVar, null);
        return false;
    }
}

/// <summary>
/// Iterates live actors of baseClass whose collision cylinder overlaps the
/// sphere of the given radius around location.
/// </summary>
public sealed class UERadiusActorsIterator : UEIterator
{
    private readonly List<UEObject> _actors;
    private readonly UClass _baseClass;
    private readonly UEVector _location;
    private readonly float _radius;
    private int _index;

    internal UERadiusActorsIterator(List<UEObject> actors, UClass baseClass, float radius, UEVector location)
    {
        _actors = actors;
        _baseClass = baseClass;
        _radius = radius;
        _location = location;
    }

    // Squared distance against squared (radius + collisionRadius), every step
    // rounded to double as the x87 code does.
    public static bool RadiusTest(UEVector loc, UEVector at, float radius, float collisionRadius)
    {
        // Each subtraction and product is rounded to double before the next step, so intermediate
        // results do not keep extended precision.
        static X87Ext Sub(float f, float g) => X87Ext.Round64(X87Ext.From(f) - X87Ext.From(g));
        static X87Ext Sq(X87Ext v) => X87Ext.Round64(v * v);
        X87Ext x = Sub(loc.x, at.x);
        X87Ext y = Sub(loc.y, at.y);
        X87Ext z = Sub(loc.z, at.z);
        // The reach is the search radius widened by the actor's collision radius. For example,
        // radius 3 and collision radius 1 give t = 4.
        X87Ext t = X87Ext.Round64(X87Ext.From(radius) + X87Ext.From(collisionRadius));
        // Sums in the order z², y², x², rounding after each addition. For example, an offset of
        // (3, 0, 0) gives mag = 9, which is compared below against t² = 16.
        X87Ext mag = X87Ext.Round64(X87Ext.Round64(Sq(z) + Sq(y)) + Sq(x));
        var c = X87Ext.Fcom(Sq(t), mag);
        // The result is true only when the comparison leaves both bits of mask 0x41 clear.
        return (c & 0x41) == 0;
    }

    public override bool MoveNext(UEInterpreter interp, UEFrame frame)
    {
        while (_index < _actors.Count)
        {
            UEObject a = _actors[_index++];
            // The same liveness and class checks as Matches, without the tag test.
            if (a?.Class == null || a.Destroyed)
            {
                continue;
            }
            if (_baseClass != null && !UEClassRegistry.Shared.IsChildOfClass(a.Class, _baseClass))
            {
                continue;
            }
            // A missing Location or CollisionRadius is converted by the interpreter helpers before
            // the test.
            if (RadiusTest(UEInterpreter.AsVector3(a.GetProp(PK.Location)), _location, _radius,
                    UEInterpreter.AsFloat(a.GetProp(PK.CollisionRadius))))
            {
                interp.WriteLValue(frame, LoopVar, a);
                return true;
            }
        }
        interp.WriteLValue(frame, LoopVar, null);
        return false;
    }
}

/// <summary>
/// Iterates live, non-hidden actors of baseClass within radius of location
/// (a zero radius means any distance) that have a clear line to location.
/// </summary>
public sealed class UEVisibleActorsIterator : UEIterator
{
    private readonly List<UEObject> _actors;
    private readonly UClass _baseClass;
    private readonly UEVector _location;
    private readonly float _radius;
    private readonly Func<UEVector, UEVector, bool> _lineClear;
    private int _index;

    public UEVisibleActorsIterator(List<UEObject> actors, UClass baseClass, float radius, UEVector location,
        Func<UEVector, UEVector, bool> lineClear)
    {
        _actors = actors;
        _baseClass = baseClass;
        _radius = radius;
        _location = location;
        _lineClear = lineClear;
    }

    public override bool MoveNext(UEInterpreter interp, UEFrame frame)
    {
        while (_index < _actors.Count)
        {
            UEObject a = _actors[_index++];
            // Hidden actors are dropped before the class check.
            if (a?.Class == null || a.Destroyed || UEInterpreter.ToBool(a.GetProp(PK.bHidden)))
            {
                continue;
            }
            if (_baseClass != null && !UEClassRegistry.Shared.IsChildOfClass(a.Class, _baseClass))
            {
                continue;
            }
            UEVector at = UEInterpreter.AsVector3(a.GetProp(PK.Location));
            // A collision radius of 0 turns the test into a plain sphere around location. The line
            // test runs only after the distance test passes, or when the radius is zero.
            if ((_radius == 0f || UERadiusActorsIterator.RadiusTest(at, _location, _radius, 0f))
                && _lineClear(at, _location))
            {
                interp.WriteLValue(frame, LoopVar, a);
                return true;
            }
        }
        interp.WriteLValue(frame, LoopVar, null);
        return false;
    }
}

/// <summary>
/// Iterates precomputed trace hits, writing the actor, hit location and hit
/// normal to the call's out arguments.
/// </summary>
public sealed class UETraceActorsIterator : UEIterator
{
    /// <summary>
    /// One trace result, copied into up to three out arguments per step.
    /// </summary>
    public struct Hit
    {
        public UEObject Actor;
        public UEVector HitLoc;
        public UEVector HitNorm;
    }

    private readonly List<Hit> _hits;
    private int _index;

    public UETraceActorsIterator(List<Hit> hits) => _hits = hits;

    /// <summary>
    /// Zero when the hit list is null.
    /// </summary>
    public int Count => _hits?.Count ?? 0;

    public override bool MoveNext(UEInterpreter interp, UEFrame frame)
    {
        // The set out arguments, in order, receive the actor, HitLocation and
        // HitNormal; without any, the loop variable receives the actor.
        UELValueRef? l0 = LoopVar;
        // The HitLocation and HitNormal targets stay unset unless enough out arguments are set.
        UELValueRef? l1 = null;
        UELValueRef? l2 = null;
        if (OutRefs != null)
        {
            // Counts the set out arguments; any beyond the third are ignored. The first set one
            // replaces LoopVar. For example, OutRefs [unset, A, B] sends the actor to A and
            // HitLocation to B, and no normal is written.
            int found = 0;
            for (int i = 0; i < OutRefs.Count; i++)
            {
                if (!OutRefs[i].HasValue)
                {
                    continue;
                }
                if (found == 0)
                {
                    l0 = OutRefs[i];
                }
                else if (found == 1)
                {
                    l1 = OutRefs[i];
                }
                else if (found == 2)
                {
                    l2 = OutRefs[i];
                }
                found++;
            }
        }
        // Hits are returned in list order, one per call.
        if (_hits != null && _index < _hits.Count)
        {
            Hit h = _hits[_index++];
            if (l0.HasValue)
            {
                interp.WriteLValue(frame, l0.Value, h.Actor);
            }
            if (l1.HasValue)
            {
                interp.WriteLValue(frame, l1.Value, h.HitLoc);
            }
            if (l2.HasValue)
            {
                interp.WriteLValue(frame, l2.Value, h.HitNorm);
            }
            // Returns true even when none of the three targets is set.
            return true;
        }
        // On exhaustion only the actor target is cleared; the location and normal targets keep
        // their last values.
        if (l0.HasValue)
        {
            interp.WriteLValue(frame, l0.Value, null);
        }
        return false;
    }
}
