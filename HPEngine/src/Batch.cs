using ZALMERA.UEScript;
namespace HPEngine;

// A draw batch: material, surface state and the index range it covers.
public sealed class Batch
{
	public string Material;
	public Blend Blend;
	public bool Unlit, NoSmooth, Backdrop;
	public int PanFlags; // UE1 PanSpeed: PanU and PanV, signs = directions
	public float PanSpeedU, PanSpeedV;
	public float TexW, TexH; // the decaler's own extent, where the mesh has none (MirrorCaptureMesh quads): pans scroll decal spaces
	public int PolyFlags;    // the original primitive's Dev_* bits (TWarp's mask, BaseTail 3310)
	public bool AlphaTest;
	public int Group;         // time-varying texture: frame PickVariant
	public bool FogPass;
	public bool SpecialLit;   // genuinely lit surface (a light's applied lightmap): Gouraud plus dynamic coverage, Unlit marks the rest SpecialEnabled explicitly
	/// <summary>
	/// The default of -1 holds until a capture layer assigns one of the frame's planes.
	/// </summary>
	public int MirrorPlane = -1; // capture layer: which of the frame's planes this draw serves
	/// <summary>
	/// The default of -1 holds until a capture assigns its warp.
	/// </summary>
	public int WarpPortal = -1;  // capture layer: which capture warps its texture (materials = the portal ring)
	public UEVector At;       // the mesh vertex draws' object placement (see PlaceSurface)
	/// <summary>
	/// This is the index range the batch covers, separate from the Indices list it is built from.
	/// </summary>
	public uint First, Count;
	public readonly List<uint> Indices = new(); // BatchBuilder land: this draw's triangle indices
	public readonly List<(int mi, int tex, int first, int count)> Runs = new();
	public readonly SortedSet<int> Surfs = new(); // surfaces this draw carries (Refresh overlays)
}
