#version 330 core
// Fractal Flight: an endless lattice of raymarched fractals (Mandelbulbs, or Mandelbox
// "origami" cells, chosen by u_shape) that the camera flies through along a winding corridor,
// banking into each slow turn. Lit with a soft-shadowed key light, ambient occlusion and fog.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_camSpeed;
uniform int u_shape;
uniform float u_seed;

#include "palette.glsl"

const float CELL = 4.0;   // lattice period; the corridors run between the cells
float g_trap;   // orbit trap of the last map() call, used for colouring

// Power-8 Mandelbulb. The angle multiplications are done by squaring unit complex numbers
// three times, which avoids every trigonometric call.
float mandelbulb(vec3 p, int iters)
{
    vec3 z = p;
    float dr = 1.0, r = length(z);
    g_trap = 1.0;
    for (int i = 0; i < iters && r < 2.0; i++)
    {
        float rxy = length(z.xy) + 1e-7;
        vec2 a = z.xy / rxy, b = vec2(z.z, rxy) / r;   // (cos, sin) of azimuth and polar angle
        for (int k = 0; k < 3; k++)
        {
            a = vec2(a.x * a.x - a.y * a.y, 2.0 * a.x * a.y);
            b = vec2(b.x * b.x - b.y * b.y, 2.0 * b.x * b.y);
        }
        float r2 = r * r, r4 = r2 * r2, r8 = r4 * r4;
        dr = 8.0 * r8 / r * dr + 1.0;
        z = r8 * vec3(b.y * a, b.x) + p;
        r = length(z);
        g_trap = min(g_trap, r * 0.5);
    }
    return 0.5 * log(r) * r / dr;
}

#include "mandelbox.glsl"

float map(vec3 p)
{
    // Repeat the fractal on a lattice; each Mandelbulb gets its own twist so the field never
    // repeats, while the Mandelbox cubes stay aligned into one regular lattice.
    vec3 cell = floor(p / CELL + 0.5);
    vec3 q = p - cell * CELL;
    vec3 h = fract(cell * vec3(0.1031, 0.1030, 0.0973) + u_seed);
    h += dot(h, h.yxz + 33.33);
    vec2 cs = normalize(fract((h.xy + h.yz) * h.zx) - 0.5);   // a random turn, without trig
    if (u_shape == 1) cs = vec2(1.0, 0.0);
    q.xz = mat2(cs.x, cs.y, -cs.y, cs.x) * q.xz;
    // Outside the bounding sphere (bulb) or cube (box) the distance to it is enough, and the
    // fractal loops run zero times: a software rasteriser runs both sides of a branch, but
    // skips a loop that no pixel enters.
    vec3 aq = abs(q);
    float bound = u_shape == 1 ? max(aq.x, max(aq.y, aq.z)) - 1.15 : length(q) - 1.35;
    bool near = bound < 0.05;
    float bulb = mandelbulb(q * 0.9, near && u_shape == 0 ? 5 : 0) / 0.9;
    float boxTrap;
    float box = mandelbox(q * 1.8, -1.5, near && u_shape == 1 ? 5 : 0, boxTrap) / 1.8;
    if (u_shape == 1) g_trap = boxTrap * 0.25;
    return near ? (u_shape == 1 ? box : bulb) : bound;
}

#include "raymarch.glsl"

// The flight path: down the corridor between lattice columns, swaying so the camera turns.
vec3 path(float s)
{
    return vec3(0.5 * CELL + 0.45 * sin(s * 0.23 + u_seed * 10.0), 0.5 * CELL + 0.35 * sin(s * 0.17), s);
}

void main()
{
    float s = u_time * u_camSpeed * 0.6 + u_seed * 200.0;
    vec3 ro = path(s);
    vec3 ta = path(s + 1.5);
    // Bank into the turn: roll with the path's sideways curvature.
    float roll = -12.0 * (path(s + 0.8).x - 2.0 * ro.x + path(s - 0.8).x) / 0.64;
    vec2 uv = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec3 rd = lookAt(ro, ta, roll) * normalize(vec3(uv, 1.3));

    vec3 fogColor = palette(u_palette, 0.62 + u_seed) * 0.22;
    float stepFrac;
    float t = march(ro, rd, 12.0, 48, stepFrac);
    vec3 col = fogColor;
    if (t < 12.0)
    {
        vec3 p = ro + rd * t;
        vec3 n = calcNormal(p, 0.0015 * t + 0.0004);
        map(p);
        vec3 base = palette(u_palette, g_trap * 1.4 + u_seed + 0.1 * sin(p.z * 0.2));
        vec3 light = normalize(vec3(0.5, 0.8, -0.3));
        float dif = max(dot(n, light), 0.0) * softShadow(p + n * 0.004, light, 10.0, 2.5);
        float ao = ambientOcclusion(p, n, 0.06);
        float spec = pow(max(dot(reflect(rd, n), light), 0.0), 24.0) * dif;
        col = base * (0.15 + 0.25 * ao + 1.1 * dif) * (0.4 + 0.6 * ao) + vec3(0.6) * spec;
        col = mix(col, fogColor, 1.0 - exp(-0.02 * t * t));
    }
    col += fogColor * stepFrac * 1.5;   // glow where rays graze the surface
    o_color = vec4(pow(col * u_brightness, vec3(0.85)), 1.0);
}
