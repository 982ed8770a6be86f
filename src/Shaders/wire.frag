#version 330 core
// Plant wire colour: the palette runs from the darker trunk at the base to bright tips at the top.
in float v_height;
out vec4 o_color;
uniform int u_palette;
uniform float u_intensity;

#include "palette.glsl"

void main()
{
    vec3 c = palette(u_palette, 0.1 + 0.55 * v_height) * (0.35 + 0.65 * v_height);
    o_color = vec4(c * u_intensity, 1.0);
}
