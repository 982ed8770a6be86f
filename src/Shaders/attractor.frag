#version 330 core
// Additive soft point for the particle effects (strange attractor, flow field): palette colour at
// v_t scaled by v_bright and u_intensity, fading toward the sprite's edge.
in float v_t;
in float v_bright;
out vec4 o_color;
uniform int u_palette;
uniform float u_intensity;

#include "palette.glsl"

void main()
{
    vec2 d = gl_PointCoord * 2.0 - 1.0;
    float w = max(1.0 - 0.5 * dot(d, d), 0.0);
    o_color = vec4(palette(u_palette, v_t) * (u_intensity * v_bright * w), 1.0);
}
