#version 330 core
// Living Star: a slowly turning star whose surface churns with boiling granulation and bright
// active regions, darkened towards the limb, wrapped in a corona with flares licking outwards.
// Flare activity makes the active regions hotter and the flares taller and brighter; the speed
// slider arrives already folded into u_time.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_activity;
uniform float u_seed;

#include "palette.glsl"
#include "noise3d.glsl"

const float RADIUS = 0.33;

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    float r = length(p);
    float t = u_time;
    vec3 seed = vec3(u_seed * 131.0, u_seed * 71.0, 0.0);
    vec3 col;

    if (r < RADIUS)
    {
        // Point on the visible hemisphere, turned about the vertical axis as the star rotates.
        vec3 n = vec3(p, sqrt(RADIUS * RADIUS - r * r)) / RADIUS;
        float a = t * 0.05;
        vec3 s = vec3(n.x * cos(a) + n.z * sin(a), n.y, n.z * cos(a) - n.x * sin(a)) + seed;
        float cells = fbm(s * 13.0 + vec3(0.0, 0.0, t * 0.3), 4);
        float churn = fbm(s * 2.5 + cells * 0.8 - vec3(t * 0.05), 3);
        float flareZone = smoothstep(0.55, 0.8, churn) * u_activity;
        float heat = clamp(0.35 + 1.3 * (cells - 0.5) + 0.4 * flareZone - 0.25 * smoothstep(0.45, 0.25, churn), 0.0, 1.0);
        float limb = 0.35 + 0.65 * pow(n.z, 0.5);
        col = palette(u_palette, 0.05 + 0.3 * heat) * (0.8 + 1.0 * heat);
        col += vec3(1.0, 0.92, 0.75) * pow(heat, 2.0) * (0.5 + 0.5 * u_activity);
        col *= limb;
    }
    else
    {
        // Corona and flares: noise streams flowing outwards along the radius.
        float h = r - RADIUS;
        float flame = fbm(vec3(p / r * 6.0, h * 2.5 - t * 0.3) + seed, 3);
        float reach = 0.04 + 0.09 * u_activity * smoothstep(0.35, 0.75, flame);
        float corona = exp(-h / reach) * (0.4 + 1.2 * smoothstep(0.4, 0.8, flame));
        float glow = exp(-h * 12.0) * 0.3;
        col = palette(u_palette, 0.15 + 0.3 * flame) * (corona + glow);
    }

    o_color = vec4(col * u_brightness, 1.0);
}
