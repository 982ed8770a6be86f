#version 330 core
// Signal sprite: a bright, nearly white spark with a palette-tinted glow.
in float v_phase;
in float v_bright;
out vec4 o_color;
uniform int u_palette;
uniform float u_intensity;

#include "palette.glsl"

void main()
{
    vec2 d = gl_PointCoord * 2.0 - 1.0;
    float r2 = dot(d, d);
    float glow = max(exp(-r2 * 5.0) - exp(-5.0), 0.0);
    vec3 c = palette(u_palette, 0.45 + 0.6 * v_phase) * glow + vec3(2.0 * exp(-r2 * 40.0));
    o_color = vec4(c * (u_intensity * v_bright), 1.0);
}
