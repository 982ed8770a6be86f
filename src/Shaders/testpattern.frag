#version 330 core
// Diagnostic pattern: the palette as bars, a grid, a moving sweep line and a circle that shows
// the aspect ratio is right.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;

#include "palette.glsl"

void main()
{
    vec2 px = v_uv * u_res;
    vec3 color = palette(u_palette, floor(v_uv.x * 8.0) / 8.0);
    if (v_uv.y < 0.25) color = vec3(floor(v_uv.x * 16.0) / 15.0);
    vec2 grid = abs(fract(px / 64.0) - 0.5) * 64.0;
    if (min(grid.x, grid.y) < 1.0) color = mix(color, vec3(1.0), 0.6);
    vec2 p = (px - 0.5 * u_res) / u_res.y;
    if (abs(length(p) - 0.35) < 0.004) color = vec3(1.0);
    if (abs(v_uv.x - fract(u_time * 0.2)) < 0.003) color = vec3(1.0, 0.2, 0.2);
    if (px.x < 2.0 || px.y < 2.0 || px.x > u_res.x - 2.0 || px.y > u_res.y - 2.0) color = vec3(1.0, 1.0, 0.0);
    o_color = vec4(color * u_brightness, 1.0);
}
