using ZALMERA.UEScript;

namespace HPEngine
{
    /// <summary>
    /// The first mip a texture is drawn from, following the texture and skin
    /// detail settings.
    /// </summary>
    public static class TextureDetail
    {
        public static int FirstMip(UETextureSource.TextureData? d, TexLod lod,
                                   int textureDetail, int skinDetail)
        {
            // Null data and textures not marked EXPORTED always start at mip 0.
            if (d?.State != "EXPORTED") return 0;  // textures that were not exported start at mip 0
            // Client and any other level pass -1 as the request.
            int requested = lod switch
            {
                TexLod.MeshSkin => UETextureLod.MeshSkinRequest(
                    d.LodSet, textureDetail, skinDetail, 0),
                TexLod.Zero => 0,
                _ => -1,
            };
            int first = UETextureLod.LockFirstMip(requested, d.LodSet,
                d.MipCount, textureDetail, skinDetail, 0);
            // The locked mip is adjusted once more using the texture's size and mip count.
            return UETextureLod.RenDevFirstMip(first, d.Width, d.Height, d.MipCount);
        }

        /// <summary>The level-of-detail rule for a sprite kind: particles draw at
        /// mip 0, all other sprites follow the client's detail.</summary>
        public static TexLod OfSprite(Sprites.SpriteKind kind) => kind switch
        {
            Sprites.SpriteKind.Particle => TexLod.Zero,
            _ => TexLod.Client
        };
    }
}
