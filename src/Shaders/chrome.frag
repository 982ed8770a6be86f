#version 330 core
// Liquid Chrome: six mirror-metal blobs that drift on looping paths and melt into one another
// (smooth-minimum metaballs with a slow surface ripple), raymarched and shaded by reflecting a
// palette-coloured studio environment with bright light bands. Spread sets how far apart the
// blobs wander; the morph speed arrives already folded into u_time.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_spread;
uniform float u_seed;

#include "palette.glsl"

const int BLOBS = 6;
const int STEPS = 64;

float smin(float a, float b, float k)
{
    float h = clamp(0.5 + 0.5 * (b - a) / k, 0.0, 1.0);
    return mix(b, a, h) - k * h * (1.0 - h);
}

vec4 blobs[BLOBS]; // centre and radius, placed once per pixel

void placeBlobs()
{
    float t = u_time * 0.4;
    for (int i = 0; i < BLOBS; i++)
    {
        float f = float(i) + u_seed * 40.0;
        vec3 centre = vec3(sin(t * (0.6 + 0.13 * float(i)) + f * 1.7),
                           cos(t * (0.5 + 0.11 * float(i)) + f * 2.3) * 0.7,
                           sin(t * (0.4 + 0.07 * float(i)) + f * 0.9) * 0.8) * u_spread;
        blobs[i] = vec4(centre, 0.55 + 0.12 * sin(f * 3.1));
    }
}

float map(vec3 p)
{
    float d = 1e5;
    for (int i = 0; i < BLOBS; i++)
        d = smin(d, length(p - blobs[i].xyz) - blobs[i].w, 0.6);
    return d + 0.03 * sin(p.x * 6.0 + u_time) * sin(p.y * 5.0 - u_time * 0.7) * sin(p.z * 7.0);
}

#include "raymarch.glsl"

// The studio around the blobs: a bright palette sky over a dark floor, split by a sharp, glowing
// horizon, with a white light strip overhead.
vec3 environment(vec3 d)
{
    float around = 0.3 * d.x + 0.15 * d.z;
    vec3 sky = mix(mix(vec3(0.95), palette(u_palette, 0.3 + around), 0.6), mix(vec3(0.8), palette(u_palette, 0.65 + around), 0.7), clamp(d.y * 1.5, 0.0, 1.0));
    vec3 ground = (0.08 + 0.25 * palette(u_palette, 0.15 + around)) * (0.4 + exp(d.y * 3.0));
    vec3 col = mix(ground, sky, smoothstep(-0.02, 0.02, d.y));
    col += vec3(1.0) * (exp(-abs(d.y) * 25.0) * 0.7 + smoothstep(0.06, 0.0, abs(d.y - 0.5)) * 1.5);
    return col;
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    float a = u_time * 0.05;
    vec3 ro = vec3(sin(a) * 5.5, 0.8, -cos(a) * 5.5);
    vec3 forward = normalize(-ro);
    vec3 right = normalize(cross(vec3(0.0, 1.0, 0.0), forward));
    vec3 rd = normalize(p.x * right + p.y * cross(forward, right) + 1.6 * forward);

    vec3 col = environment(rd) * 0.35;
    placeBlobs();
    // Rays that miss the sphere bounding every blob skip the march.
    float reach = 1.5 * u_spread + 0.9;
    float b = dot(ro, rd), c = dot(ro, ro) - reach * reach;
    float t = b * b > c ? max(-b - sqrt(b * b - c), 0.5) : 12.0;
    for (int i = 0; i < STEPS; i++)
    {
        float d = map(ro + rd * t);
        if (d < 0.001 * t || t > 12.0) break;
        t += d * 0.85;
    }
    if (t < 12.0)
    {
        vec3 n = calcNormal(ro + rd * t, 0.002);
        vec3 r = reflect(rd, n);
        float fresnel = 0.6 + 0.4 * pow(1.0 - max(dot(n, -rd), 0.0), 5.0);
        col = environment(r) * fresnel;
        col += pow(max(dot(r, normalize(vec3(0.4, 0.8, -0.4))), 0.0), 60.0) * 1.5;
    }
    o_color = vec4(col * u_brightness, 1.0);
}
