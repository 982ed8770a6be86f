#version 330 core
// Ocean: open sea under a low sun, seen from a camera gliding over the waves. The surface is a
// height field of crossing wave trains (sharper, narrower crests as choppiness rises) found by a
// bracketed ray search; it reflects the palette-tinted sky, glows through its crests and fades
// into haze at the horizon. Wave speed sets how fast the swell travels.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_choppy;
uniform float u_wind;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

const float FAR = 260.0;

// One wave train: long crests along x, broken up by noise; a higher exponent narrows the crests.
float waves(vec2 uv, float sharp)
{
    uv += valueNoise(uv) * 1.3;
    float along = pow(0.5 + 0.5 * cos(uv.x), sharp);
    return along * (0.65 + 0.35 * cos(uv.y * 0.7));
}

float seaHeight(vec2 p, int octaves)
{
    const mat2 turn = mat2(0.6, 0.8, -0.8, 0.6);
    float t = u_time * u_wind * 1.2;
    float freq = 0.16, amp = 1.6, sharp = u_choppy, h = 0.0;
    p += u_seed * 500.0;
    for (int i = 0; i < 5; i++)
    {
        if (i >= octaves) break;
        h += amp * waves(p * freq + vec2(t, 0.0), sharp);
        p = turn * p;
        freq *= 1.8;
        amp *= 0.4;
        sharp = mix(sharp, 1.0, 0.25);
        t *= 1.3;
    }
    return h - 1.0;
}

vec3 sky(vec3 rd, vec3 sun)
{
    vec3 horizon = mix(vec3(1.0, 0.85, 0.7), palette(u_palette, 0.1), 0.5);
    vec3 zenith = palette(u_palette, 0.6) * 0.6;
    vec3 col = mix(horizon, zenith, 1.0 - exp(-max(rd.y, 0.0) * 6.0));
    float s = max(dot(rd, sun), 0.0);
    return col + vec3(1.0, 0.85, 0.6) * (pow(s, 8000.0) * 4.0 + pow(s, 12.0) * 0.35);
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    float angle = u_seed * 6.2831853;
    vec3 sun = normalize(vec3(sin(angle) * 0.9, 0.13, 1.0));
    vec3 ro = vec3(0.0, 4.0 + 0.3 * sin(u_time * 0.3), u_time * 2.0);
    vec3 rd = normalize(vec3(p.x, p.y - 0.12 + 0.01 * sin(u_time * 0.5), 1.5));

    vec3 col = sky(rd, sun);
    // Bracket the crossing between the eye (above the water) and the far point, then refine.
    float t0 = 0.0, d0 = ro.y - seaHeight(ro.xz, 2);
    float t1 = FAR;
    vec3 far = ro + rd * t1;
    float d1 = far.y - seaHeight(far.xz, 2);
    if (d1 < 0.0)
    {
        float t = t1;
        for (int i = 0; i < 9; i++)
        {
            t = mix(t0, t1, d0 / (d0 - d1));
            vec3 q = ro + rd * t;
            float d = q.y - seaHeight(q.xz, 2);
            if (d > 0.0) { t0 = t; d0 = d; } else { t1 = t; d1 = d; }
        }
        vec3 pos = ro + rd * t;
        float e = 0.02 + 0.002 * t;
        float h = seaHeight(pos.xz, 5);
        vec3 n = normalize(vec3(h - seaHeight(pos.xz + vec2(e, 0.0), 5), e, h - seaHeight(pos.xz + vec2(0.0, e), 5)));

        float fresnel = clamp(pow(1.0 - max(dot(n, -rd), 0.0), 4.0) * 0.6, 0.0, 1.0);
        vec3 deep = palette(u_palette, 0.55) * 0.12 + vec3(0.0, 0.02, 0.04);
        vec3 body = palette(u_palette, 0.45) * 0.5;
        vec3 water = deep + body * max(h + 0.8, 0.0) * 0.3 * (0.3 + 0.7 * max(dot(n, sun), 0.0));
        vec3 r = reflect(rd, n);
        r.y = abs(r.y);
        col = mix(water, sky(r, sun), fresnel);
        col += vec3(1.0, 0.9, 0.7) * pow(max(dot(r, sun), 0.0), 80.0) * 1.5;
        col = mix(col, sky(vec3(rd.x, 0.0, rd.z), sun), 1.0 - exp(-t * 0.006));
    }
    else if (rd.y < 0.0)
        col = sky(vec3(rd.x, 0.0, rd.z), sun);

    o_color = vec4(pow(col, vec3(0.85)) * u_brightness, 1.0);
}
