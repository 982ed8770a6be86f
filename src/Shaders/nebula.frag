#version 330 core
// Nebula: glowing interstellar gas, domain-warped fBm coloured by the palette, cut by dark dust
// lanes, drifting slowly over a field of twinkling stars. Density thickens the gas and the dust;
// drift sets how fast the clouds churn and slide.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_density;
uniform float u_drift;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

// Stars on a grid of cells of the given size in pixels: a few cells hold one star each.
float stars(vec2 px, float cell, float chance)
{
    vec2 id = floor(px / cell);
    float h = hash12(id + u_seed * 311.0);
    if (h < 1.0 - chance) return 0.0;
    vec2 centre = (id + 0.2 + 0.6 * vec2(hash12(id + 7.3), hash12(id + 3.1))) * cell;
    float twinkle = 0.6 + 0.4 * sin(u_time * (1.0 + 3.0 * h) + h * 40.0);
    float d = length(px - centre);
    return twinkle * (exp(-d * d * 0.7) + 0.3 * exp(-d * d * 80.0 / (cell * cell)));
}

void main()
{
    vec2 px = v_uv * u_res;
    vec2 p = (px - 0.5 * u_res) / u_res.y * 2.0;
    vec2 seed = u_seed * vec2(173.1, 91.7);
    float t = u_time * u_drift * 0.06;

    // Two warp fields bend the coordinates of the main gas layer.
    vec2 q = vec2(fbm(p * 1.1 + seed + vec2(0.0, t), 4),
                  fbm(p * 1.1 + seed + vec2(5.2, 1.3) - vec2(t, 0.0), 4));
    float gas = fbm(p * 1.4 + 2.6 * q + vec2(1.7, 9.2) + vec2(t * 0.8, -t * 0.3), 5);

    float thickness = clamp((u_density - 0.3) / 1.7, 0.0, 1.0);
    float edge = mix(0.55, 0.3, thickness);
    float cloud = smoothstep(edge, edge + 0.32, gas);
    float dust = smoothstep(0.5, 0.78, fbm(p * 2.3 + 1.8 * q - seed.yx - vec2(0.0, t * 0.5), 4));
    dust *= mix(0.35, 0.9, thickness);

    vec3 col = palette(u_palette, 2.2 * q.x + 1.2 * gas + 0.05 * t) * cloud;
    col += palette(u_palette, 2.0 * q.y + 0.4) * pow(cloud, 3.0) * 0.9;
    col += palette(u_palette, q.x + 0.7) * 0.12 * smoothstep(0.3, 0.7, gas);
    col *= (0.7 + 0.4 * u_density) * (1.0 - dust);

    float starlight = stars(px, 5.0, 0.02) * 0.7 + stars(px + 13.0, 37.0, 0.06) * 1.4;
    col += vec3(starlight) * (1.0 - 0.75 * cloud) * (1.0 - dust);

    col *= 1.0 - 0.7 * dot(v_uv - 0.5, v_uv - 0.5);
    o_color = vec4(col * u_brightness, 1.0);
}
