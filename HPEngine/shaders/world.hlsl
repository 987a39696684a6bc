// The world set: level surfaces and actors. The vertex uniform is the four view-projection rows; the
// fragment shader samples the texture (t0), the lightmap atlas (t1) and the fog atlas (t2) and reads 16
// floats: [0] mode (0 lightmapped, 1 unlit, 2 lit actor, 3 fog layer, 4 a child view's target in screen
// space), [1] alpha test, [2] debug (1 red, -1 texture alone), [3] lightmap debug, [4..5] UV pan offset,
// [6] fog on (actors), [7] alpha-blended actor, [8..11] clip plane (n·p + d < 0 is cut), [12..13] 1/width,
// 1/height, [14] fog drawn by a pass of its own.

struct VsIn
{
    [[vk::location(0)]] float3 pos : TEXCOORD0;
    [[vk::location(1)]] float2 uv : TEXCOORD1;
    [[vk::location(2)]] float2 lmUv : TEXCOORD2;
    [[vk::location(3)]] float3 light : TEXCOORD3;
    [[vk::location(4)]] float2 fogUv : TEXCOORD4;
    [[vk::location(5)]] float3 fog : TEXCOORD5;
    [[vk::location(6)]] float alpha : TEXCOORD6;
};

struct VsOut
{
    float4 pos : SV_Position;
    [[vk::location(0)]] float3 world : TEXCOORD0;
    [[vk::location(1)]] float2 uv : TEXCOORD1;
    [[vk::location(2)]] float2 lmUv : TEXCOORD2;
    [[vk::location(3)]] float3 light : TEXCOORD3;
    [[vk::location(4)]] float2 fogUv : TEXCOORD4;
    [[vk::location(5)]] float3 fog : TEXCOORD5;
    [[vk::location(6)]] float alpha : TEXCOORD6;
};

[[vk::binding(0, 1)]] cbuffer View : register(b0, space1) { float4 rows[4]; };

VsOut vs_main(VsIn i)
{
    VsOut o;
    float4 p = float4(i.pos, 1);
    o.pos = float4(dot(rows[0], p), dot(rows[1], p), dot(rows[2], p), dot(rows[3], p));
    o.world = i.pos;
    o.uv = i.uv;
    o.lmUv = i.lmUv;
    o.light = i.light;
    o.fogUv = i.fogUv;
    o.fog = i.fog;
    o.alpha = i.alpha;
    return o;
}

[[vk::binding(0, 2)]] Texture2D tex : register(t0, space2);
[[vk::binding(0, 2)]] SamplerState texSmp : register(s0, space2);
[[vk::binding(1, 2)]] Texture2D lightmap : register(t1, space2);
[[vk::binding(1, 2)]] SamplerState lightmapSmp : register(s1, space2);
[[vk::binding(2, 2)]] Texture2D fogmap : register(t2, space2);
[[vk::binding(2, 2)]] SamplerState fogmapSmp : register(s2, space2);
[[vk::binding(0, 3)]] cbuffer Draw : register(b0, space3) { float4 u[4]; };

float4 fs_main(VsOut i) : SV_Target
{
    float mode = u[0].x;
    if (dot(u[2].xyz, i.world) + u[2].w < 0)
        discard;
    if (mode == 3)
        return fogmap.Sample(fogmapSmp, i.fogUv);
    if (mode == 4)
        return float4(tex.Sample(texSmp, i.pos.xy * u[3].xy).rgb, 1);
    // The mip level is the floor of the texel-to-pixel ratio's log2: a nearest-mip sampler rounds it,
    // so a bias of -0.5 makes the rounding a floor (and a linear-mip sampler blends from that level).
    float4 t = tex.SampleBias(texSmp, i.uv + u[1].xy, -0.5);
    // Under a debug view nothing is cut.
    bool debug = u[0].z != 0 || u[0].w != 0;
    if (u[0].y != 0 && !debug && t.a < 0.5)
        discard;
    if (u[0].z > 0)
        return float4(1, 0, 0, 1);
    if (u[0].z < 0)
        return float4(t.rgb, 1);
    float3 lm = lightmap.Sample(lightmapSmp, i.lmUv).rgb;
    if (u[0].w != 0)
        return float4(min(lm * 2, 1), 1);
    if (mode == 0)
    {
        // A lightmap value of 63.75 leaves the texel as it is.
        float3 c = min(t.rgb * lm * (255.0 / 63.75), 1);
        if (u[3].z == 0)
        {
            float4 f = fogmap.Sample(fogmapSmp, i.fogUv);
            c = c * (1 - f.a) + f.rgb;
        }
        return float4(c, 1);
    }
    if (mode == 1)
        return float4(t.rgb, 1);
    // A lit actor: the vertex light scales the texel, fog is added, and an alpha-blended one takes its
    // texel alpha times its vertex alpha.
    float3 lit = saturate(t.rgb * i.light + (u[1].z != 0 ? i.fog : 0));
    return float4(lit, u[1].w != 0 ? t.a * i.alpha : 1);
}
