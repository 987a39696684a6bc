/*
 * Draws a level world, animated actors and a Canvas-style HUD through SDL's GPU API, into either a
 * window swapchain texture or an offscreen colour texture. Create sets up the device, optional
 * window, world pipelines and samplers. Upload loads a level's vertex buffer, lightmap atlas and
 * per-batch textures. Each frame, callers hand in views, drawn node sets, actors and HUD quads,
 * then call RenderToWindow or RenderOffscreen, which run Draw. DrawScene records the dynamic
 * actor, HUD and world index uploads on the frame's command buffer, renders each mirror, warp and
 * sky child view into its own target, then the main pass, then the HUD. Textures are cached in
 * dictionaries by path and variant key, with raw GPU texture pointers held as nint.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HPEngine.ActorFx;
using HPEngine.Hud;
using HPEngine.ProcTex;
using HPEngine.Sprites;
using ZALMERA.UEScript;
using SDL;
using static SDL.SDL3;

namespace HPEngine;

/// <summary>The world through SDL_GPU drawn into a target texture.</summary>
sealed unsafe partial class Renderer
{
    // ------------------------------------------------- HUD (Canvas painters)
    //
    /// <summary>One pipeline per blend group. The style decides translucency,
    /// NoSmooth the sampler.</summary>
    SDL_GPUGraphicsPipeline*[]? _hudPipe;
    /// <summary>
    /// Nearest-filtered, repeating sampler for HUD runs without Smooth. DrawGamma also reads the
    /// scene through it.
    /// </summary>
    SDL_GPUSampler* _hudSampler;           // point (NoSmooth)
    /// <summary>
    /// Built from the same create info as _hudSampler with only the min and mag filters switched to
    /// linear, so addressing and LOD range match.
    /// </summary>
    SDL_GPUSampler* _hudLinear;
    SDL_GPUTexture* _hudWhite;
    /// <summary>
    /// HUD vertex buffer, grown by EnsureDyn and refilled by UploadHud each frame. _hvbCap is its
    /// size in bytes, not in vertices.
    /// </summary>
    SDL_GPUBuffer* _hvb;
    uint _hvbCap;
    /// <summary>
    /// Vertices written by Put since the last SetHud, six per quad. When it is zero, UploadHud and
    /// DrawHud do nothing.
    /// </summary>
    int _hudVertCount;
    /// <summary>
    /// Package HUD textures keyed by a "hud|" or "font|" prefix plus the path. A path without an
    /// image is cached as _hudWhite, so HudMissing counts it once per key rather than once per
    /// frame.
    /// </summary>
    readonly Dictionary<string, nint> _hudTex =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Runtime textures by key, with the version they were expanded from.</summary>
    readonly Dictionary<string, (int Version, nint Tex)> _hudRt =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Runtime textures replaced by a newer version, released at the next SetHud.</summary>
    readonly List<nint> _hudStale = new();
    /// <summary>
    /// Each run is a contiguous range of vertices in _hudVerts that shares one pipeline, alpha-clip
    /// flag, texture and sampler, so DrawHud issues one draw call per run. First and Count are in
    /// vertices.
    /// </summary>
    readonly List<(int First, int Count, HudBlend Blend, bool AlphaClip,
                   nint Tex, bool Smooth)> _hudRuns = new();
    /// <summary>
    /// Eight floats per vertex (x, y, u, v, r, g, b, a), which is the 32-byte pitch of the HUD
    /// pipeline's vertex layout. The array only grows and is reused across frames.
    /// </summary>
    float[] _hudVerts = Array.Empty<float>();
    /// <summary>
    /// HudQuads is the quad count of the last SetHud. HudMissing is cumulative and is never reset
    /// here.
    /// </summary>
    public int HudQuads, HudMissing;

    // ------------------------------------------------------------ gamma
    SDL_GPUTexture* _gammaSrc;
    int _gammaW, _gammaH;
    SDL_GPUBuffer* _gammaVb;
    bool _gammaFailSaid;
    /// <summary>
    /// When this is within 1e-6 of 1, Draw renders straight into the target. Otherwise it goes
    /// through _gammaSrc, and the value is pushed as a fragment uniform by DrawGamma.
    /// </summary>
    public float GammaExponent = 1f;

    // ------------------------------------------------------------ device
    SDL_GPUDevice* _dev;
    /// <summary>
    /// Stays null when Create was called without a window. PixelSize then falls back to Width and
    /// Height.
    /// </summary>
    public SDL_Window* Window;
    SDL_GPUTextureFormat _colorFmt;
    SDL_GPUShaderFormat _shaderFmt;
    public string? Driver;
    /// <summary>
    /// When set, DrawScene clears the target and draws only the HUD, with no world, actor or view
    /// passes.
    /// </summary>
    public bool HideWorld;
    /// <summary>
    /// All world pipelines share this winding. Cull group 1 culls back faces and group 2 culls
    /// front faces relative to it, which DrawActors picks for flipped views.
    /// </summary>
    const SDL_GPUFrontFace FrontFace = SDL_GPUFrontFace.SDL_GPU_FRONTFACE_CLOCKWISE;
    /// <summary>
    /// Number of blend modes in one cull group. _pipe is indexed as cull * 8 + mode.
    /// </summary>
    const int Modes = 8;
    /// <summary>
    /// Static level vertex buffer built by Upload or LoadSynthetic. It is drawn with the per-frame
    /// index buffer _wib.
    /// </summary>
    SDL_GPUBuffer* _vb;
    int _nodeCount;
    /// <summary>
    /// _atlas is the level lightmap, _atlas2 the mover lightmap, _color the offscreen render
    /// target, and _white the 1x1 magenta fallback for world textures that fail to load.
    /// </summary>
    SDL_GPUTexture* _atlas, _atlas2, _color, _depth, _white;
    /// <summary>
    /// _linear and _linearOriginal are the enhanced and original world samplers chosen by World.
    /// _point is nearest-filtered. _lmSampler is linear and clamped, and samples lightmaps, fog
    /// atlases and view targets.
    /// </summary>
    SDL_GPUSampler* _linear, _linearOriginal, _point, _lmSampler;
    /// <summary>
    /// Download buffer of Width * Height * 4 bytes, created with _color. RenderOffscreen copies
    /// _color into it and maps it after the fence.
    /// </summary>
    SDL_GPUTransferBuffer* _download;
    int _depthW, _depthH;
    public int Width, Height;
    int _atlasH;
    /// <summary>
    /// True for a hidden window. It has no swapchain, so RenderToWindow renders through
    /// RenderOffscreen instead.
    /// </summary>
    public bool Offscreen;
    /// <summary>
    /// Copies of the create info of the two world samplers, taken from _lastSampler right after
    /// each one is created. After an anisotropy fallback they show the settings actually used.
    /// </summary>
    public SDL_GPUSamplerCreateInfo EnhancedSamplerInfo, OriginalSamplerInfo;
    /// <summary>
    /// Detail levels last passed to ApplyTextureDetail. FirstMip uses them to pick the first mip
    /// level of each texture.
    /// </summary>
    int _texDetail, _skinDetail;
    int _fogW, _fogH;
    /// <summary>
    /// Number of lightmap rectangles uploaded by the last UpdateTiles. It is zero when nothing
    /// changed.
    /// </summary>
    public int TilesLastFrame;
    UETextureSource? _src;
    /// <summary>
    /// Used vertex and index counts in _dynV and _dynI from the last SetActors. The arrays
    /// themselves can be larger.
    /// </summary>
    int _dynVCount, _dynICount;
    /// <summary>
    /// Read once when the type initialises. "red", "tex", "lm" and "movers" switch debug values in
    /// the fragment uniforms of DrawWorld and DrawActors.
    /// </summary>
    static readonly string? Dbg = Environment.GetEnvironmentVariable("ZALMERA_DBG");

    /// <summary>
    /// Returns the drawable size in physical pixels. With the high-pixel-density flag, a visible
    /// window can report more pixels than the logical w and h given to Create.
    /// </summary>
    public (int W, int H) PixelSize()
    {
        // An offscreen window reports the size it was created with.
        if (Window == null || Offscreen)
            return (Width, Height);
        int px, py;
        SDL_GetWindowSizeInPixels(Window, &px, &py);
        return (px, py);
    }

    /// <summary>
    /// Builds the HUD pipelines, samplers and white texture once. It returns false, leaving
    /// _hudPipe null so a later call tries again, only when a shader fails to load. A pipeline that
    /// fails to build is logged and left null, while the method still returns true.
    /// </summary>
    bool EnsureHud()
    {
        if (_hudPipe != null) return true;
        // The HUD vertex shader takes no samplers and one uniform buffer, which carries the target
        // size pushed by DrawHud.
        SDL_GPUShader* vs = ShaderFrom(
            Shaders.Load("hud", "vert", _shaderFmt), "vs_main",
            SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_VERTEX, 0, 1);
        // The fragment shader takes one texture-sampler pair and one uniform buffer, which carries
        // the shader mode and alpha-clip flag.
        SDL_GPUShader* fs = ShaderFrom(
            Shaders.Load("hud", "frag", _shaderFmt), "fs_main",
            SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_FRAGMENT, 1, 1);
        if (vs == null || fs == null) return false;

        // Position (float2 at 0), UV (float2 at 8) and colour (float4 at 16) make a 32-byte
        // vertex. The order must match what Put writes.
        SDL_GPUVertexAttribute* attrs = stackalloc SDL_GPUVertexAttribute[3];
        attrs[0] = new SDL_GPUVertexAttribute
        {
            location = 0, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 0
        };
        attrs[1] = new SDL_GPUVertexAttribute
        {
            location = 1, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 8
        };
        attrs[2] = new SDL_GPUVertexAttribute
        {
            location = 2, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT4, offset = 16
        };
        var layout = new SDL_GPUVertexBufferDescription
        {
            slot = 0, pitch = 32,
            input_rate = SDL_GPUVertexInputRate.SDL_GPU_VERTEXINPUTRATE_VERTEX
        };

        // One pipeline per HudBlend member, stored at (int)b. The enum values therefore serve as
        // indices into an array sized by the member count.
        var blends = (HudBlend[])Enum.GetValues(typeof(HudBlend));
        _hudPipe = new SDL_GPUGraphicsPipeline*[blends.Length];
        foreach (HudBlend b in blends)
        {
            (HudBlendFactor src, HudBlendFactor dst) = HudBlendStates.Factors(b);
            var blend = new SDL_GPUColorTargetBlendState
            {
                enable_blend = true,
                color_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_ADD,
                alpha_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_ADD,
                src_color_blendfactor = F(src),
                dst_color_blendfactor = F(dst),
                src_alpha_blendfactor = F(src),
                dst_alpha_blendfactor = F(dst)
            };
            var target = new SDL_GPUColorTargetDescription
            { format = _colorFmt, blend_state = blend };
            var pci = new SDL_GPUGraphicsPipelineCreateInfo
            {
                vertex_shader = vs,
                fragment_shader = fs,
                vertex_input_state = new SDL_GPUVertexInputState
                {
                    vertex_buffer_descriptions = &layout, num_vertex_buffers = 1,
                    vertex_attributes = attrs, num_vertex_attributes = 3
                },
                // Quads are pushed as two triangles each, not a triangle strip.
                primitive_type = SDL_GPUPrimitiveType.SDL_GPU_PRIMITIVETYPE_TRIANGLELIST,
                rasterizer_state = new SDL_GPURasterizerState
                {
                    fill_mode = SDL_GPUFillMode.SDL_GPU_FILLMODE_FILL,
                    cull_mode = SDL_GPUCullMode.SDL_GPU_CULLMODE_NONE
                },
                target_info = new SDL_GPUGraphicsPipelineTargetInfo
                { color_target_descriptions = &target, num_color_targets = 1 }
            };
            // A null pipeline is only logged. DrawHud later binds whatever sits at that index.
            _hudPipe[(int)b] = SDL_CreateGPUGraphicsPipeline(_dev, &pci);
            DrawLog.HudPipe((int)b, D3DName(F(src)), D3DName(F(dst)));
            if (_hudPipe[(int)b] == null)
                Console.Error.WriteLine($"hud pipeline {b}: {SDL_GetError()}");
        }

        // Addressing repeats so HUD quads with UVs beyond 0..1 tile their texture. max_lod 1000
        // leaves every mip level eligible.
        var sci = new SDL_GPUSamplerCreateInfo
        {
            min_filter = SDL_GPUFilter.SDL_GPU_FILTER_NEAREST,
            mag_filter = SDL_GPUFilter.SDL_GPU_FILTER_NEAREST,
            mipmap_mode = SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_NEAREST,
            address_mode_u = SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_REPEAT,
            address_mode_v = SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_REPEAT,
            address_mode_w = SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_REPEAT,
            max_lod = 1000
        };
        _hudSampler = SDL_CreateGPUSampler(_dev, &sci);
        // Reuses sci, so the linear HUD sampler differs from the point one only in its filters.
        sci.min_filter = sci.mag_filter = SDL_GPUFilter.SDL_GPU_FILTER_LINEAR;
        _hudLinear = SDL_CreateGPUSampler(_dev, &sci);

        // The 1x1 white that the HUD falls back to for missing textures
        // and that flat colour tiles use.
        _hudWhite = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, 1, 1, 1,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        // Opaque white: a quad drawn with it shows its vertex colour unchanged.
        UploadLevels(_hudWhite, new[] { (1, 1, new byte[] { 255, 255, 255, 255 }) }, 0, 0);
        return true;
    }

    /// <summary>
    /// Maps the HUD blend factor enum to SDL's. Any member without a case throws while EnsureHud
    /// builds pipelines.
    /// </summary>
    static SDL_GPUBlendFactor F(HudBlendFactor f) => f switch
    {
        HudBlendFactor.Zero => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ZERO,
        HudBlendFactor.One => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE,
        HudBlendFactor.SrcColor => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_COLOR,
        HudBlendFactor.OneMinusSrcColor => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_COLOR,
        HudBlendFactor.DstColor => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_DST_COLOR,
        HudBlendFactor.SrcAlpha => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_ALPHA,
        HudBlendFactor.OneMinusSrcAlpha => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_ALPHA,
        _ => throw new ArgumentOutOfRangeException(nameof(f))
    };

    /// <summary>Canvas texture by package path: a runtime texture, an exported
    /// RGBA image or an expanded P8 image. A masked texture keeps its own
    /// transparency; glyphs carry their coverage in alpha.</summary>
    nint HudTexture(string path, HudQuadSource source)
    {
        // An empty path maps to the white texture without counting as missing.
        if (string.IsNullOrEmpty(path)) return (nint)_hudWhite;
        // Runtime textures are looked up before the package, so a runtime texture with the same
        // path shadows the package image.
        if (UERuntimeTextures.TryGet(path, out UERuntimeTexture rt))
        {
            bool glyph = source == HudQuadSource.Glyph;
            // A changed runtime texture is expanded again; the older version's texture is released
            // at the next SetHud, when no run of this frame uses it any more. Glyph and non-glyph
            // uses get separate keys because they expand differently.
            string key = (glyph ? "rtfont|" : "rt|") + path;
            if (_hudRt.TryGetValue(key, out var ready))
            {
                // An unchanged version reuses the cached texture. A changed one queues the old
                // handle for release in SetHud and falls through to expand the new data.
                if (ready.Version == rt.Version) return ready.Tex;
                _hudStale.Add(ready.Tex);
            }
            // One RGBA texel per palette index. Each index selects four bytes of PaletteRGBA, so
            // index 3 reads bytes 12 to 15.
            byte[] texels = new byte[rt.USize * rt.VSize * 4];
            for (int s = 0; s < rt.USize * rt.VSize; s++)
            {
                int value = rt.Indices[s] * 4;
                if (glyph)
                {
                    // A glyph is white with coverage in alpha, taken as the largest of the palette
                    // entry's R, G and B. For example, an entry of (40, 200, 90) gives alpha 200.
                    texels[s * 4] = texels[s * 4 + 1] = texels[s * 4 + 2] = 255;
                    // Keep fractional coverage as alpha.
                    texels[s * 4 + 3] = Math.Max(rt.PaletteRGBA[value],
                        Math.Max(rt.PaletteRGBA[value + 1], rt.PaletteRGBA[value + 2]));
                }
                else
                {
                    // Index 0 always gets alpha 0. Its colour is forced to black only when the
                    // texture is Masked, otherwise the palette colour is kept.
                    bool mask = rt.Indices[s] == 0;
                    texels[s * 4] = mask && rt.Masked ? (byte)0 : rt.PaletteRGBA[value];
                    texels[s * 4 + 1] = mask && rt.Masked ? (byte)0 : rt.PaletteRGBA[value + 1];
                    texels[s * 4 + 2] = mask && rt.Masked ? (byte)0 : rt.PaletteRGBA[value + 2];
                    texels[s * 4 + 3] = mask ? (byte)0 : (byte)255;
                }
            }
            var texture = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM,
                rt.USize, rt.VSize, 1, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(texture, new[] { (rt.USize, rt.VSize, texels) }, 0, 0);
            // Replaces any older entry for the key. The older texture already sits in _hudStale.
            _hudRt[key] = (rt.Version, (nint)texture);
            return (nint)texture;
        }
        // Package textures use the prefixes "font|" and "hud|", which differ from the runtime
        // keys, so the two caches never collide.
        string cacheKey = (source == HudQuadSource.Glyph ? "font|" : "hud|") + path;
        if (_hudTex.TryGetValue(cacheKey, out nint cached)) return cached;
        // _src is set by Upload. A package lookup before any level upload would dereference null.
        var d = _src!.Get(path);
        // Truecolour images are used as-is for ordinary quads. A glyph request for such an image
        // fails the "EXPORTED" check below and gets the white fallback.
        if (d != null && d.State == "EXPORTED_RGBA" && source != HudQuadSource.Glyph)
        {
            var truecolor = UploadExportedRgba(d);
            _hudTex[cacheKey] = (nint)truecolor;
            return (nint)truecolor;
        }
        if (d == null || d.State != "EXPORTED" || d.Levels == null || d.Levels.Length == 0)
        {
            // No image: the white fallback.
            HudMissing++;
            _hudTex[cacheKey] = (nint)_hudWhite;
            return (nint)_hudWhite;
        }
        // Only mip 0 of the package image is expanded, and the texture is created with a single
        // level.
        var (iw, ih, idx) = d.Levels[0];
        var bgra = new byte[iw * ih * 4];
        for (int s = 0; s < iw * ih; s++)
        {
            int v = idx[s] * 4;
            if (source == HudQuadSource.Glyph)
            {
                bgra[s * 4] = bgra[s * 4 + 1] = bgra[s * 4 + 2] = 255;
                bgra[s * 4 + 3] = Math.Max(d.Palette[v],
                    Math.Max(d.Palette[v + 1], d.Palette[v + 2]));
                continue;
            }
            // Same expansion rule as the runtime branch: index 0 is transparent, and blackened
            // only when the texture is Masked.
            bool masked = idx[s] == 0;
            // Index 0 is transparent; a masked texture also blackens it.
            bgra[s * 4] = masked && d.Masked ? (byte)0 : d.Palette[v];
            bgra[s * 4 + 1] = masked && d.Masked ? (byte)0 : d.Palette[v + 1];
            bgra[s * 4 + 2] = masked && d.Masked ? (byte)0 : d.Palette[v + 2];
            bgra[s * 4 + 3] = masked ? (byte)0 : (byte)255;
        }
        var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, iw, ih, 1,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(tex, new[] { (iw, ih, bgra) }, 0, 0);
        _hudTex[cacheKey] = (nint)tex;
        return (nint)tex;
    }

    /// <summary>
    /// Rebuilds the whole HUD vertex array and run list from the given quads. UploadHud and DrawHud
    /// use the result in the next DrawScene.
    /// </summary>
    public void SetHud(IReadOnlyList<HudQuad> quads)
    {
        // Runs and vertex count are cleared before EnsureHud, so a failed HUD setup leaves an
        // empty HUD rather than last frame's quads.
        _hudRuns.Clear();
        _hudVertCount = 0;
        // Stale runtime textures are released here, after the previous frame's runs that used them
        // are cleared and before any new lookup.
        foreach (nint t in _hudStale) SDL_ReleaseGPUTexture(_dev, (SDL_GPUTexture*)t);
        _hudStale.Clear();
        if (!EnsureHud()) return;
        int n = quads.Count;
        HudQuads = n;
        // Eight floats per vertex and six vertices per quad. For example, 10 quads need 480
        // floats; a smaller array is replaced by one of 960, so small growth does not reallocate
        // every frame.
        int need = n * 6 * 8;
        if (_hudVerts.Length < need)
            _hudVerts = new float[need * 2];
        for (int i = 0; i < n; i++)
        {
            var q = quads[i];
            // The texture is resolved before the vertices are written, so the merge test below can
            // compare texture handles.
            nint tex = HudTexture(q.Texture, q.Source);
            int first = _hudVertCount;
            // Two triangles, TopLeft TopRight BottomRight / TopLeft BottomRight BottomLeft.
            Put(q.X0, q.Y0, q.U0, q.V0, q);
            Put(q.X1, q.Y0, q.U1, q.V0, q);
            Put(q.X1, q.Y1, q.U1, q.V1, q);
            Put(q.X0, q.Y0, q.U0, q.V0, q);
            Put(q.X1, q.Y1, q.U1, q.V1, q);
            Put(q.X0, q.Y1, q.U0, q.V1, q);
            // Merge consecutive quads with the same state into one draw.
            if (_hudRuns.Count > 0)
            {
                var last = _hudRuns[^1];
                if (last.Blend == q.Blend && last.AlphaClip == q.AlphaClip
                    && last.Tex == tex && last.Smooth == q.Smooth)
                {
                    // The merged run grows by the six vertices just written. Vertices are
                    // contiguous because each quad is appended right after the last.
                    _hudRuns[^1] = (last.First, last.Count + 6, last.Blend, last.AlphaClip,
                                    last.Tex, last.Smooth);
                    continue;
                }
            }
            _hudRuns.Add((first, 6, q.Blend, q.AlphaClip, tex, q.Smooth));
        }
    }

    /// <summary>
    /// Writes one vertex at _hudVertCount * 8 and advances the count. It does no bounds check and
    /// relies on SetHud having sized _hudVerts for all quads.
    /// </summary>
    void Put(float x, float y, float u, float v, in HudQuad q)
    {
        int o = _hudVertCount * 8;
        _hudVerts[o] = x; _hudVerts[o + 1] = y; _hudVerts[o + 2] = u; _hudVerts[o + 3] = v;
        _hudVerts[o + 4] = q.R; _hudVerts[o + 5] = q.G; _hudVerts[o + 6] = q.B; _hudVerts[o + 7] = q.A;
        _hudVertCount++;
    }

    /// <summary>
    /// Records a copy of the HUD vertices into _hvb on the frame's command buffer. It must run
    /// before the render passes begin, since a copy pass cannot be open inside a render pass.
    /// </summary>
    void UploadHud(SDL_GPUCommandBuffer* cmd)
    {
        if (_hudVertCount == 0) return;
        // 32 bytes per vertex, matching the pitch in EnsureHud.
        uint need = (uint)(_hudVertCount * 32);
        EnsureDyn(ref _hvb, ref _hvbCap, need,
                  SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX);
        var tci = new SDL_GPUTransferBufferCreateInfo
        { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD, size = need };
        SDL_GPUTransferBuffer* stage = SDL_CreateGPUTransferBuffer(_dev, &tci);
        // The array is pinned while its floats are copied into the mapped transfer buffer.
        fixed (float* src = _hudVerts)
            System.Buffer.MemoryCopy(src, (void*)SDL_MapGPUTransferBuffer(_dev, stage, false),
                                     need, need);
        SDL_UnmapGPUTransferBuffer(_dev, stage);
        SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
        var src2 = new SDL_GPUTransferBufferLocation { transfer_buffer = stage };
        var dst = new SDL_GPUBufferRegion { buffer = _hvb, offset = 0, size = need };
        // With cycling set, SDL may give the buffer fresh backing memory if the previous contents
        // are still in use by earlier work, instead of overwriting them.
        SDL_UploadToGPUBuffer(copy, &src2, &dst, true);
        SDL_EndGPUCopyPass(copy);
        // The transfer buffer is released right after recording. SDL releases the resource once
        // the submitted work that uses it completes.
        SDL_ReleaseGPUTransferBuffer(_dev, stage);
    }

    /// <summary>Present-only gamma: the scene drawn into _gammaSrc is copied
    /// onto the target through the first HUD pipeline.</summary>
    void DrawGamma(SDL_GPUCommandBuffer* cmd, SDL_GPUTexture* target)
    {
        // The previous contents of the target are not loaded, so the six vertices drawn from
        // _gammaVb are what fill it.
        var color = new SDL_GPUColorTargetInfo
        { texture = target, load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_DONT_CARE,
          store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_STORE };
        // The HUD vertex shader receives a size of 1 by 1 here, where DrawHud gives it the
        // target's pixel size. _gammaVb positions are therefore read against that size.
        float* vertexUniform = stackalloc float[4] { 1, 1, 0, 0 };
        SDL_PushGPUVertexUniformData(cmd, 0, (nint)vertexUniform, 16);
        SDL_GPURenderPass* pass = SDL_BeginGPURenderPass(cmd, &color, 1, null);
        var vbinding = new SDL_GPUBufferBinding { buffer = _gammaVb };
        SDL_BindGPUVertexBuffers(pass, 0, &vbinding, 1);
        // Uses the HUD pipeline at index 0, so the blend of that HudBlend member applies to the
        // gamma copy.
        SDL_BindGPUGraphicsPipeline(pass, _hudPipe![0]);
        // Slot 0 selects shader mode 3 and slot 2 carries the exponent. DrawHud fills slot 0 from
        // HudBlendStates.ShaderMode and slot 1 with the alpha-clip flag.
        float* uniform = stackalloc float[4] { 3, 0, GammaExponent, 0 };
        SDL_PushGPUFragmentUniformData(cmd, 0, (nint)uniform, 16);
        var binding = new SDL_GPUTextureSamplerBinding
        { texture = _gammaSrc, sampler = _hudSampler };
        SDL_BindGPUFragmentSamplers(pass, 0, &binding, 1);
        SDL_DrawGPUPrimitives(pass, 6, 1, 0, 0);
        SDL_EndGPURenderPass(pass);
    }

    /// <summary>Runs after the world pass; the vertex uniform carries the
    /// target size.</summary>
    void DrawHud(SDL_GPUCommandBuffer* cmd, SDL_GPUTexture* target, int w, int h)
    {
        // LOAD keeps the world already drawn into the target, so the HUD composites over it.
        if (_hudVertCount == 0) return;
        var color = new SDL_GPUColorTargetInfo
        { texture = target, load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_LOAD,
          store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_STORE };
        // Pushed on the command buffer before the pass begins. The value applies to every HUD draw
        // recorded afterwards.
        float* fu = stackalloc float[4] { w, h, 0, 0 };
        SDL_PushGPUVertexUniformData(cmd, 0, (nint)fu, 16);
        SDL_GPURenderPass* pass = SDL_BeginGPURenderPass(cmd, &color, 1, null);
        var vb = new SDL_GPUBufferBinding { buffer = _hvb, offset = 0 };
        SDL_BindGPUVertexBuffers(pass, 0, &vb, 1);
        float* pu = stackalloc float[4];
        SDL_GPUTextureSamplerBinding* b = stackalloc SDL_GPUTextureSamplerBinding[1];
        // Every run rebinds its pipeline and pushes its uniforms, even when they match the
        // previous run.
        foreach (var (first, count, blend, clip, tex, linear) in _hudRuns)
        {
            SDL_BindGPUGraphicsPipeline(pass, _hudPipe![(int)blend]);
            // Slot 0 selects how the fragment shader combines texture and colour for this blend.
            // Slot 1 turns alpha clipping on.
            pu[0] = HudBlendStates.ShaderMode(blend);
            pu[1] = clip ? 1 : 0; pu[2] = pu[3] = 0;
            SDL_PushGPUFragmentUniformData(cmd, 0, (nint)pu, 16);
            b[0] = new SDL_GPUTextureSamplerBinding
            { texture = (SDL_GPUTexture*)tex, sampler = linear ? _hudLinear : _hudSampler };
            SDL_BindGPUFragmentSamplers(pass, 0, b, 1);
            // first and count are vertex offsets into _hvb. The draw is not indexed.
            SDL_DrawGPUPrimitives(pass, (uint)count, 1, (uint)first, 0);
        }
        SDL_EndGPURenderPass(pass);
    }

    // ------------------------------------------------------- procedural textures
    //
    // Textures in use this frame are marked first; only textures whose
    // version changed are uploaded again.
    public ProcTextures? Proc;
    /// <summary>
    /// Maps a GPU texture handle to its procedural entry, whether it is fire, and the entry version
    /// last uploaded. TickProc re-uploads a texture when the entry's version moves past it.
    /// </summary>
    readonly Dictionary<nint, (ProcTextures.Entry Entry, bool Fire, int Version)> _proc = new();
    /// <summary>Ice textures by GPU handle: the simulation, its palette and the
    /// RGBA buffer it writes.</summary>
    readonly Dictionary<nint, (IceTexture O, byte[] Source, byte[] Dst)> _ice = new();

    /// <summary>Ice definitions keyed by the texture path <see cref="LoadProc"/>
    /// is given.</summary>
    public Dictionary<string, UEProceduralTextureData.Ice>? IceDefs;

    /// <summary>
    /// Frame number and time in seconds from the last TickProc. LoadProc uses them so a texture
    /// created mid-level starts at the current time.
    /// </summary>
    int _procFrame;
    double _procNow;

    /// <summary>
    /// Returns a procedural texture for path, or null so TextureFor falls back to the package
    /// image. Checks ice definitions first, then wet carriers, then fire.
    /// </summary>
    SDL_GPUTexture* LoadProc(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // An ice definition is used only when it has source pixels and either glass pixels or a
        // local source. Otherwise the path goes on to the other procedural kinds.
        if (IceDefs != null && IceDefs.TryGetValue(path, out var ice) && ice.SourceP8 != null
            && (ice.GlassP8 != null || ice.LocalSource))
        {
            // PrimeCount is clamped into a byte: 300 becomes 255 and -4 becomes 0.
            var o = new IceTexture(ice.USize, ice.VSize, ice.SourceP8, ice.GlassP8, ice.PanningStyle,
                ice.Frequency, ice.Amplitude, ice.HorizPanSpeed, ice.VertPanSpeed,
                ice.UPosition, ice.VPosition, ice.MasterCount, ice.MoveIce, ice.TimeMethod,
                ice.MinFrameRate, ice.MaxFrameRate, (byte)Math.Clamp(ice.PrimeCount, 0, 255),
                ice.LocalSource);
            // One update before the first write, so the uploaded texture already shows the current
            // simulation state.
            o.Update(_procNow, _procFrame);
            byte[] rgba = new byte[ice.USize * ice.VSize * 4];
            o.WriteRgba(ice.SourcePalette, rgba);
            var iceTex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM,
                ice.USize, ice.VSize, 1, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(iceTex, new[] { (ice.USize, ice.VSize, rgba) }, 0, 0);
            // The RGBA buffer is kept with the simulation and reused by TickProc for every later
            // upload of this texture.
            _ice[(nint)iceTex] = (o, ice.SourcePalette, rgba);
            return iceTex;
        }
        if (Proc == null) return null;
        bool fire = false;
        ProcTextures.Entry? entry = null;
        if (Proc.IsWetCarrier(path))
            entry = Proc.Wet(path, _procFrame, _procNow);
        else if (Proc.IsFire(path))
        {
            entry = Proc.Fire(path, _procFrame, _procNow);
            fire = true;
        }
        // Neither a wet carrier nor fire, or the procedural system returned nothing: not
        // procedural.
        if (entry == null) return null;
        var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM,
            entry.Width, entry.Height, 1, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(tex, new[] { (entry.Width, entry.Height, entry.Rgba) }, 0, 0);
        // Remembers the version just uploaded, so TickProc only re-uploads after the entry
        // changes.
        _proc[(nint)tex] = (entry, fire, entry.Version);
        return tex;
    }

    /// <summary>
    /// Reports a procedural texture as used this frame, so ProcTextures knows which entries to
    /// advance. Handles not in _proc, such as ice or package textures, are ignored.
    /// </summary>
    void MarkProc(nint tex)
    {
        if (!_proc.TryGetValue(tex, out var p)) return;
        if (p.Fire)
        {
            Proc!.MarkFireUsed(p.Entry.Key, _procFrame);
            return;
        }
        Proc!.MarkWetUsed(p.Entry.Key, _procFrame);
    }

    /// <summary>
    /// Advances ice and other procedural textures for the frame. It reads _draws, _animTex and
    /// _drawnTex from the last Upload, AnimateWorld and SetDrawn, and _actorDraws from the last
    /// SetActors, so call it after those.
    /// </summary>
    public void TickProc(int frame, double nowSeconds)
    {
        _procFrame = frame;
        _procNow = nowSeconds;
        if (_ice.Count > 0)
        {
            // A world batch counts as bound only when its material is in the drawn set. An
            // animated frame texture, when present, replaces the batch's base texture.
            var bound = new HashSet<nint>();
            for (int i = 0; i < _draws.Count; i++)
                if (_drawnTex.Contains(_draws[i].B.Material))
                    bound.Add(_animTex.Length > i && _animTex[i] != 0 ? _animTex[i] : _draws[i].Tex);
            foreach (var d in _actorDraws) bound.Add(d.Tex);
            foreach (var kv in _ice)
            {
                // Unbound ice textures are not updated. A bound one is rewritten and uploaded only
                // when its Update returns true.
                if (bound.Contains(kv.Key) && kv.Value.O.Update(nowSeconds, frame))
                {
                    kv.Value.O.WriteRgba(kv.Value.Source, kv.Value.Dst);
                    UploadLevels((SDL_GPUTexture*)kv.Key,
                        new[] { (kv.Value.O.USize, kv.Value.O.VSize, kv.Value.Dst) }, 0, 0);
                }
            }
        }
        // Without procedural textures in use, the marking and ticking below are skipped.
        if (Proc == null || _proc.Count == 0) return;
        for (int i = 0; i < _draws.Count; i++)
            if (_drawnTex.Contains(_draws[i].B.Material))
                MarkProc(_animTex.Length > i && _animTex[i] != 0 ? _animTex[i] : _draws[i].Tex);
        foreach (var d in _actorDraws) MarkProc(d.Tex);
        // TickAll runs after every mark, so it sees which entries this frame uses.
        Proc.TickAll(frame, nowSeconds);
        // Iterates a copy because the loop writes back into _proc, and changing a dictionary
        // during enumeration throws.
        foreach (var kv in _proc.ToArray())
        {
            var (entry, fire, version) = kv.Value;
            if (entry.Version != version)
            {
                UploadLevels((SDL_GPUTexture*)kv.Key, new[] { (entry.Width, entry.Height, entry.Rgba) }, 0, 0);
                _proc[kv.Key] = (entry, fire, entry.Version);
            }
        }
    }

    /// <summary>
    /// World pipelines indexed by cull group * 8 + blend mode. Groups 0, 1 and 2 are none, back and
    /// front culling; for example, index 13 is mode 5 with back-face culling.
    /// </summary>
    SDL_GPUGraphicsPipeline*[] _pipe = new SDL_GPUGraphicsPipeline*[8 * 3];
    /// <summary>
    /// All batch indices concatenated in batch order. BuildWorldIndices selects from it into _wIdx;
    /// it is not uploaded itself.
    /// </summary>
    uint[] _idx = Array.Empty<uint>();

    /// <summary>Dynamic actor vertex and index buffers, grown as needed.</summary>
    SDL_GPUBuffer* _dvb, _dib;
    /// <summary>
    /// Byte capacities of _dvb and _dib, grown by EnsureDyn.
    /// </summary>
    uint _dvbCap, _dibCap;

    /// <summary>Enhanced sampling for world textures; off uses the original
    /// sampler.</summary>
    public bool EnhancedVisuals = true;

    /// <summary>Requested anisotropy for the world sampler.</summary>
    public int Anisotropy = 16;

    /// <summary>
    /// Chosen per draw, so switching EnhancedVisuals takes effect on the next frame without
    /// rebuilding samplers.
    /// </summary>
    SDL_GPUSampler* World => EnhancedVisuals ? _linear : _linearOriginal;

    public int TextureCount => _textures.Count;

    /// <summary>
    /// Returns false when the device, a usable shader format or the window cannot be had. Otherwise
    /// it returns whether world pipeline 0 was built. The hidden-window case also falls into the
    /// else branch below and gets _color and _download, which RenderOffscreen needs.
    /// </summary>
    public bool Create(bool window, int w, int h, bool offscreenWindow = false)
    {
        Width = w; Height = h;
        // Accepts any of three shader formats. Shaders.Pick later chooses one for which a shader
        // blob exists.
        _dev = SDL_CreateGPUDevice(SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV
                                   | SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL
                                   | SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_MSL, false, (byte*)null);
        if (_dev == null) return false;
        Driver = SDL_GetGPUDeviceDriver(_dev);
        // Pick returns 0 when no shader blob matches any format the device supports.
        _shaderFmt = Shaders.Pick(SDL_GetGPUShaderFormats(_dev));
        if (_shaderFmt == 0)
        {
            Console.Error.WriteLine(
                $"GPU {Driver}: no blob for any of the device's shader formats ({SDL_GetGPUShaderFormats(_dev)})");
            return false;
        }
        Console.WriteLine("GPU: " + Driver + ", shaders " + Shaders.Name(_shaderFmt));
        if (window && offscreenWindow)
        {
            Window = SDL_CreateWindow(UELocalization.ViewportCaption(), w, h,
                                      SDL_WindowFlags.SDL_WINDOW_HIDDEN);
            if (Window == null) return false;
            Offscreen = true;
        }
        if (window && !offscreenWindow)
        {
            Window = SDL_CreateWindow(UELocalization.ViewportCaption(), w, h,
                SDL_WindowFlags.SDL_WINDOW_RESIZABLE | SDL_WindowFlags.SDL_WINDOW_HIGH_PIXEL_DENSITY);
            // The window must be claimed for the device before its swapchain can be configured or
            // acquired.
            if (Window == null || !SDL_ClaimWindowForGPUDevice(_dev, Window)) return false;
            // Mailbox is preferred where supported, with vsync as the fallback.
            var mode = SDL_WindowSupportsGPUPresentMode(_dev, Window, SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_MAILBOX)
                ? SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_MAILBOX
                : SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_VSYNC;
            SDL_SetGPUSwapchainParameters(_dev, Window,
                SDL_GPUSwapchainComposition.SDL_GPU_SWAPCHAINCOMPOSITION_SDR, mode);
            // Every pipeline is created against this colour format, so it must be known before
            // CreatePipelines runs.
            _colorFmt = SDL_GetGPUSwapchainTextureFormat(_dev, Window);
        }
        else
        {
            _colorFmt = SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM;
            // Usable both as a render target and as a sampled texture.
            _color = Tex(_colorFmt, w, h, 1, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER
                                           | SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET);
            var tci = new SDL_GPUTransferBufferCreateInfo
            { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_DOWNLOAD, size = (uint)(w * h * 4) };
            _download = SDL_CreateGPUTransferBuffer(_dev, &tci);
        }
        EnsureDepth(w, h);
        // The colour format is set on every path before this, since each pipeline's colour target
        // uses it.
        CreatePipelines();
        _linear = WorldSampler(true);
        // _lastSampler holds the info of the sampler just created, so it must be read right after
        // each WorldSampler call, before the next sampler overwrites it.
        EnhancedSamplerInfo = _lastSampler;
        _linearOriginal = WorldSampler(false);
        OriginalSamplerInfo = _lastSampler;
        _point = Sampler(SDL_GPUFilter.SDL_GPU_FILTER_NEAREST,
            SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_NEAREST,
            SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_REPEAT, 0);
        // Clamped so lightmap, fog and view-target lookups at the edges do not wrap.
        _lmSampler = Sampler(SDL_GPUFilter.SDL_GPU_FILTER_LINEAR,
            SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_NEAREST,
            SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_CLAMP_TO_EDGE, 0);
        // Only pipeline 0 is checked, so a device with some failed pipelines still counts as
        // created.
        return _pipe[0] != null;
    }

    /// <summary>
    /// Creates a single-layer, single-sample 2D texture with the given number of mip levels. The
    /// caller fills it with UploadLevels.
    /// </summary>
    SDL_GPUTexture* Tex(SDL_GPUTextureFormat f, int w, int h, int levels, SDL_GPUTextureUsageFlags usage)
    {
        var ci = new SDL_GPUTextureCreateInfo
        {
            type = SDL_GPUTextureType.SDL_GPU_TEXTURETYPE_2D, format = f, usage = usage,
            width = (uint)w, height = (uint)h, layer_count_or_depth = 1,
            num_levels = (uint)levels, sample_count = SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1
        };
        return SDL_CreateGPUTexture(_dev, &ci);
    }

    void EnsureDepth(int w, int h)
    {
        // Recreated only when the size changes. Every pass clears it, so its contents never carry
        // over.
        if (_depth != null && _depthW == w && _depthH == h) return;
        if (_depth != null) SDL_ReleaseGPUTexture(_dev, _depth);
        _depth = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT, w, h, 1,
                     SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_DEPTH_STENCIL_TARGET);
        _depthW = w; _depthH = h;
    }

    /// <summary>World sampler: linear, mipmapped and anisotropic as
    /// <see cref="RenderRules.WorldSampling"/> says.</summary>
    SDL_GPUSampler* WorldSampler(bool enhanced)
    {
        bool mips;
        int aniso;
        (mips, aniso) = RenderRules.WorldSampling(enhanced, Anisotropy);
        return Sampler(SDL_GPUFilter.SDL_GPU_FILTER_LINEAR,
            mips ? SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_LINEAR
                 : SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_NEAREST,
            SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_REPEAT, aniso);
    }

    /// <summary>
    /// Create info of the last sampler created successfully. After an anisotropy fallback it holds
    /// the settings without anisotropy.
    /// </summary>
    SDL_GPUSamplerCreateInfo _lastSampler;

    /// <summary>No anisotropy where the GPU refuses it: the requested filter
    /// is kept.</summary>
    SDL_GPUSampler* Sampler(SDL_GPUFilter f, SDL_GPUSamplerMipmapMode mm,
                            SDL_GPUSamplerAddressMode am, int anisotropy = 0)
    {
        // Anisotropy is enabled only above 1, so a value of 0 or 1 creates a plain sampler.
        var ci = new SDL_GPUSamplerCreateInfo
        { min_filter = f, mag_filter = f, mipmap_mode = mm, address_mode_u = am,
          address_mode_v = am, address_mode_w = am, min_lod = 0,
          max_lod = 1000, enable_anisotropy = anisotropy > 1, max_anisotropy = anisotropy };
        SDL_GPUSampler* s = SDL_CreateGPUSampler(_dev, &ci);
        if (s != null) _lastSampler = ci;
        // A failure with anisotropy retries once at 0, and that call cannot recurse again. A
        // failure without anisotropy returns null.
        if (s == null && anisotropy > 1)
        {
            Console.Error.WriteLine(
                $"GPU {Driver}: sampler with anisotropy {anisotropy} not created " +
                $"({SDL_GetError()}) — no anisotropy");
            return Sampler(f, mm, am, 0);
        }
        return s;
    }

    /// <summary>24 pipelines: 8 blend groups x {two-sided, back-face culled,
    /// front-face culled}. Culling flips on mirrored views.</summary>
    void CreatePipelines()
    {
        // The fragment shader binds three texture-sampler pairs (surface, lightmap atlas, fog
        // atlas), matching the three bindings pushed per draw.
        SDL_GPUShader* vs = Shader("vs_main", SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_VERTEX, 0, 1);
        SDL_GPUShader* fs = Shader("fs_main", SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_FRAGMENT, 3, 1);
        if (vs == null || fs == null) return;

        // Seven attributes read from one buffer at offsets 0 to 60. They must stay in step with
        // the Vertex struct, whose size gives the pitch.
        var attrs = stackalloc SDL_GPUVertexAttribute[7];
        attrs[0] = new SDL_GPUVertexAttribute { location = 0, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT3, offset = 0 };
        attrs[1] = new SDL_GPUVertexAttribute { location = 1, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 12 };
        attrs[2] = new SDL_GPUVertexAttribute { location = 2, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 20 };
        attrs[3] = new SDL_GPUVertexAttribute { location = 3, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT3, offset = 28 };
        attrs[4] = new SDL_GPUVertexAttribute { location = 4, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 40 };
        attrs[5] = new SDL_GPUVertexAttribute { location = 5, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT3, offset = 48 };
        attrs[6] = new SDL_GPUVertexAttribute { location = 6, buffer_slot = 0,
            format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT, offset = 60 };

        var layout = new SDL_GPUVertexBufferDescription
        { slot = 0, pitch = (uint)sizeof(Vertex), input_rate = SDL_GPUVertexInputRate.SDL_GPU_VERTEXINPUTRATE_VERTEX };

        // For example, m = 13 gives mode 5 in cull group 1: depth-only with back-face culling.
        for (int m = 0; m < 24; m++)
        {
            int mode = m % 8, cull = m / 8;
            var blend = new SDL_GPUColorTargetBlendState();
            // Colour writes are masked off entirely while depth is still written.
            if (mode == 5)
            {
                // Depth only: no colour is written.
                blend.enable_color_write_mask = true;
                blend.color_write_mask = 0;
            }
            else if (mode >= 2)
            {
                blend.enable_blend = true;
                blend.color_blend_op = blend.alpha_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_ADD;
                (int src, int dst) = RenderRules.Blend(mode);
                blend.src_color_blendfactor = Factor(src);
                blend.dst_color_blendfactor = Factor(dst);
                // The target's alpha stays as it is.
                blend.src_alpha_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ZERO;
                blend.dst_alpha_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE;
            }
            var target = new SDL_GPUColorTargetDescription
            { format = _colorFmt, blend_state = blend };
            var pci = new SDL_GPUGraphicsPipelineCreateInfo
            {
                vertex_shader = vs,
                fragment_shader = fs,
                vertex_input_state = new SDL_GPUVertexInputState
                {
                    vertex_buffer_descriptions = &layout, num_vertex_buffers = 1,
                    vertex_attributes = attrs, num_vertex_attributes = 7
                },
                primitive_type = SDL_GPUPrimitiveType.SDL_GPU_PRIMITIVETYPE_TRIANGLELIST,
                rasterizer_state = new SDL_GPURasterizerState
                {
                    fill_mode = SDL_GPUFillMode.SDL_GPU_FILLMODE_FILL,
                    front_face = FrontFace,
                    cull_mode = cull == 0
                        ? SDL_GPUCullMode.SDL_GPU_CULLMODE_NONE
                        : cull == 1
                            ? SDL_GPUCullMode.SDL_GPU_CULLMODE_BACK
                            : SDL_GPUCullMode.SDL_GPU_CULLMODE_FRONT
                },
                depth_stencil_state = new SDL_GPUDepthStencilState
                {
                    enable_depth_test = true,
                    // Opaque modes and the depth-only mode write depth.
                    enable_depth_write = mode < 2 || mode == 5,
                    compare_op = SDL_GPUCompareOp.SDL_GPU_COMPAREOP_LESS_OR_EQUAL
                },
                target_info = new SDL_GPUGraphicsPipelineTargetInfo
                {
                    color_target_descriptions = &target, num_color_targets = 1,
                    depth_stencil_format = SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
                    has_depth_stencil_target = true
                }
            };
            // A failed pipeline is logged and stays null.
            _pipe[m] = SDL_CreateGPUGraphicsPipeline(_dev, &pci);
            DrawLog.Pipe(m, blend.enable_blend, D3DName(blend.src_color_blendfactor),
                         D3DName(blend.dst_color_blendfactor), pci.depth_stencil_state.enable_depth_write,
                         !blend.enable_color_write_mask || blend.color_write_mask != 0);
            if (_pipe[m] == null) Console.Error.WriteLine($"pipeline {m}: {SDL_GetError()}");
        }
    }

    /// <summary>
    /// Translates the D3DBLEND numbers used by RenderRules into SDL factors. Any number without a
    /// case throws.
    /// </summary>
    static SDL_GPUBlendFactor Factor(int d3d) => d3d switch
    {
        2 => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE,
        3 => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_COLOR,
        4 => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_COLOR,
        5 => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_ALPHA,          // D3DBLEND_SRCALPHA
        6 => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_ALPHA,// D3DBLEND_INVSRCALPHA
        9 => SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_DST_COLOR,           // D3DBLEND_DESTCOLOR
        _ => throw new ArgumentOutOfRangeException(nameof(d3d), d3d, "D3DBLEND without an SDL_GPU translation"),
    };

    // ------------------------------------------------------------ level upload

    /// <summary>The mesh of the uploaded level; read again per frame for
    /// the node selection of each view.</summary>
    WorldMesh? _mesh;
    /// <summary>
    /// Each level batch with its resolved texture, in opaque-first order after Upload. Index i
    /// lines up with _uvOff, _animTex, _batches and each view's block of _range.
    /// </summary>
    readonly List<(Batch B, nint Tex)> _draws = new();
    /// <summary>
    /// World and actor textures keyed by TexKey, with "#mip" and the level appended when the first
    /// mip is not 0. They are not released between levels.
    /// </summary>
    readonly Dictionary<string, nint> _textures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per cache key that had no usable image, with the state in parentheses.
    /// </summary>
    public readonly List<string> MissingTextures = new();
    /// <summary>
    /// Paths whose mip chain is shorter than the requested first mip, reported once each.
    /// </summary>
    public readonly HashSet<string> ShortChains = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Textures whose format has no defined picture, reported once each.</summary>
    public readonly HashSet<string> UndefinedFormats = new(StringComparer.OrdinalIgnoreCase);
    public IEnumerable<string> TextureKeys => _textures.Keys;

    /// <summary>
    /// Replaces the current level: releases the level vertex buffer and both atlases, then rebuilds
    /// indices, vertices and textures from the mesh. _atlas2 is released too, so CreateMoverAtlas
    /// must run again for a level with movers.
    /// </summary>
    public void Upload(WorldMesh mesh, LightmapAtlas atlas, UETextureSource src)
    {
        if (_vb != null) { SDL_ReleaseGPUBuffer(_dev, _vb); _vb = null; }
        if (_atlas != null) { SDL_ReleaseGPUTexture(_dev, _atlas); _atlas = null; }
        if (_atlas2 != null) { SDL_ReleaseGPUTexture(_dev, _atlas2); _atlas2 = null; }
        _draws.Clear();
        _dynICount = _dynVCount = 0;
        // Actor mirror keys start after the level's planes, so this count offsets them in
        // SetActors.
        _levelMirrors = mesh.MirrorPlanes.Count;
        _portalOfSurf.Clear();
        // Warp surfaces map to their portal index, which BuildViews uses to tie warp views to
        // portals.
        for (int p = 0; p < mesh.WarpPortals.Count; p++)
            _portalOfSurf[mesh.WarpPortals[p].Surf] = p;
        var indices = new List<uint>();
        // Each batch's First and Count become its slice of the concatenated index list. For
        // example, batches with 6 and 3 indices get (0, 6) and (6, 3).
        foreach (Batch b in mesh.Batches)
        {
            b.First = (uint)indices.Count;
            b.Count = (uint)b.Indices.Count;
            indices.AddRange(b.Indices);
        }
        Vertex[] verts = mesh.Vertices.ToArray();
        _idx = indices.ToArray();
        _nodeCount = mesh.NodeCount;
        _mesh = mesh;
        _vb = Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX, MemoryMarshal.AsBytes(verts.AsSpan()));
        _src = src;
        // Created once and kept for later levels.
        if (_white == null)
        {
            // Missing textures show as magenta.
            _white = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, 1, 1, 1,
                         SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(_white, new[] { (1, 1, new byte[] { 255, 0, 255, 255 }) }, 0, 0);
        }
        _atlasH = atlas.Height;
        _atlas = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, LightmapAtlas.Width, atlas.Height, 1,
                     SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(_atlas, new[] { (LightmapAtlas.Width, atlas.Height, atlas.Rgba) }, 0, 0);
        // Alpha-tested batches use the masked expansion so index 0 turns transparent.
        foreach (Batch b in mesh.Batches)
            _draws.Add((b, TextureFor(b.Material, b.AlphaTest ? TexDraw.Masked : TexDraw.Normal,
                                      TexLod.Client)));
        // Blended batches (Blend 2 and up) go after opaque ones. _batches is rebuilt afterwards in
        // the same order, so both lists index alike.
        SpriteMath.OpaqueFirst(_draws, x => (int)x.B.Blend >= 2, new List<(Batch B, nint Tex)>());
        _batches.Clear();
        foreach (var (b, _) in _draws) _batches.Add(b);
        // Per-draw UV offsets and animated textures are reset to zero for the new batch list.
        _uvOff = new float[_draws.Count * 2];
        _animTex = new nint[_draws.Count];
    }

    /// <summary>How a P8 texture is expanded: opaque, index 0 transparent,
    /// or through the opacity palette.</summary>
    public enum TexDraw { Normal, Masked, Opacity, OpacityMasked }
    /// <summary>
    /// Maps a path and expansion to its cache key. The Normal key is the bare path, and
    /// LoadSyntheticP8 uses the same keys.
    /// </summary>
    internal static string TexKey(string path, TexDraw v) => v switch
    {
        TexDraw.Masked => path + "|masked",
        TexDraw.Opacity => path + "|opacity",
        TexDraw.OpacityMasked => path + "|opacity-masked",
        _ => path
    };

    /// <summary>The configured TextureDetail and SkinDetail.</summary>
    public int TextureDetailLevel => _texDetail;
    public int SkinDetailLevel => _skinDetail;

    /// <summary>Re-resolves every world texture at the mip the new detail
    /// levels select.</summary>
    public void ApplyTextureDetail(int textureDetail, int skinDetail)
    {
        // Nothing changes when both levels are unchanged. Only world batches are re-resolved here;
        // actors resolve their textures on every SetActors.
        if (textureDetail == _texDetail && skinDetail == _skinDetail) return;
        _texDetail = textureDetail; _skinDetail = skinDetail;
        for (int i = 0; i < _draws.Count; i++)
        {
            var b = _draws[i].B;
            // A new first mip yields a different key, so the texture at the new mip is loaded or
            // found in the cache; the old one stays cached.
            _draws[i] = (b, TextureFor(b.Material, b.AlphaTest ? TexDraw.Masked : TexDraw.Normal,
                                       TexLod.Client));
        }
    }

    internal int FirstMip(string path, TexLod lod) =>
        TextureDetail.FirstMip(_src?.Get(path), lod, _texDetail, _skinDetail);

    /// <summary>
    /// Returns a cached texture, or builds and caches one. For example, path "A", Masked and first
    /// mip 2 use the key "A|masked#mip2". A failed load caches the magenta fallback, so it is not
    /// retried.
    /// </summary>
    nint TextureFor(string path, TexDraw variant, TexLod lod = TexLod.Client)
    {
        int first = FirstMip(path, lod);
        string key = first == 0 ? TexKey(path, variant) : TexKey(path, variant) + "#mip" + first;
        if (!_textures.TryGetValue(key, out nint tex))
        {
            // Procedural textures first, then the package image.
            var proc = LoadProc(path);
            tex = proc != null ? (nint)proc : (nint)LoadTexture(_src!, path, variant, first);
            _textures[key] = tex;
        }
        return tex;
    }

    /// <summary>
    /// Creates a single-level RGBA texture of d.Width by d.Height and uploads d.Levels into it.
    /// </summary>
    SDL_GPUTexture* UploadExportedRgba(UETextureSource.TextureData d)
    {
        var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, d.Width, d.Height, 1,
                      SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(tex, d.Levels, 0, 0);
        return tex;
    }

    SDL_GPUTexture* LoadTexture(UETextureSource src, string path, TexDraw variant, int firstMip = 0)
    {
        var d = src.Get(path);
        if (d != null && d.State == "EXPORTED_RGBA")
        {
            // A truecolour texture is always uploaded at full size. A request for a smaller first
            // mip is only reported, once per path.
            if (firstMip > 0 && ShortChains.Add(path))
                Console.Error.WriteLine(
                    $"[Texture] STOP: {path}: Lock gives mip {firstMip}, the port has only mip 0 of a non-P8 texture");
            return UploadExportedRgba(d);
        }
        // These states are reported once per path. They still fall through to the missing-texture
        // fallback below.
        if (d?.State is "DXT1_FATAL" or "NON_P8_UNDEFINED" && UndefinedFormats.Add(path))
            Console.Error.WriteLine(
                $"[Texture] STOP: {path}: {d!.State} — the original D3DDrv has no defined picture for it (UETextureSource.ReadDirect)");
        if (d == null || d.State != "EXPORTED" || d.Levels == null || d.Levels.Length == 0)
        {
            MissingTextures.Add(path + " (" + (d?.State ?? "not found") + ")");
            return _white;
        }
        // The first mip is clamped to the last available level: a request for mip 3 with two
        // levels of data uses mip 1.
        if (firstMip >= d.Levels.Length)
        {
            if (ShortChains.Add(path))
                Console.Error.WriteLine(
                    $"[Texture] STOP: {path}: Lock gives mip {firstMip}, the port has data for {d.Levels.Length} of {d.MipCount}");
            firstMip = d.Levels.Length - 1;
        }
        // The texture's size and level count come from the expanded levels, so it starts at the
        // chosen first mip.
        var levels = ExpandP8(d, variant, firstMip);
        var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, levels[0].Item1,
                      levels[0].Item2, levels.Length, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(tex, levels, 0, 0);
        return tex;
    }

    /// <summary>
    /// Expands palette indices to RGBA for every level from firstMip onward. For example, four
    /// levels with firstMip 1 give three levels.
    /// </summary>
    internal static (int, int, byte[])[] ExpandP8(UETextureSource.TextureData d, TexDraw variant,
                                                  int firstMip = 0)
    {
        bool masked = variant == TexDraw.Masked;
        // Opacity variants take all four bytes from a palette that ActorOpacity derives. Its
        // masking follows either the OpacityMasked variant or the texture's own Masked flag.
        byte[]? opacity = variant is TexDraw.Opacity or TexDraw.OpacityMasked
            ? ActorOpacity.OpacityPalette(d.Palette, variant == TexDraw.OpacityMasked || d.Masked)
            : null;
        var levels = new (int, int, byte[])[d.Levels.Length - firstMip];
        for (int l = 0; l < levels.Length; l++)
        {
            var (w, h, idx) = d.Levels[firstMip + l];
            var rgba = new byte[w * h * 4];
            if (opacity != null)
            {
                // Copies the four RGBA bytes of the opacity entry for each texel: index 5 reads
                // bytes 20 to 23.
                for (int s = 0; s < w * h; s++)
                    opacity.AsSpan(idx[s] * 4, 4).CopyTo(rgba.AsSpan(s * 4));
            }
            else
            {
                for (int s = 0; s < w * h; s++)
                {
                    int p = idx[s];
                    rgba[s * 4] = d.Palette[p * 4];
                    rgba[s * 4 + 1] = d.Palette[p * 4 + 1];
                    rgba[s * 4 + 2] = d.Palette[p * 4 + 2];
                    // True only for the Masked variant of a texture that is not masked itself.
                    // Such a texture takes alpha from its palette.
                    bool paletteAlpha = masked && !d.Masked;
                    // Index 0 becomes transparent black for any masked texture and for the Masked
                    // variant. For example, a Normal expansion of an unmasked texture keeps index
                    // 0's colour but still gets alpha 0 below.
                    if (p == 0 && (paletteAlpha || d.Masked))
                    {
                        rgba[s * 4] = rgba[s * 4 + 1] = rgba[s * 4 + 2] = 0;
                        rgba[s * 4 + 3] = 0;
                        continue;
                    }
                    rgba[s * 4 + 3] = paletteAlpha ? d.Palette[p * 4 + 3] : p == 0 ? (byte)0 : (byte)255;
                }
            }
            levels[l] = (w, h, rgba);
        }
        return levels;
    }

    /// <summary>
    /// Creates a GPU buffer and fills it on its own command buffer, submitted at once. It does not
    /// wait for completion.
    /// </summary>
    SDL_GPUBuffer* Buffer(SDL_GPUBufferUsageFlags usage, ReadOnlySpan<byte> data)
    {
        var bci = new SDL_GPUBufferCreateInfo { usage = usage, size = (uint)data.Length };
        SDL_GPUBuffer* buf = SDL_CreateGPUBuffer(_dev, &bci);
        var tci = new SDL_GPUTransferBufferCreateInfo
        { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD, size = (uint)data.Length };
        SDL_GPUTransferBuffer* stage = SDL_CreateGPUTransferBuffer(_dev, &tci);
        data.CopyTo(new Span<byte>((void*)SDL_MapGPUTransferBuffer(_dev, stage, false), data.Length));
        SDL_UnmapGPUTransferBuffer(_dev, stage);
        SDL_GPUCommandBuffer* cmd = SDL_AcquireGPUCommandBuffer(_dev);
        SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
        var from = new SDL_GPUTransferBufferLocation { transfer_buffer = stage };
        var to = new SDL_GPUBufferRegion { buffer = buf, size = (uint)data.Length };
        SDL_UploadToGPUBuffer(copy, &from, &to, false);
        SDL_EndGPUCopyPass(copy);
        SDL_SubmitGPUCommandBuffer(cmd);
        SDL_ReleaseGPUTransferBuffer(_dev, stage);
        return buf;
    }

    /// <summary>
    /// Packs every level back to back into one transfer buffer with tight rows of width * 4 bytes,
    /// then copies level m to mip m. For example, 8x8 and 4x4 levels take 256 bytes at offset 0 and
    /// 64 at offset 256. The x and y offsets apply to every level, and the texture needs at least
    /// levels.Length mips.
    /// </summary>
    void UploadLevels(SDL_GPUTexture* tex, (int, int, byte[])[] levels, int x = 0, int y = 0)
    {
        int total = 0;
        foreach (var level in levels) total += level.Item3.Length;
        var tci = new SDL_GPUTransferBufferCreateInfo
        { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD, size = (uint)total };
        SDL_GPUTransferBuffer* stage = SDL_CreateGPUTransferBuffer(_dev, &tci);
        byte* map = (byte*)SDL_MapGPUTransferBuffer(_dev, stage, false);
        int at = 0;
        foreach (var level in levels)
        {
            level.Item3.CopyTo(new Span<byte>(map + at, level.Item3.Length));
            at += level.Item3.Length;
        }
        SDL_UnmapGPUTransferBuffer(_dev, stage);
        // Uses its own command buffer, submitted at once, so uploads can happen outside a frame.
        SDL_GPUCommandBuffer* cmd = SDL_AcquireGPUCommandBuffer(_dev);
        SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
        at = 0;
        for (int m = 0; m < levels.Length; m++)
        {
            var from = new SDL_GPUTextureTransferInfo
            { transfer_buffer = stage, offset = (uint)at,
              pixels_per_row = (uint)levels[m].Item1, rows_per_layer = (uint)levels[m].Item2 };
            var to = new SDL_GPUTextureRegion
            { texture = tex, mip_level = (uint)m, x = (uint)x, y = (uint)y,
              w = (uint)levels[m].Item1, h = (uint)levels[m].Item2, d = 1 };
            SDL_UploadToGPUTexture(copy, &from, &to, false);
            at += levels[m].Item3.Length;
        }
        SDL_EndGPUCopyPass(copy);
        SDL_SubmitGPUCommandBuffer(cmd);
        SDL_ReleaseGPUTransferBuffer(_dev, stage);
    }

    // ------------------------------------------------------------ fog atlases
    readonly List<nint> _fogs = new();

    /// <summary>
    /// Releases every fog atlas and records the new size. FogTex recreates the textures lazily at
    /// that size.
    /// </summary>
    public void CreateFogAtlas(FogScene fog)
    {
        foreach (nint t in _fogs) SDL_ReleaseGPUTexture(_dev, (SDL_GPUTexture*)t);
        _fogs.Clear();
        _fogW = FogScene.W;
        _fogH = fog.H;
    }

    /// <summary>The fog atlas of one view frame, created black on first use.</summary>
    SDL_GPUTexture* FogTex(int frame)
    {
        // Creates every missing atlas up to the index requested, each zero-filled, so slots fill
        // in order and all indices below frame are valid.
        while (_fogs.Count <= frame)
        {
            var t = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, _fogW, _fogH, 1,
                        SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(t, new[] { (_fogW, _fogH, new byte[_fogW * _fogH * 4]) }, 0, 0);
            _fogs.Add((nint)t);
        }
        return (SDL_GPUTexture*)_fogs[frame];
    }

    /// <summary>The fog atlas of the view being drawn.</summary>
    SDL_GPUTexture* _fog =>
        FogTex((_curView < _frameOfView.Count ? _frameOfView[_curView] : -1) + 1);

    public void UploadFog(FogScene fog)
    {
        // A fog scene without surfaces leaves the atlases as they are. Otherwise atlas i is
        // written to slot i.
        if (fog.Surfaces.Count == 0) return;
        for (int i = 0; i < fog.Atlases.Count; i++)
            UploadLevels(FogTex(i), new[] { (_fogW, _fogH, fog.Atlases[i]) }, 0, 0);
    }

    // ------------------------------------------------------------ lightmap tiles

    public void CreateMoverAtlas(LightmapAtlas atlas)
    {
        // The previous mover atlas is not released here; Upload releases it when a level is
        // replaced.
        _atlas2 = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, LightmapAtlas.Width, atlas.Height, 1,
                      SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(_atlas2, new[] { (LightmapAtlas.Width, atlas.Height, atlas.Rgba) }, 0, 0);
    }

    /// <summary>
    /// Forwards a runtime's tiles. A null runtime reaches the early return and resets
    /// TilesLastFrame to 0.
    /// </summary>
    public void UpdateTiles(LightmapAtlas atlas, LevelSurfLightmapRuntime? lm, bool moverAtlas = false)
        => UpdateTiles(atlas, lm?.Tiles, moverAtlas);

    /// <summary>Writes changed tiles into the atlas and uploads only their
    /// rectangles.</summary>
    public void UpdateTiles(LightmapAtlas atlas, IReadOnlyList<LevelSurfLightmapRuntime.Tile>? list,
                            bool moverAtlas)
    {
        // Reset even when nothing is uploaded, so the counter reflects this call only.
        TilesLastFrame = 0;
        if (list == null || list.Count == 0) return;
        var rects = new List<(int X, int Y, int W, int H)>();
        int bytes = 0;
        foreach (var tile in list)
        {
            // atlas.Write updates the CPU copy and gives the rectangle to upload. A false return
            // means nothing needs uploading for that tile.
            if (atlas.Write(tile, out int x, out int y, out int w, out int h))
            {
                rects.Add((x, y, w, h));
                bytes += w * h * 4;
            }
        }
        if (bytes == 0) return;
        TilesLastFrame = rects.Count;
        var tci = new SDL_GPUTransferBufferCreateInfo
        { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD, size = (uint)bytes };
        SDL_GPUTransferBuffer* stage = SDL_CreateGPUTransferBuffer(_dev, &tci);
        byte* map = (byte*)SDL_MapGPUTransferBuffer(_dev, stage, false);
        int at = 0;
        foreach (var (x, y, w, h) in rects)
        {
            // Each rectangle is packed with tight rows, read from the atlas at stride
            // LightmapAtlas.Width * 4. For example, x = 10, y = 20, w = 4, h = 2 copies 16 bytes
            // from row 20 and 16 from row 21, 32 bytes in all.
            for (int r = 0; r < h; r++)
            {
                new ReadOnlySpan<byte>(atlas.Rgba, ((y + r) * LightmapAtlas.Width + x) * 4, w * 4)
                    .CopyTo(new Span<byte>(map + at, w * 4));
                at += w * 4;
            }
        }
        SDL_UnmapGPUTransferBuffer(_dev, stage);
        // Its own command buffer, submitted at once, so tile updates do not depend on the frame's
        // command buffer.
        SDL_GPUCommandBuffer* cmd = SDL_AcquireGPUCommandBuffer(_dev);
        SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
        at = 0;
        foreach (var (x, y, w, h) in rects)
        {
            var from = new SDL_GPUTextureTransferInfo
            { transfer_buffer = stage, offset = (uint)at, pixels_per_row = (uint)w, rows_per_layer = (uint)h };
            var to = new SDL_GPUTextureRegion
            { texture = moverAtlas ? _atlas2 : _atlas, x = (uint)x, y = (uint)y,
              w = (uint)w, h = (uint)h, d = 1 };
            SDL_UploadToGPUTexture(copy, &from, &to, false);
            // The offset advances by the same w * h * 4 bytes that the packing loop wrote for this
            // rectangle.
            at += w * h * 4;
        }
        SDL_EndGPUCopyPass(copy);
        SDL_SubmitGPUCommandBuffer(cmd);
        SDL_ReleaseGPUTransferBuffer(_dev, stage);
    }

    // --------------------------------------------------- animated actor meshes
    readonly List<(uint First, uint Count, nint Tex, int Mode, int Frag, bool Mover,
                   float UOff, float VOff, bool Cull, bool Fog, int Group, bool NoSmooth,
                   bool AlphaTest, int Mirror, int PolyFlags, int FrameView)> _actorDraws = new();
    /// <summary>
    /// Grown only, by at least doubling. SetActors fills the first _dynVCount and _dynICount
    /// entries.
    /// </summary>
    Vertex[] _dynV = Array.Empty<Vertex>();
    uint[] _dynI = Array.Empty<uint>();
    /// <summary>
    /// Scratch list handed to SpriteMath.OpaqueFirst so it need not allocate per frame.
    /// </summary>
    readonly List<(uint First, uint Count, nint Tex, int Mode, int Frag, bool Mover,
                   float UOff, float VOff, bool Cull, bool Fog, int Group, bool NoSmooth,
                   bool AlphaTest, int Mirror, int PolyFlags, int FrameView)> _actorScratch = new();

    /// <summary>Per dynamic draw, the actor that issued it; kept only while
    /// logging.</summary>
    readonly Dictionary<uint, ActorDraw> _logSrc = new();
    /// <summary>
    /// Two floats (U, V) per world draw. _animTex holds the animated frame texture per draw, with 0
    /// meaning use the batch's own texture.
    /// </summary>
    float[] _uvOff = Array.Empty<float>();
    nint[] _animTex = Array.Empty<nint>();
    /// <summary>
    /// The camera's 4x4 rows from cam.Rows. _clip holds the current view's clip plane, all zeros in
    /// the main pass.
    /// </summary>
    readonly float[] _rows = new float[16];
    float[] _clip = new float[4];

    /// <summary>
    /// Per-frame counters of world draws panned or animated and of child views drawn, by kind.
    /// </summary>
    public int PannedBatches, AnimatedBatches, MirrorPasses, WarpPasses, SkyPasses;

    /// <summary>
    /// Pipeline mode for an actor blend. Any blend without a case, including the default, draws
    /// opaque in mode 0.
    /// </summary>
    static int ModeOf(ActorBlend b) => b switch
    {
        ActorBlend.Masked => 1,
        ActorBlend.Modulated => 3,
        ActorBlend.Translucent => 4,
        ActorBlend.AlphaBlend => 6,
        _ => 0
    };

    /// <summary>
    /// Fog is applied only to opaque and masked actor draws.
    /// </summary>
    static bool FogAllowed(ActorBlend b) => b == default(ActorBlend) || b == ActorBlend.Masked;

    /// <summary>
    /// Draws with a world mode expand like world batches. Other actors use the masked expansion for
    /// alpha test, which wins over the AlphaBlend opacity variants.
    /// </summary>
    static TexDraw TexDrawOf(ActorDraw d)
    {
        if (d.WorldMode >= 0)
            return d.AlphaTest ? TexDraw.Masked : TexDraw.Normal;
        if (d.AlphaTest) return TexDraw.Masked;
        return d.Blend == ActorBlend.AlphaBlend
            ? (d.OpacityMasked ? TexDraw.OpacityMasked : TexDraw.Opacity)
            : TexDraw.Normal;
    }

    /// <summary>
    /// Copies all actor geometry into one vertex and index array, rebasing each draw's indices by
    /// its vertex offset. For example, after a first draw of 4 vertices and 6 indices, a second
    /// draw's indices 0, 1, 2 become 4, 5, 6 stored from position 6. UploadActors sends the result
    /// on the next DrawScene.
    /// </summary>
    public void SetActors(List<ActorDraw> draws)
    {
        _actorDraws.Clear();
        _logSrc.Clear();
        int verts = 0, indices = 0;
        foreach (var d in draws)
        {
            verts += d.Vertices.Count;
            indices += d.Indices.Count;
        }
        // Grows to the larger of the need and twice the old size: 100 existing vertices and a need
        // of 150 allocate 200.
        if (_dynV.Length < verts) _dynV = new Vertex[Math.Max(verts, _dynV.Length * 2)];
        if (_dynI.Length < indices) _dynI = new uint[Math.Max(indices, _dynI.Length * 2)];
        int v = 0, i = 0;
        foreach (var d in draws)
        {
            // A draw without indices is skipped, and its vertices are not copied either.
            if (d.Indices.Count == 0) continue;
            nint tex = TextureFor(d.Texture, TexDrawOf(d), d.Lod);
            d.Vertices.CopyTo(_dynV, v);
            for (int k = 0; k < d.Indices.Count; k++)
                _dynI[i + k] = d.Indices[k] + (uint)v;
            // World-mode draws use that mode and fragment 1 when unlit, else 0. Other actors map
            // their blend through ModeOf and RenderRules.ActorFrag.
            int mode = d.WorldMode >= 0 ? d.WorldMode : ModeOf(d.Blend);
            int frag = d.WorldMode >= 0 ? (!d.Lightmapped ? 1 : 0)
                                        : RenderRules.ActorFrag(d.Blend == ActorBlend.Modulated);
            bool fog = d.WorldMode < 0 && FogAllowed(d.Blend);
            if (DrawLog.Path != null) _logSrc[(uint)i] = d;
            // Actor culling is on only for one-sided draws without a world mode. An actor's mirror
            // plane is numbered after the level's planes.
            _actorDraws.Add(((uint)i, (uint)d.Indices.Count, tex, mode, frag, d.MoverAtlas,
                             d.UvOffU, d.UvOffV, !d.TwoSided && d.WorldMode < 0, fog, d.Group,
                             d.NoSmooth, d.AlphaTest,
                             d.MirrorPlane >= 0 ? _levelMirrors + d.MirrorPlane : -1,
                             d.PolyFlags, d.FrameView));
            v += d.Vertices.Count;
            i += d.Indices.Count;
        }
        _dynVCount = v;
        _dynICount = i;
        // Blended actor draws go after opaque ones, except those in groups that RenderRules marks
        // as actor groups, which keep their order.
        SpriteMath.OpaqueFirst(_actorDraws,
            x => x.Mode >= 2 && !RenderRules.IsActorGroup(x.Group), _actorScratch);
    }

    /// <summary>
    /// D3DBLEND-style names for SDL factors, used only in draw logs.
    /// </summary>
    static string D3DName(SDL_GPUBlendFactor f) => f switch
    {
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ZERO => "ZERO",
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE => "ONE",
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_COLOR => "SRCCOLOR",
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_COLOR => "INVSRCCOLOR",
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_ALPHA => "SRCALPHA",
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_ALPHA => "INVSRCALPHA",
        SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_DST_COLOR => "DESTCOLOR",
        _ => f.ToString()
    };

    /// <summary>
    /// Expands a draw's index range into positions and colours for the draw log. One entry per
    /// index, so shared vertices repeat.
    /// </summary>
    List<(float, float, float, float, float, float)> DynVerts(uint first, uint count)
    {
        var list = new List<(float, float, float, float, float, float)>((int)count);
        for (uint k = first; k < first + count; k++)
        {
            Vertex vx = _dynV[(int)_dynI[(int)k]];
            list.Add((vx.X, vx.Y, vx.Z, vx.R, vx.G, vx.B));
        }
        return list;
    }

    /// <summary>
    /// Reallocates when the buffer is missing or too small, growing to the larger of the need and
    /// twice the capacity: capacity 1000 and a need of 1500 give 2000. Old contents are discarded,
    /// so callers upload the full data after it.
    /// </summary>
    void EnsureDyn(ref SDL_GPUBuffer* buf, ref uint cap, uint need, SDL_GPUBufferUsageFlags usage)
    {
        if (need <= cap && buf != null) return;
        if (buf != null) SDL_ReleaseGPUBuffer(_dev, buf);
        cap = Math.Max(need, cap * 2);
        var ci = new SDL_GPUBufferCreateInfo { usage = usage, size = cap };
        buf = SDL_CreateGPUBuffer(_dev, &ci);
    }

    /// <summary>
    /// One transfer buffer carries the vertices first and the indices after them, at offset vBytes.
    /// Both copies go into one copy pass on the frame's command buffer.
    /// </summary>
    void UploadActors(SDL_GPUCommandBuffer* cmd)
    {
        if (_dynICount == 0) return;
        uint vBytes = (uint)(_dynVCount * sizeof(Vertex));
        uint iBytes = (uint)(_dynICount * 4);
        EnsureDyn(ref _dvb, ref _dvbCap, vBytes, SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX);
        EnsureDyn(ref _dib, ref _dibCap, iBytes, SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_INDEX);
        var tci = new SDL_GPUTransferBufferCreateInfo
        { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD, size = vBytes + iBytes };
        SDL_GPUTransferBuffer* stage = SDL_CreateGPUTransferBuffer(_dev, &tci);
        byte* map = (byte*)SDL_MapGPUTransferBuffer(_dev, stage, false);
        fixed (Vertex* src = _dynV)
            System.Buffer.MemoryCopy(src, map, vBytes, vBytes);
        fixed (uint* src = _dynI)
            System.Buffer.MemoryCopy(src, map + vBytes, iBytes, iBytes);
        SDL_UnmapGPUTransferBuffer(_dev, stage);
        SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
        var vFrom = new SDL_GPUTransferBufferLocation { transfer_buffer = stage };
        var vTo = new SDL_GPUBufferRegion { buffer = _dvb, size = vBytes };
        SDL_UploadToGPUBuffer(copy, &vFrom, &vTo, true);
        var iFrom = new SDL_GPUTransferBufferLocation { transfer_buffer = stage, offset = vBytes };
        var iTo = new SDL_GPUBufferRegion { buffer = _dib, size = iBytes };
        SDL_UploadToGPUBuffer(copy, &iFrom, &iTo, true);
        SDL_EndGPUCopyPass(copy);
        SDL_ReleaseGPUTransferBuffer(_dev, stage);
    }

    /// <summary>Per frame: animated texture frames of drawn materials and
    /// panned UV offsets.</summary>
    public void AnimateWorld(float levelTime, UETextureAnim? anim, double wallSeconds)
    {
        // The arrays are reallocated, and so cleared, when the draw count changes, for example
        // after LoadSynthetic added draws.
        if (_uvOff.Length != _draws.Count * 2)
        {
            _uvOff = new float[_draws.Count * 2];
            _animTex = new nint[_draws.Count];
        }
        anim?.BeginFrame(wallSeconds);
        PannedBatches = AnimatedBatches = 0;
        float u = 0, v = 0;
        for (int i = 0; i < _draws.Count; i++)
        {
            var b = _draws[i].B;
            // Only materials drawn this frame are animated, so unseen animated textures are not
            // loaded.
            if (anim != null && _drawnTex.Contains(b.Material) && anim.IsAnimated(b.Material))
            {
                string frame = anim.CurrentFrame(b.Material);
                _animTex[i] = TextureFor(frame, b.AlphaTest ? TexDraw.Masked : TexDraw.Normal,
                                         TexLod.Client);
                AnimatedBatches++;
            }
            if (b.PanFlags != 0)
            {
                // Pan offsets come in texels and are divided by the texture size into UV: 32
                // texels on a 256-wide texture give 0.125.
                SurfacePan.Pan(b.PanFlags, 0, 0, levelTime, b.PanSpeedU, b.PanSpeedV, out u, out v);
                _uvOff[i * 2] = u / b.TexW;
                _uvOff[i * 2 + 1] = v / b.TexH;
                PannedBatches++;
            }
        }
    }

    // ----------------------------------------------- per-level mirror surfaces
    //
    /// <summary>Mirror planes of the level; actor mirror keys follow them.</summary>
    int _levelMirrors;
    /// <summary>
    /// View kinds that ChildOf takes and that _views record, used to pick the child-view target and
    /// the counter each pass adds to.
    /// </summary>
    const int KindMirror = 1, KindWarp = 2, KindSky = 3;

    public int ViewsSampled => _sampledViews.Count;

    /// <summary>
    /// Views of the current frame from the tree. Index 0 is the main view, and _frameOfView maps
    /// each view to its frame index.
    /// </summary>
    List<ViewTree.View> _views => _tree.Views;
    List<int> _frameOfView => _tree.FrameOf;

    /// <summary>Warp portal index by surface.</summary>
    readonly Dictionary<int, int> _portalOfSurf = new();

    // ------------------------------------------------------------ view order
    readonly ViewTree _tree = new();
    /// <summary>
    /// The child view of the current view for a kind and key, or a negative value when there is
    /// none.
    /// </summary>
    int ChildOf(int kind, int key) => _tree.ChildOf(_curView, kind, key);

    IReadOnlyList<ViewFrame> _frameViews = Array.Empty<ViewFrame>();
    Func<ViewSource, int> _mirrorKey = _ => -1;
    /// <summary>
    /// One render target per view index, all of the same size. Index 0 stays null since the main
    /// view draws into the frame's target.
    /// </summary>
    SDL_GPUTexture*[] _viewRt = new SDL_GPUTexture*[0];
    readonly HashSet<string> _viewRefusals = new();
    readonly float[] _viewRows = new float[16];
    /// <summary>
    /// Child views that some draw sampled this frame, counted by ViewsSampled.
    /// </summary>
    readonly HashSet<int> _sampledViews = new();
    int _viewW, _viewH, _curView;
    IReadOnlyList<DrawnWorld>? _drawn;
    readonly HashSet<string> _drawnTex = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Batch> _batches = new();
    readonly List<uint> _wIdx = new();
    (uint, uint)[] _range = Array.Empty<(uint, uint)>();
    bool[] _mask = Array.Empty<bool>();
    List<int>[] _logSurfs = Array.Empty<List<int>>();
    SDL_GPUBuffer* _wib;
    uint _wibCap;

    public void SetViews(IReadOnlyList<ViewFrame>? views, Func<ViewSource, int> mirrorKey)
    {
        // A null list becomes empty, so BuildViews then builds only the main view from the frame
        // views.
        _frameViews = views ?? Array.Empty<ViewFrame>();
        _mirrorKey = mirrorKey;
    }

    public void SetDrawn(IReadOnlyList<DrawnWorld> drawn, IReadOnlyList<string>? drawnTextures)
    {
        // The drawn list and texture set are kept by reference and copy respectively. They drive
        // node selection and which materials animate and tick.
        _drawn = drawn;
        _drawnTex.Clear();
        if (drawnTextures != null)
            foreach (string t in drawnTextures) _drawnTex.Add(t);
    }

    DrawnWorld DrawnOfView(int vi)
    {
        // Slot is the frame index plus one, so a view without a frame reads slot 0. A slot past
        // the list draws nothing.
        int slot = (vi < _frameOfView.Count ? _frameOfView[vi] : -1) + 1;
        if (_drawn == null || slot >= _drawn.Count) return DrawnWorld.Empty;
        return _drawn[slot];
    }

    /// <summary>Selects, per view, the index ranges of every batch.</summary>
    void BuildWorldIndices()
    {
        // All views append into one _wIdx list, and _range records each view's offsets into it. A
        // single index buffer therefore serves every pass.
        int n = _draws.Count;
        int views = _views.Count;
        if (_range.Length < views * n) _range = new (uint, uint)[views * n];
        if (_mask.Length != _nodeCount * 4) _mask = new bool[_nodeCount * 4];
        if (DrawLog.On && _logSurfs.Length < views * n) _logSurfs = new List<int>[views * n];
        _wIdx.Clear();
        for (int v = 0; v < views; v++)
        {
            // The mesh counters are read before and after Select. An increase means this view hit
            // that case, and Refuse reports it once.
            int backZone = _mesh?.UnportedBackZone ?? 0;
            int reflag = _mesh?.UnknownReflag ?? 0;
            if (WorldMesh.Select(_batches, _idx, DrawnOfView(v), _mask, _wIdx, _range, v * n,
                                 DrawLog.On ? _logSurfs : null, _mesh) > 0)
                Refuse($"view {v}: Core drew level nodes outside the mesh's {_nodeCount} nodes (model mismatch) — not drawn");
            if ((_mesh?.UnknownReflag ?? 0) > reflag)
                Refuse("Core reflagged a level node with flags the mesh has no run for — drawn with its surface flags");
            if ((_mesh?.UnportedBackZone ?? 0) > backZone)
                Refuse("a node on a zone boundary drawn from behind has no back run (back side fully covered in the coplanar cut) — lit with its front zone");
        }
    }

    /// <summary>
    /// Uploads this frame's selected world indices into _wib on the frame's command buffer. It must
    /// run before the first render pass, like the other uploads.
    /// </summary>
    void UploadWorldIndices(SDL_GPUCommandBuffer* cmd)
    {
        if (_wIdx.Count == 0) return;
        uint need = (uint)(_wIdx.Count * 4);
        EnsureDyn(ref _wib, ref _wibCap, need, SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_INDEX);
        var tci = new SDL_GPUTransferBufferCreateInfo
        { usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD, size = need };
        SDL_GPUTransferBuffer* stage = SDL_CreateGPUTransferBuffer(_dev, &tci);
        byte* map = (byte*)SDL_MapGPUTransferBuffer(_dev, stage, false);
        fixed (uint* src = CollectionsMarshal.AsSpan(_wIdx))
            System.Buffer.MemoryCopy(src, map, need, need);
        SDL_UnmapGPUTransferBuffer(_dev, stage);
        SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
        var from = new SDL_GPUTransferBufferLocation { transfer_buffer = stage };
        var to = new SDL_GPUBufferRegion { buffer = _wib, size = need };
        SDL_UploadToGPUBuffer(copy, &from, &to, true);
        SDL_EndGPUCopyPass(copy);
        SDL_ReleaseGPUTransferBuffer(_dev, stage);
    }

    /// <summary>
    /// Multiplies each of the root's four rows by the view's affine transform: the 3x3 part mixes
    /// the row's x, y and z, and the row's fourth value is added to the translation. With M as
    /// identity, o equals root.
    /// </summary>
    static void RowsOf(float[] root, in Affine m, float[] o)
    {
        for (int c = 0; c < 4; c++)
        {
            float x = root[c * 4], y = root[c * 4 + 1], z = root[c * 4 + 2], t = root[c * 4 + 3];
            o[c * 4] = x * m.M00 + y * m.M10 + z * m.M20;
            o[c * 4 + 1] = x * m.M01 + y * m.M11 + z * m.M21;
            o[c * 4 + 2] = x * m.M02 + y * m.M12 + z * m.M22;
            o[c * 4 + 3] = x * m.M03 + y * m.M13 + z * m.M23 + t;
        }
    }

    /// <summary>
    /// Reports each distinct message once per renderer lifetime and never stops drawing.
    /// </summary>
    void Refuse(string why)
    {
        // Each refusal is reported once.
        if (_viewRefusals.Add(why))
            Console.Error.WriteLine("[Views] STOP: " + why);
    }

    /// <summary>Builds the view tree from the frame's views, mapping warp
    /// surfaces to their portals.</summary>
    void BuildViews() => _tree.Build(_frameViews, s =>
        _portalOfSurf.TryGetValue(s, out int p) ? p : -1,
        _mirrorKey, Refuse);

    /// <summary>
    /// A size change releases every view target. The array then grows to the view count, keeping
    /// existing targets and never allocating index 0.
    /// </summary>
    void EnsureViewRts(int w, int h)
    {
        if (_viewW != w || _viewH != h)
        {
            foreach (var x in _viewRt) if (x != null) SDL_ReleaseGPUTexture(_dev, x);
            _viewRt = new SDL_GPUTexture*[0];
            _viewW = w; _viewH = h;
        }
        if (_viewRt.Length >= _views.Count) return;
        var n = new SDL_GPUTexture*[_views.Count];
        for (int i = 0; i < _viewRt.Length; i++) n[i] = _viewRt[i];
        for (int i = Math.Max(1, _viewRt.Length); i < n.Length; i++)
            n[i] = Tex(_colorFmt, w, h, 1, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET
                                         | SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        _viewRt = n;
    }

    /// <summary>
    /// Without gamma, or when EnsureGamma cannot prepare _gammaSrc for this size, the scene goes
    /// straight to the target. Otherwise it is drawn into _gammaSrc and copied through DrawGamma.
    /// </summary>
    void Draw(SDL_GPUCommandBuffer* cmd, SDL_GPUTexture* target, int w, int h, Camera cam)
    {
        if (MathF.Abs(GammaExponent - 1) < 1e-6f || !EnsureGamma(w, h))
        { DrawScene(cmd, target, w, h, cam); return; }
        DrawScene(cmd, _gammaSrc, w, h, cam);
        DrawGamma(cmd, target);
    }
    /// <summary>
    /// Records one frame: uploads first, since copy passes cannot sit inside render passes, then
    /// child views, the main pass and the HUD, in that order.
    /// </summary>
    void DrawScene(SDL_GPUCommandBuffer* cmd, SDL_GPUTexture* target, int w, int h, Camera cam)
    {
        // The depth texture must match the target size, since every pass uses it.
        EnsureDepth(w, h);
        UploadActors(cmd);
        UploadHud(cmd);
        if (HideWorld)
        {
            // Skip the world: clear, then draw the HUD.
            SDL_EndGPURenderPass(
                BeginPass(cmd, target, clearColor: true));
            DrawHud(cmd, target, w, h);
            return;
        }
        // Sixteen floats per push. Slots 0 to 7 are set per draw, 8 to 11 hold the clip plane, 12
        // and 13 the reciprocal target size, and 14 the fog-layer flag.
        float* fu = stackalloc float[16];                           // 64-byte Frag uniform
        SDL_GPUTextureSamplerBinding* b = stackalloc SDL_GPUTextureSamplerBinding[3];

        // Camera rows for this target size. The view passes derive their own rows from these.
        cam.Rows(w, h, _rows);
        // Views must be built before the targets are sized and indices selected, since both depend
        // on the view count.
        BuildViews();
        EnsureViewRts(w, h);
        BuildWorldIndices();
        UploadWorldIndices(cmd);

        // Every view's fog atlas exists before any pass samples it.
        for (int v = 0; v < _views.Count; v++) FogTex(_frameOfView[v] + 1);

        // ------------------------------------------------- view passes
        // Each mirror, warp and sky view renders into its own target before
        // the main pass, which samples them.
        MirrorPasses = WarpPasses = SkyPasses = 0;
        _sampledViews.Clear();
        // Reverse allocation order: a child view is drawn before the parent
        // that samples it.
        for (int vi = _views.Count - 1; vi >= 1; vi--)
        {
            var view = _views[vi];
            // The view's transform is composed onto the camera rows and pushed as the vertex
            // uniform for every draw of this pass.
            RowsOf(_rows, in view.M, _viewRows);
            fixed (float* s = _viewRows)
                SDL_PushGPUVertexUniformData(cmd, 0, (nint)s, 64);
            // The view's clip plane: normal, then distance.
            _clip[0] = view.ClipN.x; _clip[1] = view.ClipN.y;
            _clip[2] = view.ClipN.z; _clip[3] = view.ClipD;
            _curView = vi;
            DrawLog.Pass = ViewName(vi);
            if (DrawLog.On) LogView(vi, cam);

            // Each child target is cleared to opaque black before drawing.
            SDL_GPURenderPass* pass = BeginPass(cmd, _viewRt[vi], clearColor: true);
            DrawGroups(cmd, pass, fu, b);
            SDL_EndGPURenderPass(pass);

            // Kinds other than mirror and warp count as sky.
            if (view.Kind == KindMirror) MirrorPasses++;
            else if (view.Kind == KindWarp) WarpPasses++;
            else SkyPasses++;
        }

        // The main pass.
        _curView = 0;
        // A zero clip plane for the main pass.
        _clip[0] = _clip[1] = _clip[2] = _clip[3] = 0;
        fixed (float* s = _rows) SDL_PushGPUVertexUniformData(cmd, 0, (nint)s, 64);
        DrawLog.Pass = "main";
        var main = BeginPass(cmd, target, clearColor: true);
        // Set right before the main pass. SetClip takes the reciprocal target size from these.
        _screenW = w; _screenH = h;
        DrawGroups(cmd, main, fu, b);
        SDL_EndGPURenderPass(main);

        // ------------------------------------------------- HUD / on-screen
        DrawHud(cmd, target, w, h);
    }

    /// <summary>A view's name is the chain of its ancestors' names.</summary>
    string ViewName(int vi)
    {
        // For example, a mirror view 3 nested under warp view 1 on surface 12 is named
        // "warp12/mirror3".
        if (vi == 0) return "main";
        var v = _views[vi];
        string n = v.Kind == KindMirror ? "mirror" + vi
                 : v.Kind == KindWarp ? "warp" + WarpSurf(vi) : "sky";
        return v.Parent != 0 ? ViewName(v.Parent) + "/" + n : n;
    }

    /// <summary>The surface of a warp view's first source, or -1.</summary>
    int WarpSurf(int vi)
    {
        // Reads the frame view behind view vi. A warp with no sources gives -1.
        var s = _frameViews[_frameOfView[vi]].Sources;
        return s != null && s.Length > 0 ? s[0].Surf : -1;
    }

    /// <summary>
    /// Logs a view's name, parent, kind, warp surface, zone, eye position and origin. The eye is
    /// the camera for a top-level view and the parent frame's origin otherwise.
    /// </summary>
    void LogView(int vi, Camera cam)
    {
        var v = _views[vi];
        var f = _frameViews[_frameOfView[vi]];
        var eye = v.Parent == 0 ? new UEVector(cam.X, cam.Y, cam.Z)
                                : _frameViews[_frameOfView[v.Parent]].Coords.Origin;
        DrawLog.View(ViewName(vi), ViewName(v.Parent),
                     v.Kind == KindMirror ? "mirror" : v.Kind == KindWarp ? "warp" : "sky",
                     v.Kind == KindWarp ? WarpSurf(vi) : 0, f.Zone, eye,
                     f.Coords.Origin);
        if (v.Kind == KindMirror) DrawLog.MirrorPlane(vi, ViewName(vi),
                                                      v.ClipN, v.ClipD);
    }

    int _screenW, _screenH;

    /// <summary>The clip plane's A..D and the reciprocal target size.</summary>
    void SetClip(float* fu)
    {
        // Overwrites slots 8 to 15 on every draw, including the fog flag in slot 14. A zero target
        // size gives a reciprocal of 0 instead of dividing by zero.
        fu[8] = _clip[0]; fu[9] = _clip[1]; fu[10] = _clip[2]; fu[11] = _clip[3];
        fu[12] = _screenW > 0 ? 1f / _screenW : 0;
        fu[13] = _screenH > 0 ? 1f / _screenH : 0;
        fu[14] = fu[15] = 0;
    }

    /// <summary>
    /// Groups 0 to 3 in order, the world of each group before its actors, so later groups draw over
    /// earlier ones.
    /// </summary>
    void DrawGroups(SDL_GPUCommandBuffer* cmd, SDL_GPURenderPass* pass, float* fu,
                    SDL_GPUTextureSamplerBinding* b)
    {
        // World then actors, group by group.
        for (int g = 0; g < 4; g++)
        {
            DrawWorld(cmd, pass, fu, b, g);
            DrawActors(cmd, pass, fu, b, g);
        }
    }

    void DrawActors(SDL_GPUCommandBuffer* cmd, SDL_GPURenderPass* pass, float* fu,
                    SDL_GPUTextureSamplerBinding* b, int group)
    {
        // Flipped views swap back-face culling for front-face culling on culled actor draws.
        bool flip = _views.Count > _curView && _views[_curView].Flip;
        if (_dynICount <= 0) return;
        var vbB = new SDL_GPUBufferBinding { buffer = _dvb };
        var ibB = new SDL_GPUBufferBinding { buffer = _dib };
        SDL_BindGPUVertexBuffers(pass, 0, &vbB, 1);
        SDL_BindGPUIndexBuffer(pass, &ibB, SDL_GPUIndexElementSize.SDL_GPU_INDEXELEMENTSIZE_32BIT);
        int lastPipe = -1;
        // An actor draw tied to a frame view is drawn only in views of that frame. int.MinValue
        // means it is drawn in every view.
        int curLevel = _curView < _frameOfView.Count ? _frameOfView[_curView] : -1;
        foreach (var (first, count, tex, mode, frag, mover, uOff, vOff, cull, fog, grp,
                      noSmooth, alphaTest, mirror, polyFlags, frameView) in _actorDraws)
        {
            if (grp != group || (frameView != int.MinValue
                && frameView != curLevel)) continue;
            var mirrorView = mirror >= 0 ? ChildOf(KindMirror, mirror) : -1;
            if (mirrorView >= 0)
            {
                // The reflection uses the mode-0 pipeline of the draw's cull group: for example, a
                // culled draw in a flipped view uses pipeline 16.
                int mp = (cull ? flip ? 2 : 1 : 0) * 8;
                if (mp != lastPipe) { SDL_BindGPUGraphicsPipeline(pass, _pipe[mp]); lastPipe = mp; }
                fu[0] = 4; fu[1] = 0;
                fu[2] = Dbg == "red" || (Dbg == "movers" && mover) ? 1f : 0f;
                fu[3] = 0; fu[4] = uOff; fu[5] = vOff;
                fu[6] = 0; fu[7] = 0;
                SetClip(fu);
                SDL_PushGPUFragmentUniformData(cmd, 0, (nint)fu, 64);
                _sampledViews.Add(mirrorView);
                // The mirror's view target replaces the actor texture and is read with the clamped
                // linear sampler.
                b[0] = new SDL_GPUTextureSamplerBinding { texture = _viewRt[mirrorView], sampler = _lmSampler };
                b[1] = new SDL_GPUTextureSamplerBinding { texture = _atlas2 != null ? _atlas2 : _atlas, sampler = _lmSampler };
                b[2] = new SDL_GPUTextureSamplerBinding { texture = _fog, sampler = _lmSampler };
                SDL_BindGPUFragmentSamplers(pass, 0, b, 3);
                if (DrawLog.On) DrawLog.Draw("MIRRORREFL", grp, mp, false,
                    polyFlags, "mirror" + mirrorView, _logSrc.GetValueOrDefault(first)?.LogOwner, null,
                    count, "");
                SDL_DrawGPUIndexedPrimitives(pass, count, 1, first, 0, 0);
                // After the reflection, the mirror surface itself is drawn on top only when its
                // poly flags allow.
                if (!RenderRules.MirrorSurfaceDrawn(polyFlags)) continue;
            }
            // For example, a culled draw with mode 4 in a flipped view uses pipeline 2 * 8 + 4 =
            // 20.
            int pipeIndex = (cull ? flip ? 2 : 1 : 0) * 8 + mode;
            if (pipeIndex != lastPipe) { SDL_BindGPUGraphicsPipeline(pass, _pipe[pipeIndex]); lastPipe = pipeIndex; }
            fu[0] = frag; fu[1] = alphaTest ? 1 : 0;
            fu[2] = Dbg == "red" || (Dbg == "movers" && mover) ? 1f : 0f;
            fu[3] = 0; fu[4] = uOff; fu[5] = vOff;
            fu[6] = fog ? 1 : 0;
            // Slot 7 is set only for mode 6, the AlphaBlend mode.
            fu[7] = mode == 6 ? 1 : 0;
            SetClip(fu);
            SDL_PushGPUFragmentUniformData(cmd, 0, (nint)fu, 64);
            // NoSmooth draws use point sampling. Others follow the world sampler setting.
            b[0] = new SDL_GPUTextureSamplerBinding { texture = (SDL_GPUTexture*)tex, sampler = noSmooth ? _point : World };
            // Actor draws take their lightmap from the mover atlas when one exists, otherwise from
            // the level atlas.
            b[1] = new SDL_GPUTextureSamplerBinding { texture = _atlas2 != null ? _atlas2 : _atlas, sampler = _lmSampler };
            // The fog atlas is bound every draw so a view pass uses its own.
            b[2] = new SDL_GPUTextureSamplerBinding { texture = _fog, sampler = _lmSampler };
            SDL_BindGPUFragmentSamplers(pass, 0, b, 3);
            if (DrawLog.On)
            {
                var src = _logSrc.GetValueOrDefault(first);
                if (src != null)
                    DrawLog.Draw(src.LogKind ?? "MESH", grp, pipeIndex, alphaTest, polyFlags,
                                 src.Texture, src.LogOwner, null, count,
                                 DrawLog.Geom(_curView == 0 ? _rows : _viewRows,
                                              DynVerts(first, count), pipeIndex / 8));
            }
            SDL_DrawGPUIndexedPrimitives(pass, count, 1, first, 0, 0);
        }
    }

    /// <summary>
    /// Colour is cleared to opaque black or loaded. Depth is always cleared to 1 and never stored,
    /// so each pass starts with a fresh depth buffer.
    /// </summary>
    SDL_GPURenderPass* BeginPass(SDL_GPUCommandBuffer* cmd, SDL_GPUTexture* target, bool clearColor)
    {
        var color = new SDL_GPUColorTargetInfo
        {
            texture = target,
            clear_color = new SDL_FColor { r = 0, g = 0, b = 0, a = 1 },
            load_op = clearColor ? SDL_GPULoadOp.SDL_GPU_LOADOP_CLEAR : SDL_GPULoadOp.SDL_GPU_LOADOP_LOAD,
            store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_STORE
        };
        var depth = new SDL_GPUDepthStencilTargetInfo
        {
            texture = _depth,
            clear_depth = 1,
            load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_CLEAR,
            store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_DONT_CARE,
            stencil_load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_DONT_CARE,
            stencil_store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_DONT_CARE
        };
        return SDL_BeginGPURenderPass(cmd, &color, 1, &depth);
    }

    /// <summary>
    /// Draws this view's world batches of one group from the shared _wib. Every world pipeline
    /// index used here is in cull group 0, so world surfaces are never culled.
    /// </summary>
    void DrawWorld(SDL_GPUCommandBuffer* cmd, SDL_GPURenderPass* pass, float* fu,
                   SDL_GPUTextureSamplerBinding* b, int group)
    {
        if (_wIdx.Count == 0) return;
        var vbB = new SDL_GPUBufferBinding { buffer = _vb };
        var ibB = new SDL_GPUBufferBinding { buffer = _wib };
        SDL_BindGPUVertexBuffers(pass, 0, &vbB, 1);
        SDL_BindGPUIndexBuffer(pass, &ibB, SDL_GPUIndexElementSize.SDL_GPU_INDEXELEMENTSIZE_32BIT);

        int lastPipe = -1;
        for (int i = 0; i < _draws.Count; i++)
        {
            var (b0, srcTex) = _draws[i];
            nint tex = _animTex[i] != 0 ? _animTex[i] : srcTex;
            if (b0.Group != group) continue;
            var (first, count) = _range[_curView * _draws.Count + i];
            // A batch with no selected indices in this view is skipped.
            if (count == 0) continue;
            // Warp portals, mirrors and backdrops sample their child view.
            var mirrorView = b0.WarpPortal >= 0 ? ChildOf(KindWarp, b0.WarpPortal)
                           : b0.MirrorPlane >= 0 ? ChildOf(KindMirror, b0.MirrorPlane)
                           : b0.Backdrop ? ChildOf(KindSky, 0) : -1;
            // A warp portal without a child view is not drawn at all, not even its surface.
            if (b0.WarpPortal >= 0 && mirrorView < 0) continue;
            // Pass 0 draws the child view's image onto the surface. Pass 1 draws the surface
            // itself. Without a child view only pass 1 runs.
            for (int pass2 = mirrorView < 0 ? 1 : 0; pass2 < 2; pass2++)
            {
                bool reflection = pass2 == 0;
                // After a reflection, warp and backdrop surfaces stop, as do mirrors whose poly
                // flags do not draw the surface.
                if (!reflection && mirrorView >= 0
                    && (b0.WarpPortal >= 0 || b0.Backdrop || !RenderRules.MirrorSurfaceDrawn(b0.PolyFlags)))
                    break;
                if (reflection) _sampledViews.Add(mirrorView);
                nint bindTex = reflection ? (nint)_viewRt[mirrorView] : tex;
                // Reflections use pipeline 0. A backdrop without a sky view uses the depth-only
                // mode 5. Other batches use their blend as the mode.
                int pipeIndex = reflection ? 0
                    : b0.Backdrop ? 5 : (int)b0.Blend;
                if (pipeIndex != lastPipe) { SDL_BindGPUGraphicsPipeline(pass, _pipe[pipeIndex]); lastPipe = pipeIndex; }
                fu[0] = reflection ? 4 : b0.Unlit ? 1 : 0;
                fu[1] = reflection || !b0.AlphaTest ? 0 : 1;
                // The ZALMERA_DBG values: "red" sets 1, "tex" sets -1 and "lm" sets fu[3].
                fu[2] = Dbg == "red" ? 1 : Dbg == "tex" ? -1 : 0;
                fu[3] = Dbg == "lm" ? 1 : 0;
                fu[4] = _uvOff[i * 2]; fu[5] = _uvOff[i * 2 + 1];
                fu[6] = b0.SpecialLit ? 1 : 0;
                fu[7] = 0;
                SetClip(fu);
                bool fogPass = !reflection && b0.FogPass;
                // Set after SetClip, which zeroes slot 14, so the flag reaches the shader for this
                // draw.
                if (fogPass) fu[14] = 1;
                SDL_PushGPUFragmentUniformData(cmd, 0, (nint)fu, 64);
                b[0] = new SDL_GPUTextureSamplerBinding { texture = (SDL_GPUTexture*)bindTex,
                    sampler = reflection ? _lmSampler : b0.NoSmooth ? _point : World };
                b[1] = new SDL_GPUTextureSamplerBinding { texture = _atlas, sampler = _lmSampler };
                b[2] = new SDL_GPUTextureSamplerBinding { texture = _fog, sampler = _lmSampler };
                SDL_BindGPUFragmentSamplers(pass, 0, b, 3);
                if (DrawLog.On) DrawLog.Draw(!reflection ? "WORLD"
                    : b0.WarpPortal >= 0 ? "WARPREFL" : "MIRRORREFL", b0.Group,
                    pipeIndex, !reflection && b0.AlphaTest, b0.PolyFlags,
                    !reflection ? b0.Material : (b0.WarpPortal >= 0
                        ? "warp" + WarpSurf(mirrorView) : "mirror" + mirrorView),
                    $"{b0.At.x:F0},{b0.At.y:F0},{b0.At.z:F0}", _logSurfs[_curView * _draws.Count + i], count, "");
                SDL_DrawGPUIndexedPrimitives(pass, count, 1, first, 0, 0);
                if (fogPass)
                {
                    // Second pass over the same surface: the fog layer.
                    SDL_BindGPUGraphicsPipeline(pass, _pipe[7]);
                    lastPipe = 7;
                    fu[0] = 3; fu[1] = 0;
                    SDL_PushGPUFragmentUniformData(cmd, 0, (nint)fu, 64);
                    if (DrawLog.On) DrawLog.Draw("WORLDFOG", b0.Group, 7, false,
                        0x10000000, b0.Material, $"{b0.At.x:F0},{b0.At.y:F0},{b0.At.z:F0}",
                        _logSurfs[_curView * _draws.Count + i], count, "");
                    SDL_DrawGPUIndexedPrimitives(pass, count, 1, first, 0, 0);
                }
            }
        }
    }

    /// <summary>Wait for the GPU to complete and return tightly packed RGBA.</summary>
    public void RenderOffscreen(Camera cam, out byte[] rgba, bool download = true)
    {
        // rgba stays null when download is false.
        rgba = null!;
        SDL_GPUCommandBuffer* cmd = SDL_AcquireGPUCommandBuffer(_dev);
        // Draws into the offscreen target at Width by Height, whatever the window size.
        Draw(cmd, _color, Width, Height, cam);

        if (download)
        {
            SDL_GPUCopyPass* copy = SDL_BeginGPUCopyPass(cmd);
            var src = new SDL_GPUTextureRegion
            { texture = _color, w = (uint)Width, h = (uint)Height, d = 1 };
            var dst = new SDL_GPUTextureTransferInfo { transfer_buffer = _download };
            // Copies the whole target into _download on the same command buffer, after the render
            // passes.
            SDL_DownloadFromGPUTexture(copy, &src, &dst);
            SDL_EndGPUCopyPass(copy);
        }

        SDL_GPUFence* fence = SDL_SubmitGPUCommandBufferAndAcquireFence(cmd);
        // Blocks until the GPU finishes, so _download holds the frame before it is mapped.
        SDL_WaitForGPUFences(_dev, true, &fence, 1);
        SDL_ReleaseGPUFence(_dev, fence);

        if (!download) return;
        rgba = new byte[Width * Height * 4];
        new ReadOnlySpan<byte>((void*)SDL_MapGPUTransferBuffer(_dev, _download, false), rgba.Length).CopyTo(rgba);
        SDL_UnmapGPUTransferBuffer(_dev, _download);
    }

    /// <summary>
    /// Renders one frame to the window. When no swapchain texture is available, for example while
    /// minimised, the empty command buffer is submitted and nothing is drawn.
    /// </summary>
    public void RenderToWindow(Camera cam)
    {
        // An offscreen window has no swapchain: draw into the color target like
        // RenderOffscreen and present nothing.
        if (Offscreen) { RenderOffscreen(cam, out _, false); return; }
        SDL_GPUCommandBuffer* cmd = SDL_AcquireGPUCommandBuffer(_dev);
        SDL_GPUTexture* tex;
        uint ww, wh;
        if (!SDL_WaitAndAcquireGPUSwapchainTexture(cmd, Window, &tex, &ww, &wh)
            || tex == null)
        {
            SDL_SubmitGPUCommandBuffer(cmd);
            return;
        }
        // Draws at the swapchain texture's size, which can differ from Width and Height after a
        // resize.
        Draw(cmd, tex, (int)ww, (int)wh, cam);
        SDL_SubmitGPUCommandBuffer(cmd);
    }

    /// <summary>
    /// Builds a level from caller-given vertices, indices, textures and atlases instead of a
    /// WorldMesh. Each draw gets one run over its own node, and every draw slot selects all nodes.
    /// </summary>
    internal void LoadSynthetic(Vertex[] verts, uint[] idx,
        (int W, int H, byte[] Rgba) atlas, (int W, int H, byte[] Rgba) fog,
        List<(Batch B, (int, int, byte[])[] Levels)> draws, Dictionary<string, (int, int, byte[])> actorTextures,
        List<(UEVector Base, UEVector Normal)>? mirrorPlanes,
        List<WarpPortal>? portals = null)
    {
        _vb = Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX, MemoryMarshal.AsBytes(verts.AsSpan()));
        _idx = idx;
        _nodeCount = draws.Count;
        for (int i = 0; i < draws.Count; i++)
        {
            draws[i].B.Runs.Clear();
            // Batch i covers node i with its whole index count, so node i selects exactly that
            // batch.
            draws[i].B.Runs.Add((i, i, 0, (int)draws[i].B.Count));
        }
        // One all-nodes view per slot.
        var all = new DrawnWorld(Enumerable.Range(0, draws.Count).ToArray(), Array.Empty<ViewSource>(),
                                 Array.Empty<int>(), null, null);
        // Eight slots of the same all-nodes set, enough for the main view and up to seven frame
        // views.
        _drawn = Enumerable.Repeat(all, 8).ToArray();

        _atlasH = atlas.H;
        _atlas = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, atlas.W, atlas.H, 1,
                     SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(_atlas, new[] { atlas });
        _fogW = fog.W; _fogH = fog.H;
        // The fog image goes into slot 0, which DrawnOfView and _fog use for views without a
        // frame.
        UploadLevels(FogTex(0), new[] { fog });

        foreach (var (b, levels) in draws)
        {
            var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, levels[0].Item1, levels[0].Item2,
                          levels.Length, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(tex, levels);
            _draws.Add((b, (nint)tex));
        }
        foreach (var (p, img) in actorTextures)
        {
            var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, img.Item1, img.Item2, 1,
                          SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(tex, new[] { img });
            // Actor textures are cached under the bare path, the key TexKey gives for the Normal
            // variant at mip 0.
            _textures[p] = (nint)tex;
        }

        // Rebuilt from _draws so indices line up, and the per-draw arrays are sized to match.
        _batches.Clear();
        foreach (var (b, _) in _draws) _batches.Add(b);
        _uvOff = new float[_draws.Count * 2];
        _animTex = new nint[_draws.Count];
        _levelMirrors = mirrorPlanes?.Count ?? 0;
        _portalOfSurf.Clear();
        for (int p = 0; p < (portals?.Count ?? 0); p++) _portalOfSurf[portals![p].Surf] = p;
    }

    /// <summary>
    /// Sets a world draw's UV offset directly. A later AnimateWorld overwrites it for panned
    /// batches.
    /// </summary>
    internal void SetUvOffset(int draw, float u, float v)
    { _uvOff[draw * 2] = u; _uvOff[draw * 2 + 1] = v; }

    internal bool HudReady() => EnsureHud();
    /// <summary>
    /// Places an RGBA image in the HUD cache under the same key HudTexture uses for a non-glyph
    /// path.
    /// </summary>
    internal void LoadSyntheticHud(string path, int w, int h, byte[] rgba)
    {
        var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, w, h, 1,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        UploadLevels(tex, new[] { (w, h, rgba) }, 0, 0);
        // The key HudTexture uses for a non-glyph path.
        _hudTex["hud|" + path] = (nint)tex;
    }

    internal bool SkyDrawn => SkyPasses > 0;

    /// <summary>
    /// Expands and caches all four variants at mip 0, so any TexDraw lookup of path with detail at
    /// mip 0 finds a texture.
    /// </summary>
    internal void LoadSyntheticP8(string path, UETextureSource.TextureData d)
    {
        foreach (var v in Enum.GetValues<TexDraw>())
        {
            var levels = ExpandP8(d, v);
            var tex = Tex(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R8G8B8A8_UNORM, levels[0].Item1,
                levels[0].Item2, levels.Length, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
            UploadLevels(tex, levels);
            _textures[TexKey(path, v)] = (nint)tex;
        }
    }
}
