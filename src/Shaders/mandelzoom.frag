#version 330 core
// Infinite Descent: an endless zoom into the Mandelbrot set. Each dive heads for one of a few
// deep boundary points (the seed picks where the sequence starts), sinks 2^u_depth times
// deeper, then dissolves into the next dive, which starts from the whole set. Smoothly coloured
// escape time, lit by a glow along the boundary filaments.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_depth;
uniform float u_seed;

#include "palette.glsl"

// Points on the boundary of the set, with structure at every depth float precision reaches.
const int N_TARGETS = 6;
const vec2 TARGETS[N_TARGETS] = vec2[](
    vec2(-0.743643887, 0.131825904),   // in seahorse valley
    vec2(-0.101096364, 0.956286511),
    vec2(-1.250660000, 0.020120000),
    vec2(0.001643722, -0.822467633),
    vec2(-0.235125000, 0.827215000),
    vec2(0.360240443, -0.641313061));
const float DIVE_SECONDS = 36.0, FADE_SECONDS = 3.0;

// Colour of the Mandelbrot set at c (view of height 'scale'), with a gentle colour drift.
vec3 shade(vec2 c, float scale, float cycle)
{
    // The iteration budget grows with depth: deep views need more iterations to resolve.
    int maxIter = 96 + int(24.0 * max(0.0, -log2(scale)));
    vec2 z = vec2(0.0), dz = vec2(0.0);
    int i = 0;
    for (; i < maxIter && dot(z, z) < 256.0; i++)
    {
        dz = 2.0 * vec2(z.x * dz.x - z.y * dz.y, z.x * dz.y + z.y * dz.x) + vec2(1.0, 0.0);
        z = vec2(z.x * z.x - z.y * z.y, 2.0 * z.x * z.y) + c;
    }
    if (i == maxIter) return vec3(0.0);
    float r = length(z);
    float mu = float(i) - log2(log2(r));                                  // smooth escape time
    float px = 0.5 * r * log(r) / length(dz) / scale * u_res.y;             // distance to the set, in pixels
    float glow = exp(-0.08 * px);
    vec3 col = palette(u_palette, 0.3 * log2(1.0 + mu) + 0.03 * u_time + 0.37 * cycle + u_seed);
    return col * (0.25 + 0.75 * glow) + 0.25 * glow * glow;
}

vec3 dive(vec2 uv, float cycle, float zoom)
{
    vec2 target = TARGETS[int(mod(cycle + floor(u_seed * float(N_TARGETS)), float(N_TARGETS)))];
    // Start from the whole set and drift onto the target during the first few octaves.
    vec2 center = mix(vec2(-0.6, 0.0), target, smoothstep(0.0, 3.0, zoom));
    float scale = 2.6 * exp2(-zoom);
    return shade(center + uv * scale, scale, cycle);
}

void main()
{
    vec2 uv = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    // A new dive starts every DIVE_SECONDS and sinks u_depth octaves over that time plus the
    // FADE_SECONDS in which it cross-fades into the next one.
    float cycle = floor(u_time / DIVE_SECONDS);
    float local = u_time - cycle * DIVE_SECONDS;
    float rate = u_depth / (DIVE_SECONDS + FADE_SECONDS);   // octaves per second
    vec3 col = dive(uv, cycle, local * rate);
    if (local < FADE_SECONDS)
        col = mix(dive(uv, cycle - 1.0, (local + DIVE_SECONDS) * rate), col, smoothstep(0.0, FADE_SECONDS, local));
    o_color = vec4(col * u_brightness, 1.0);
}
