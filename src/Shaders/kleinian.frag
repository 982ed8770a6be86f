#version 330 core
// Kleinian Cathedral: a flight through a pseudo-Kleinian limit set. Space is folded into a
// repeating cube, turned by the fold angle and inverted in a sphere, again and again, which
// hollows it into cages, arches and filigree roofs. Segments of that space are stacked along
// an endless stair, and the camera climbs it through a carved nave. Occlusion shading, glowing
// filigree where the orbit trap is tight, glow where rays graze the stone and a thick haze lit
// by a low sun.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_camSpeed;
uniform float u_fold;
uniform float u_seed;

#include "palette.glsl"

const float STEP_LEN = 6.0, STEP_RISE = 0.75;   // each stair segment is this long and this high
mat2 g_rot;     // the fold rotation, set once per pixel
float g_trap;   // orbit trap of the last map() call: small in tight, occluded places

vec3 path(float z)
{
    return vec3(0.4 * sin(z * 0.19 + u_seed * 6.0), z * STEP_RISE / STEP_LEN, z);
}

float map(vec3 p)
{
    // The nave: a tube around the flight path that is kept open.
    float nave = 0.35 - length(p.xy - path(p.z).xy);
    // The stair: every segment along z is the same space, lifted by one more step. A ray may
    // not step over a seam by more than a hair, since the space beyond it is shifted.
    float zIn = mod(p.z, STEP_LEN);
    float seam = min(zIn, STEP_LEN - zIn) + 0.02;
    p.y -= floor(p.z / STEP_LEN) * STEP_RISE;
    p += vec3(u_seed * 7.3, 0.0, u_seed * 3.1);
    p = 2.0 * fract(0.5 * p + 0.5) - 1.0;        // tile space with the [-1, 1] cube
    float scale = 1.0;
    g_trap = 1e3;
    for (int i = 0; i < 7; i++)
    {
        p = 2.0 * clamp(p, -vec3(0.9, 0.85, 0.9), vec3(0.9, 0.85, 0.9)) - p;   // box fold
        p.xz = g_rot * p.xz;                      // turned by the fold angle
        float r2 = dot(p, p);
        g_trap = min(g_trap, r2);
        float k = max(1.05 / r2, 1.0);            // sphere inversion, inside the unit sphere only
        p *= k;
        scale *= k;
    }
    float rxy = length(p.xy);
    float d = 0.7 * max(rxy - 0.9, abs(rxy * p.z) / length(p)) / scale;
    return min(max(d, nave), seam);
}

#include "raymarch.glsl"

void main()
{
    g_rot = mat2(cos(u_fold), sin(u_fold), -sin(u_fold), cos(u_fold));
    float z = u_time * u_camSpeed * 0.35 + u_seed * 50.0;
    vec3 ro = path(z);
    vec3 ta = path(z + 1.0) + vec3(0.0, 0.1, 0.0);
    float roll = 0.3 * cos(z * 0.19 + u_seed * 6.0);
    vec2 uv = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec3 rd = lookAt(ro, ta, roll) * normalize(vec3(uv, 1.1));

    vec3 light = normalize(vec3(0.3, 0.8, 0.5));
    float sun = pow(max(dot(rd, light), 0.0), 6.0);
    vec3 haze = palette(u_palette, 0.1 + u_seed) * (0.35 + 0.25 * rd.y) + palette(u_palette, 0.35 + u_seed) * sun;
    float stepFrac;
    float t = march(ro, rd, 6.0, 56, stepFrac);
    vec3 col = haze;
    if (t < 6.0)
    {
        vec3 p = ro + rd * t;
        vec3 n = calcNormal(p, 0.002 * t + 0.0005);
        map(p);
        float ao = ambientOcclusion(p, n, 0.04);
        vec3 base = mix(palette(u_palette, 0.6 + 0.12 * log2(g_trap) + u_seed), vec3(0.85), 0.35);
        float dif = 0.5 + 0.5 * dot(n, light);
        vec3 ember = palette(u_palette, 0.25 + u_seed) * smoothstep(0.3, 0.0, g_trap);   // glowing filigree
        col = base * sqrt(ao) * (0.15 + 1.3 * dif * dif) + ember * 1.2;
        col = mix(col, haze, 1.0 - exp(-0.28 * t));
    }
    col += haze * stepFrac * 0.3;   // glow of the filigree the rays brushed past
    o_color = vec4(pow(col * u_brightness, vec3(0.9)), 1.0);
}
