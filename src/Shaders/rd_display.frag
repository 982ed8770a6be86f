#version 330 core
// Shows the reaction-diffusion field: chemical B through the palette, lit as a relief so the
// spots, stripes and mazes read as raised ridges. Strong B takes the palette's bright end (t near 0)
// and the background its dark middle; the colours sway slowly with time.
in vec2 v_uv;
out vec4 o_color;
uniform sampler2D u_state;
uniform vec2 u_texel;
uniform int u_palette;
uniform float u_brightness;
uniform float u_time;

#include "palette.glsl"

float b(vec2 offset) { return texture(u_state, v_uv + offset * u_texel).g; }

void main()
{
    float t = clamp(b(vec2(0.0)) * 3.0, 0.0, 1.0);
    vec2 slope = vec2(b(vec2(1.0, 0.0)) - b(vec2(-1.0, 0.0)), b(vec2(0.0, 1.0)) - b(vec2(0.0, -1.0)));
    vec3 n = normalize(vec3(-8.0 * slope, 1.0));
    vec3 l = normalize(vec3(-0.5, 0.6, 0.7));
    float diffuse = max(dot(n, l), 0.0);
    float spec = pow(max(dot(reflect(-l, n), vec3(0.0, 0.0, 1.0)), 0.0), 24.0);

    vec3 base = palette(u_palette, 0.5 - 0.45 * t + 0.08 * sin(0.05 * u_time));
    vec3 color = base * (0.12 + 0.88 * t) * (0.45 + 0.75 * diffuse) + 0.35 * spec * t;
    o_color = vec4(color * u_brightness, 1.0);
}
