#version 330 core
// Volumetric Clouds: looking up into a layer of drifting cumulus. Each ray is marched through
// the cloud slab in a fixed number of steps, integrating 3D fBm density with one sun-ward
// sample per step for self-shadowing, over a palette-tinted sky with a sun and horizon haze.
// Coverage lowers the density threshold; speed scales the wind that carries the clouds.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_coverage;
uniform float u_speed;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"
#include "noise3d.glsl"

const float BASE = 2.0, TOP = 3.4;
const int STEPS = 16;

float density(vec3 p, int octaves)
{
    vec3 wind = vec3(1.0, 0.1, 0.35) * u_time * u_speed * 0.25;
    float h = (p.y - BASE) / (TOP - BASE);
    float shape = smoothstep(0.0, 0.2, h) * smoothstep(1.0, 0.45, h);
    float n = fbm(p * vec3(0.55, 0.9, 0.55) + wind + u_seed * 97.0, octaves);
    float threshold = 0.72 - 0.5 * u_coverage;
    return max(n * shape - threshold * (0.6 + 0.4 * shape), 0.0) * 12.0;
}

vec3 sky(vec3 rd, vec3 sun)
{
    vec3 horizon = mix(vec3(0.95, 0.9, 0.85), palette(u_palette, 0.1), 0.35);
    vec3 zenith = palette(u_palette, 0.6) * 0.75;
    vec3 col = mix(horizon, zenith, 1.0 - exp(-max(rd.y, 0.0) * 3.0));
    float s = max(dot(rd, sun), 0.0);
    return col + vec3(1.0, 0.9, 0.7) * (pow(s, 5000.0) * 3.0 + pow(s, 16.0) * 0.3);
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    float angle = u_seed * 6.2831853;
    vec3 sun = normalize(vec3(sin(angle), 0.45, 0.6 + cos(angle) * 0.3));
    vec3 rd = normalize(vec3(p.x, p.y + 0.44, 1.0));
    vec3 col = sky(rd, sun);

    if (rd.y > 0.02)
    {
        float t0 = BASE / rd.y, t1 = min(TOP / rd.y, t0 + 14.0);
        float dt = (t1 - t0) / float(STEPS);
        float t = t0 + dt * hash12(v_uv * u_res);
        vec3 lit = mix(vec3(1.0, 0.96, 0.9), palette(u_palette, 0.05), 0.25) * (1.3 + pow(max(dot(rd, sun), 0.0), 6.0));
        vec3 shade = palette(u_palette, 0.65) * 0.35 + 0.15;
        vec3 sum = vec3(0.0);
        float transmit = 1.0;
        for (int i = 0; i < STEPS; i++)
        {
            if (transmit < 0.03) break;
            vec3 q = rd * t;
            float d = density(q, 4);
            if (d > 0.0)
            {
                float light = exp(-density(q + sun * 0.3, 1) * 0.6);
                float height = clamp((q.y - BASE) / (TOP - BASE), 0.0, 1.0);
                vec3 c = mix(shade, lit, light) * (0.7 + 0.3 * height);
                float a = 1.0 - exp(-d * dt * 1.5);
                sum += transmit * a * c;
                transmit *= 1.0 - a;
            }
            t += dt;
        }
        // Far clouds fade into the haze above the horizon.
        float haze = exp(-t0 * 0.07);
        col = mix(col, col * transmit + sum, haze);
    }
    o_color = vec4(col * u_brightness, 1.0);
}
