namespace HPEngine.Sprites;

/// <summary>What made a sprite quad.</summary>
public enum SpriteKind { Sprite, Particle, Decal, Corona }

/// <summary>How a sprite blends; the values equal <see cref="ActorBlend"/>'s first four.</summary>
public enum SpriteBlend { Opaque, Masked, Translucent, Modulated }

/// <summary>The size of a texture by its package path; false when it is not known.</summary>
public delegate bool TextureSizeFn(string path, out int u, out int v);
