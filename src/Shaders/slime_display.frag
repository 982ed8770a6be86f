#version 330 core
// Shows the slime network: trail strength through the palette, dark where there is no scent and
// bright along the veins (the palette's bright end, t near 0); the colours sway slowly with time.
in vec2 v_uv;
out vec4 o_color;
uniform sampler2D u_trail;
uniform int u_palette;
uniform float u_brightness;
uniform float u_time;

#include "palette.glsl"

void main()
{
    float t = 1.0 - exp(-0.4 * texture(u_trail, v_uv).r);
    vec3 color = palette(u_palette, 0.5 - 0.45 * t + 0.08 * sin(0.05 * u_time)) * t;
    o_color = vec4(color * u_brightness, 1.0);
}
