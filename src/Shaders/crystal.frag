#version 330 core
// Prism Crystal: a faceted glass crystal (a hexagonal prism with pointed ends) spins in the dark.
// A white beam strikes it from the left and leaves to the right as a fan of palette spectra.
// Inside the crystal each colour band is refracted by a slightly different amount, so the lights
// seen through it split into rainbows; u_disp sets how far the colours spread.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_disp;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

const int MARCH_STEPS = 64;
const int INNER_STEPS = 16;
const int BANDS = 6;
const float BOUND = 1.6;            // radius of a sphere around the crystal
const vec3 SOURCE = normalize(vec3(-1.0, 0.25, -0.35)); // towards the beam's light

mat3 spin;                          // world to crystal rotation, set once per pixel in main

mat3 rotation(float yaw, float tilt)
{
    float cy = cos(yaw), sy = sin(yaw), ct = cos(tilt), st = sin(tilt);
    return mat3(cy, 0.0, sy, 0.0, 1.0, 0.0, -sy, 0.0, cy) * mat3(ct, st, 0.0, -st, ct, 0.0, 0.0, 0.0, 1.0);
}

// Signed distance (a safe bound outside, exact inside) to a hexagonal prism with pointed ends.
float map(vec3 p)
{
    vec3 q = abs(spin * p);
    const vec2 k = vec2(-0.8660254, 0.5);
    q.xz -= 2.0 * min(dot(k, q.xz), 0.0) * k;   // fold the six sides onto one
    return max(q.z - 0.5, q.z * 0.8 + q.y * 0.6 - 0.9);
}

#include "raymarch.glsl"

// White light around the crystal: the beam's bright source, a lattice of bright light strips
// and a dim glow that grows upwards.
float environment(vec3 d)
{
    float source = pow(max(dot(d, SOURCE), 0.0), 40.0) * 8.0;
    float strips = smoothstep(0.75, 0.95, sin(d.x * 17.0 + d.y * 5.0)) + smoothstep(0.8, 0.97, sin(d.y * 13.0 - d.z * 9.0));
    return source + 0.8 * strips * (0.6 + 0.4 * d.y) + 0.08 + 0.08 * d.y;
}

// The backdrop in screen space: dusty air, the incoming white beam and the outgoing spectrum fan.
vec3 backdrop(vec2 p, float yaw)
{
    float dust = 0.6 + 0.8 * fbm(p * 4.0 + vec2(u_time * 0.05, u_seed * 50.0), 3);
    vec3 col = vec3(0.01, 0.012, 0.02) * dust;
    vec2 from = vec2(-1.0, 0.3);
    vec2 along = -from;
    float s = clamp(dot(p - from, along) / dot(along, along), 0.0, 1.0);
    float beam = exp(-pow(length(p - from - along * s) / 0.012, 2.0)) * step(p.x, 0.0);
    col += vec3(1.0) * beam * dust;
    if (p.x > 0.0)
    {
        // The fan swings a little as the faces turn; u_disp widens it.
        float angle = atan(p.y, p.x) + 0.25 - 0.08 * sin(yaw * 2.0);
        float w = angle / (0.22 * u_disp) + 0.5;
        float fade = smoothstep(0.0, 0.1, w) * smoothstep(1.0, 0.9, w) * smoothstep(0.1, 0.35, p.x) / (1.0 + p.x);
        col += palette(u_palette, w * 0.9) * fade * dust * 0.8;
    }
    return col;
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    float yaw = u_time * 0.6 + u_seed * 6.2831853;
    spin = rotation(yaw, 0.9 + 0.25 * sin(u_time * 0.37 + u_seed * 11.0));
    vec3 col = backdrop(p, yaw);

    vec3 ro = vec3(0.0, 0.0, -5.0), rd = normalize(vec3(p, 1.6));
    float b = dot(ro, rd), c = dot(ro, ro) - BOUND * BOUND;
    if (b * b - c > 0.0)
    {
        float t = -b - sqrt(b * b - c), d = 1.0;
        for (int i = 0; i < MARCH_STEPS && d > 0.001 && t < 7.0; i++)
        {
            d = map(ro + rd * t);
            t += d;
        }
        if (d <= 0.001)
        {
            vec3 pos = ro + rd * t, n = calcNormal(pos, 0.001);
            float fresnel = 0.04 + 0.96 * pow(1.0 - max(dot(-rd, n), 0.0), 5.0);
            // Follow the middle colour through the glass to find where light leaves it.
            vec3 inside = refract(rd, n, 1.0 / 1.5), q = pos - n * 0.002;
            for (int i = 0; i < INNER_STEPS; i++) q += inside * max(-map(q), 0.01);
            vec3 exitNormal = -calcNormal(q, 0.001);
            // Each band bends by its own index of refraction and takes its colour from the palette.
            vec3 light = vec3(0.0), weight = vec3(0.0);
            for (int i = 0; i < BANDS; i++)
            {
                float w = float(i) / float(BANDS - 1);
                float ior = 1.5 + (w - 0.5) * 0.18 * u_disp;
                vec3 r = refract(rd, n, 1.0 / ior);
                vec3 leaving = refract(r, exitNormal, ior);
                if (dot(leaving, leaving) == 0.0) leaving = reflect(r, exitNormal); // total internal reflection
                vec3 band = palette(u_palette, w * 0.9);
                light += band * environment(leaving);
                weight += band;
            }
            vec3 glass = light / max(weight, vec3(0.05)) * vec3(0.92, 0.95, 1.0);
            col = mix(glass, vec3(environment(reflect(rd, n))), fresnel) + 0.03 * (1.0 - abs(n.z));
        }
    }
    o_color = vec4(col * u_brightness, 1.0);
}
