/*
 * Plain data types: UESprite holds an actor's depth, screen rectangle, four projected points and
 * span data; UEDynItem links sprites, span rows or lights into a singly linked list;
 * UEOcclusionWorld bundles the BSP model, level objects and callbacks for flags and view sources.
 */
namespace ZALMERA.UEScript
{
    public sealed class UESprite { public UEObject Actor; public float Z; public float Zc; public int X1, Y1, X2, Y2;
        public Four<UEVector> P; public Four<float> SX, SY; public UESpanBuffer Span;
        /// <summary>
        /// Key is the sum of Zc and Z, so Zc 2.5 with Z 10 gives 12.5.
        /// </summary>
        internal float Key => Zc + Z;
        public int VolLeafMark = -1; public int[] LeafLights = System.Array.Empty<int>();
        /// <summary>
        /// An inline array of four T, so P, SX and SY each store four values inside the sprite.
        /// </summary>
        [System.Runtime.CompilerServices.InlineArray(4)] public struct Four<T>{private T _e0;} }
    internal sealed class UESpanRows { public int Y0, Y1; public (int,int)[] R;
        public UESpanRows(int y0,int y1,int capacity){Y0=y0;Y1=y1;R=new (int,int)[System.Math.Max(0,capacity)];}
        /// <summary>
        /// Reuses R when it is long enough, zeroing only the first capacity entries: with length 8
        /// and capacity 5, entries 5 to 7 keep old values. A negative capacity becomes 0.
        /// </summary>
        public void Reset(int y0,int y1,int capacity){Y0=y0;Y1=y1;capacity=System.Math.Max(0,capacity);
            if(R.Length<capacity)R=new (int,int)[capacity]; else System.Array.Clear(R,0,capacity);}
        /// <summary>
        /// Indexes from Y0, so with Y0 10, Row(12) is R[2]; the returned reference lets callers
        /// write the pair in place.
        /// </summary>
        public ref (int,int) Row(int y)=>ref R[y-Y0]; }
    internal sealed class UEDynItem { public UEDynItem Next; public bool Final;
        public UESprite Sprite; public UESpanRows Rows; public UEDynLight Light;
        public bool Vol,Leafed; }
    public sealed class UEDynLight { public int ObjectId; public UEVector Pos;
        public float Radius; public bool SpecialLit; public int VolumeRadius; }
    public sealed class UEOcclusionWorld { public HeadlessBspModel Bsp;
        public System.Func<int,UEObject> ZoneActor;
        public UEObject LevelInfo; public object Level;
        public int ShowFlags, RendMap;
        public System.Func<bool> SpanBased, Shiny;
        public System.Func<int,int> TexturePolyFlags;
        public System.Action<UEObject> Generate;
        public float TimeSeconds;
        public System.Func<int,ViewSource> SourceOf;
        public System.Func<int,int,ViewSource> PolyOf; }
}
