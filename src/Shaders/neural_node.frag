#version 330 core
// Neural network node sprite: a palette-coloured halo around a hot core, brighter while active.
in float v_phase;
in float v_act;
in float v_near;
out vec4 o_color;
uniform int u_palette;
uniform float u_intensity;

#include "palette.glsl"

void main()
{
    vec2 d = gl_PointCoord * 2.0 - 1.0;
    float r2 = dot(d, d);
    float halo = max(exp(-r2 * 4.0) - exp(-4.0), 0.0);
    float core = exp(-r2 * 60.0);
    vec3 c = palette(u_palette, 0.15 + 0.6 * v_phase) * halo * (0.3 + 0.9 * v_act) + vec3(core);
    o_color = vec4(c * (u_intensity * min(v_near, 1.4)), 1.0);
}
