#version 330 core
// One semi-Lagrangian step of the smoke: the dye is fetched from where the flow carried it from,
// fades slightly, and soaks up new dye from a drifting lattice of small puffs in palette colours,
// so the field fills in from black. The flow is the curl of a streamfunction made of travelling
// waves whose directions turn over time, so it is divergence-free and never settles.
in vec2 v_uv;
out vec4 o_dye;
uniform float u_time;
uniform float u_step;
uniform float u_swirl;
uniform float u_aspect;
uniform float u_seed;
uniform int u_palette;
uniform sampler2D u_dye;

#include "palette.glsl"

const int WAVES = 5;

// Velocity (d psi/dy, -d psi/dx) for psi = sum of sin(k . p + phase) / |k|, in aspect-corrected units.
vec2 velocity(vec2 p)
{
    vec2 v = vec2(0.0);
    for (int i = 0; i < WAVES; i++)
    {
        float fi = float(i);
        float angle = fi * 2.4 + u_seed * 6.2831853 + u_time * (0.07 + 0.03 * fi) * (i % 2 == 0 ? 1.0 : -1.0);
        float freq = (4.0 + 2.5 * fi) * (0.6 + 0.4 * u_swirl);
        vec2 k = freq * vec2(cos(angle), sin(angle));
        v += cos(dot(k, p) + u_time * (0.5 + 0.2 * fi) + fi * 2.3) * vec2(k.y, -k.x) / freq;
    }
    return 4.0 * u_swirl * v;
}

void main()
{
    vec2 p = vec2(v_uv.x * u_aspect, v_uv.y);
    // Back-trace in two midpoint half-steps, so fast eddies are still followed smoothly.
    vec2 from = p;
    for (int i = 0; i < 2; i++)
        from -= 0.5 * u_step * velocity(from - 0.25 * u_step * velocity(from));
    // Clamped, so flow entering at an edge brings in edge dye rather than the opposite side's.
    vec3 dye = texture(u_dye, clamp(vec2(from.x / u_aspect, from.y), 0.0, 1.0)).rgb * 0.99;

    // Puffs: the bright crests of two crossed, slowly sliding sine gratings.
    vec2 q = p * 10.0 + u_seed * 40.0;
    float puff = pow(max(sin(q.x + 0.8 * u_time) * sin(q.y - 0.6 * u_time + 0.5 * sin(q.x * 0.5)), 0.0), 6.0);
    vec3 color = palette(u_palette, 0.35 * fract(0.08 * (q.x + q.y) + 0.05 * u_time));
    o_dye = vec4(mix(dye, color, 0.06 * puff), 1.0);
}
