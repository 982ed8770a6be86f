#version 330 core
// Neural network edge: a faint line in the palette colour of its layers.
in float v_phase;
in float v_near;
out vec4 o_color;
uniform int u_palette;
uniform float u_intensity;

#include "palette.glsl"

void main()
{
    o_color = vec4(palette(u_palette, 0.15 + 0.6 * v_phase) * (u_intensity * v_near), 1.0);
}
