/*
 * Holds one rendered view: its camera frame and inverse, projection constants, four frustum corner
 * directions and four edge planes, plus lists that gather what was drawn or lit in it.
 * CreateMaster and ProjectionMaster build a root view from a location and rotation. CreateChild
 * derives a nested view from a given frame, links it under its parent and raises the recursion
 * depth. Each of the three sets Coords and Uncoords before ComputeRenderSize, which reads both.
 * Roots compute in double precision and children in float, as chosen by pc24, and ResetForPool
 * returns a pooled node to its defaults.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;

namespace ZALMERA.UEScript
{
    public sealed class UESceneNode
    {
        // Base view axes; MasterCoords rotates and offsets them.
        private static BrushCoords ViewCoords => new()
        {
            Origin = UEVector.zero,
            X = new UEVector(0, 1, 0),
            Y = new UEVector(0, 0, -1),
            Z = new UEVector(1, 0, 0),
        };

        /// <summary>
        /// Uncoords holds Coords' axes transposed with a matching origin; view-space directions are
        /// multiplied through it to get world directions.
        /// </summary>
        public BrushCoords Coords, Uncoords;

        /// <summary>
        /// Screen size, copied unchanged into every child.
        /// </summary>
        public int X, Y;

        /// <summary>
        /// Float copies of X and Y, their halves, and half of each plus 1.0001, all set by
        /// ComputeRenderSize.
        /// </summary>
        public float FX, FY, FX2, FY2, FX15, FY15;

        // Four normalized frustum edge directions, transformed by Uncoords.
        public readonly UEVector[] ViewSides = new UEVector[4];

        /// <summary>
        /// Near clip plane supplied through CreateChild; the master constructors leave it at
        /// default.
        /// </summary>
        public UEVector NearClipN;

        public float NearClipW;

        // RProjZ is 1/ProjZ.
        public float ProjZ, RProjZ, PrjXM, PrjYM, PrjXP, PrjYP;

        /// <summary>
        /// Planes through the eye: slots 0 and 1 bound the vertical screen edges' counterpart in Y,
        /// slots 2 and 3 bound X, each pair negative side first.
        /// </summary>
        public readonly (UEVector Normal, float ViewPlaneW)[] ViewPlanes = new (UEVector Normal, float ViewPlaneW)[4];

        public object Level;

        public UESceneNode Parent;

        public readonly List<UESceneNode> Children = new();

        public int Zone;

        /// <summary>
        /// Zero for masters; each CreateChild adds one to its parent's value.
        /// </summary>
        public int Recursion;

        public UESpanBuffer SpanBuffer;

        /// <summary>
        /// Values for Kind; ResetForPool restores KindMaster.
        /// </summary>
        public const int KindMaster = 0;
        public const int KindSky = 1;
        public const int KindMirror = 2;
        public const int KindWarp = 3;

        public int Kind;

        // -1 when the node has no source surface.
        public int ISurf = -1;

        /// <summary>
        /// Set from CreateChild's mirror argument; defaults to 1.
        /// </summary>
        public float Mirror = 1f;

        public readonly List<UESprite> Sprites = [];

        public readonly List<int> SourceSurfs = [];

        public readonly List<(int ISurf, int Wrap, UEVector[] Clip, bool Mark)> DrawnPolys = [];

        public readonly List<(int ISurf, UEVector[] Clip)> DrawnPolyVolumetrics = [];

        public readonly List<(int ISurf, int Wrap)> SkyWindows = [];

        public readonly List<(int Kind, int LightId, int ISurf)> Reflagged = [];

        public readonly Dictionary<int, int[]> SurfLights = [];

        public readonly List<(int LightId, int Wrap)> VolumetricDynamic = [];

        public readonly List<int> VolumetricLeaves = [];

        public float Fov;

        public UESceneNode() { }

        /// <summary>
        /// RendMap 13, 14 and 15 throw NotSupportedException. With banks, the node and its span
        /// buffer come from the pools, otherwise fresh ones are allocated, and the span buffer is
        /// then sized for the x by y screen.
        /// </summary>
        public static UESceneNode CreateMaster(int x, int y, UEVector location, UERotator rotation, float fovAngle, int rendMap, UESceneNodeBanks banks = null)
        {
            // Orthographic editor views.
            if (rendMap is 13 or 14 or 15)
            {
                throw new NotSupportedException($"FSceneNode: RendMap {rendMap} — editor ortho view (Engine.dll.c:28389-28470) not ported");
            }
            var n = banks?.Take() ?? new UESceneNode();
            n.X = x; n.Y = y; n.Fov = fovAngle;
            n.Coords = MasterCoords(location, rotation);
            // Must precede ComputeRenderSize, which reads Uncoords and Coords.Origin.
            n.Uncoords = HashBoxes.Transpose(in n.Coords);
            // Masters take the double-precision path.
            n.ComputeRenderSize(fovAngle, pc24: false);
            n.SpanBuffer = banks?.Spans.Buffer() ?? new UESpanBuffer();
            n.SpanBuffer.AllocIndexForScreen(x, y);
            return n;
        }

        // Like CreateMaster, without a span buffer or banks.
        public static UESceneNode ProjectionMaster(int x, int y, UEVector location, UERotator rotation, float fovAngle)
        {
            var n = new UESceneNode { X = x, Y = y, Fov = fovAngle };
            n.Coords = MasterCoords(location, rotation);
            n.Uncoords = HashBoxes.Transpose(in n.Coords);
            n.ComputeRenderSize(fovAngle, pc24: false);
            return n;
        }

        /// <summary>
        /// Restores every field to its constructor default, including ISurf -1, Mirror 1 and
        /// KindMaster, and clears the lists in place so their storage is reused.
        /// </summary>
        internal void ResetForPool()
        {
            Coords = default; Uncoords = default;
            X = Y = 0; FX = FY = FX2 = FY2 = 0; FX15 = FY15 = 0;
            NearClipN = default; NearClipW = 0;
            ProjZ = RProjZ = 0; PrjXM = PrjYM = PrjXP = PrjYP = 0;
            Array.Clear(ViewSides);
            Array.Clear(ViewPlanes);
            Level = null; Parent = null; Children.Clear(); ISurf = -1; Zone = 0; Recursion = 0; Mirror = 1f;
            SpanBuffer = null; Sprites.Clear(); Kind = KindMaster;
            SourceSurfs.Clear(); DrawnPolys.Clear(); DrawnPolyVolumetrics.Clear(); SkyWindows.Clear(); Reflagged.Clear(); SurfLights.Clear(); VolumetricDynamic.Clear(); VolumetricLeaves.Clear(); Fov = 0f;
            Banks = null;
        }
        internal UESceneNodeBanks Banks;

        /// <summary>
        /// The child inherits screen size and field of view; the caller supplies its frame,
        /// surface, zone, mirror value and near clip plane.
        /// </summary>
        internal UESceneNode CreateChild(in BrushCoords coords, object level, int iSurf, int zone, float mirror, UEVector clipN, float clipW)
        {
            var n = Banks?.Take() ?? new UESceneNode();
            n.X = X; n.Y = Y; n.Fov = Fov;
            n.Level = level; n.ISurf = iSurf; n.Zone = zone;
            n.Recursion = Recursion + 1; n.Mirror = mirror;
            n.NearClipN = clipN; n.NearClipW = clipW;
            n.Coords = coords; n.Parent = this;
            // Inverse of the child's coordinate system.
            var co = coords;
            // The origin projected onto each axis; negated below, it gives the translation that
            // undoes Coords.
            float ox = co.Origin.x * co.X.x + co.Origin.y * co.X.y + co.Origin.z * co.X.z;
            float oy = co.Origin.x * co.Y.x + co.Origin.y * co.Y.y + co.Origin.z * co.Y.z;
            float oz = co.Origin.x * co.Z.x + co.Origin.y * co.Z.y + co.Origin.z * co.Z.z;
            // Transposing the axes inverts a frame whose axes are orthonormal.
            n.Uncoords = new BrushCoords
            {
                Origin = new UEVector(-ox, -oy, -oz),
                X = new UEVector(co.X.x, co.Y.x, co.Z.x),
                Y = new UEVector(co.X.y, co.Y.y, co.Z.y),
                Z = new UEVector(co.X.z, co.Y.z, co.Z.z),
            };
            Children.Insert(0, n);   // newest child first
            // Children take the float path, so their projection can differ in the last bits from a
            // master of the same size.
            n.ComputeRenderSize(Fov, pc24: true);
            return n;
        }

        /// <summary>
        /// Starts from the base axes, rotates them by the rotator, then adds the location to the
        /// origin.
        /// </summary>
        public static BrushCoords MasterCoords(UEVector location, UERotator rotation)
        {
            // FastMathWindow is forced off during rotation and restored in finally, even if
            // DivRotator throws.
            bool savedWindow = UEWorldFrameProducer.FastMathWindow;
            UEWorldFrameProducer.FastMathWindow = false;
            try
            {
                // The property builds a fresh value on every read, so rotating this copy never
                // alters the base axes.
                var c = ViewCoords;
                c.DivRotator(rotation.Pitch, rotation.Yaw, rotation.Roll);
                c.Origin = new UEVector(c.Origin.x + location.x, c.Origin.y + location.y, c.Origin.z + location.z);
                return c;
            }
            finally { UEWorldFrameProducer.FastMathWindow = savedWindow; }
        }

        public static float ProjZOf(int x, float fovAngle, bool pc24)
        {
            // Half the width over the tangent of fovAngle times a fixed factor; pc24 selects a
            // 24-bit division with a float product, else a 64-bit division with a double product.
            // Only the width is used, so X sets the scale on both axes.
            float halfX = x * 0.5f;
            return pc24
                ? X87Ext.Div24(X87Ext.From(halfX), UEX87Transcendental.AppTan(X87Ext.From((double)(fovAngle * 0.008726646f)))).ToFloat()
                : X87Ext.Div64(X87Ext.From(halfX), UEX87Transcendental.AppTan(X87Ext.From(fovAngle * 0.008726646192371845))).ToFloat();
        }

        /// <summary>
        /// Builds the normal in view space as (a, 0, 1/ProjZ) for X edges or (0, a, 1/ProjZ) for Y
        /// edges, normalizes it and turns it into world space through Uncoords. W is its dot
        /// product with the eye origin, so the plane passes through the eye.
        /// </summary>
        private (UEVector Normal, float ViewPlaneW) EdgePlane(float a, bool xEdge, bool pc24)
        {
            float rz = 1f / ProjZ;
            float nx, ny, nz;
            if (pc24)
            {
                float inv = 1f / MathF.Sqrt(a * a + rz * rz);
                nx = xEdge ? inv * a : 0f;
                ny = xEdge ? 0f : inv * a;
                nz = inv * rz;
            }
            else
            {
                // In this path ny multiplies by the inverse already rounded to float, while nx and
                // nz use the double inverse; changing any cast changes the output bits.
                double inv = 1.0 / Math.Sqrt((double)a * a + (double)rz * rz);
                float invF = (float)inv;
                nx = xEdge ? (float)(inv * a) : 0f;
                ny = xEdge ? 0f : invF * a;
                nz = (float)(inv * rz);
            }
            var u = Uncoords;
            UEVector o = Coords.Origin;
            if (pc24)
            {
                var n = new UEVector(nx * u.X.x + ny * u.X.y + nz * u.X.z,
                                     nx * u.Y.x + ny * u.Y.y + nz * u.Y.z,
                                     nx * u.Z.x + ny * u.Z.y + nz * u.Z.z);
                return (n, n.x * o.x + n.y * o.y + n.z * o.z);
            }
            var nd = new UEVector((float)((double)nx * u.X.x + (double)ny * u.X.y + (double)nz * u.X.z),
                                  (float)((double)nx * u.Y.x + (double)ny * u.Y.y + (double)nz * u.Y.z),
                                  (float)((double)nx * u.Z.x + (double)ny * u.Z.y + (double)nz * u.Z.z));
            return (nd, (float)((double)nd.x * o.x + (double)nd.y * o.y + (double)nd.z * o.z));
        }

        private void ComputeRenderSize(float fovAngle, bool pc24)
        {
            // Example for X = 640: FX2 = 320 and FX15 = (640 + 1.0001) * 0.5, about 320.50005.
            FX = X; FY = Y;
            FX2 = FX * 0.5f; FY2 = FY * 0.5f;
            // (FX + 1.0001f) * 0.5 evaluated in double, then rounded to float.
            FX15 = (float)((FX + 1.00010001659393310546875) * 0.5);
            FY15 = (float)((FY + 1.00010001659393310546875) * 0.5);
            ProjZ = ProjZOf(X, fovAngle, pc24);
            RProjZ = 1f / ProjZ;
            // With ProjZ = 320, RProjZ = 0.003125 and PrjXM = PrjXP = 1.0; both factors are
            // negated, so PrjXM stays positive.
            PrjXM = -FX2 * -RProjZ;
            PrjXP = (FX - FX2) * RProjZ;
            PrjYM = -FY2 * -RProjZ;
            PrjYP = (FY - FY2) * RProjZ;
            for (int a = 0; a < 2; a++)
            {
                for (int b = 0; b < 2; b++)
                {
                    // Corner (±FX2, ±FY2, ProjZ) on the projection plane; index a*2+b gives 0 for
                    // (-,-), 1 for (-,+), 2 for (+,-) and 3 for (+,+).
                    float bx = (a == 0 ? -1f : 1f) * FX2;
                    float by = (b == 0 ? -1f : 1f) * FY2;
                    float bz = ProjZ;
                    float vx, vy, vz;
                    if (pc24)
                    {
                        float s = bx * bx + by * by + bz * bz;
                        float inv = 1f / MathF.Sqrt(s);
                        vx = inv * bx; vy = inv * by; vz = inv * bz;
                    }
                    else
                    {
                        double s = (double)bx * bx + (double)by * by + (double)bz * bz;
                        double inv = 1.0 / Math.Sqrt(s);
                        vx = (float)(inv * bx); vy = (float)(inv * by); vz = (float)(inv * bz);
                    }
                    var u = Uncoords;
                    ViewSides[a * 2 + b] = pc24
                        ? new UEVector(vx * u.X.x + vy * u.X.y + vz * u.X.z,
                                       vx * u.Y.x + vy * u.Y.y + vz * u.Y.z,
                                       vx * u.Z.x + vy * u.Z.y + vz * u.Z.z)
                        : new UEVector((float)((double)vx * u.X.x + (double)vy * u.X.y + (double)vz * u.X.z),
                                       (float)((double)vx * u.Y.x + (double)vy * u.Y.y + (double)vz * u.Y.z),
                                       (float)((double)vx * u.Z.x + (double)vy * u.Z.y + (double)vz * u.Z.z));
                }
            }
            for (int b = 0; b < 2; b++)
            {
                float s = b == 0 ? -1f : 1f;
                // For normal (0, s/FY2, 1/ProjZ), a ray (x, y, ProjZ) has dot product s*y/FY2 + 1,
                // which is zero at y = -s*FY2. So slot 0 (s = -1) holds the plane through the +FY2
                // edge, and the same holds for X.
                ViewPlanes[b] = EdgePlane(s / FY2, false, pc24);
                ViewPlanes[2 + b] = EdgePlane(s / FX2, true, pc24);
            }
        }
    }
}
