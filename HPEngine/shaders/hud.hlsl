// The HUD set: screen quads in pixels, one texture. The vertex uniform is the target size in pixels
// (1 by 1 for the gamma copy, whose positions are fractions of the target); the fragment uniform is
// (mode, alpha clip, gamma exponent, 0), the modes 0 texture times colour, 1 translucent, 2 modulated,
// 3 gamma.

struct VsIn
{
    [[vk::location(0)]] float2 pos : TEXCOORD0;
    [[vk::location(1)]] float2 uv : TEXCOORD1;
    [[vk::location(2)]] float4 color : TEXCOORD2;
};

struct VsOut
{
    float4 pos : SV_Position;
    [[vk::location(0)]] float2 uv : TEXCOORD0;
    [[vk::location(1)]] float4 color : TEXCOORD1;
};

[[vk::binding(0, 1)]] cbuffer Target : register(b0, space1) { float4 target; };

VsOut vs_main(VsIn i)
{
    VsOut o;
    o.pos = float4(i.pos.x / target.x * 2 - 1, 1 - i.pos.y / target.y * 2, 0, 1);
    o.uv = i.uv;
    o.color = i.color;
    return o;
}

[[vk::binding(0, 2)]] Texture2D tex : register(t0, space2);
[[vk::binding(0, 2)]] SamplerState smp : register(s0, space2);
[[vk::binding(0, 3)]] cbuffer Mode : register(b0, space3) { float4 mode; };

float4 fs_main(VsOut i) : SV_Target
{
    float4 t = tex.Sample(smp, i.uv);
    if (mode.x == 3)
        return float4(pow(t.rgb, mode.z), 1);
    if (mode.y != 0 && t.a < 0.5)
        discard;
    if (mode.x == 1)
        return float4(t.rgb * i.color.rgb, 1);
    if (mode.x == 2)
        return float4(t.rgb, 1);
    return t * i.color;
}
