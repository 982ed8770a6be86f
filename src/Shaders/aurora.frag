#version 330 core
// Aurora Borealis: rippling curtains of light with fine vertical rays hang over a dark line of
// hills under a starry sky, mirrored in a still lake. The curtains glow in the palette, changing
// colour with height; u_activity makes them brighter and more restless, u_seed shifts their shape.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_activity;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

const int STEPS = 20;

// The sky along view direction rd: gradient, twinkling stars and the aurora, found by stepping
// up through a slab of sky and sampling, at each height, the same wavy curtain line (so the
// light hangs in vertical sheets with rays).
vec3 sky(vec3 rd)
{
    float seed = u_seed * 97.0;
    vec3 col = mix(vec3(0.02, 0.03, 0.07), vec3(0.0, 0.0, 0.01), clamp(rd.y * 2.5, 0.0, 1.0));

    vec2 sp = rd.xy / (rd.z + 1.0) * 300.0;
    float star = hash12(floor(sp) + seed);
    if (star > 0.992)
        col += vec3(0.9) * (0.6 + 0.4 * sin(u_time * 3.0 + star * 500.0))
             * smoothstep(0.5, 0.0, length(fract(sp) - 0.5));

    if (rd.y <= 0.0) return col;
    float t = u_time * 0.05 * u_activity;
    float jitter = hash12(gl_FragCoord.xy);
    vec3 light = vec3(0.0);
    for (int i = 0; i < STEPS; i++)
    {
        float k = (float(i) + jitter) / float(STEPS);
        vec2 q = rd.xz * ((1.0 + 1.6 * k) / rd.y) * 0.25 + vec2(seed, 0.0);
        // The curtain is where a slowly drifting noise field crosses one level; the activity
        // makes the line wander more.
        float field = fbm(vec2(q.x * 0.6 + t, q.y * 0.35 - t * 0.7), 2);
        float curtain = smoothstep(0.02 + 0.015 * u_activity, 0.0, abs(field - 0.5 + 0.05 * sin(q.x * 3.0 + u_time * 0.6 * u_activity)));
        float rays = 0.3 + 0.9 * valueNoise(vec2(q.x * 24.0 + u_time * 0.4, q.y * 24.0));
        light += palette(u_palette, 0.02 + 0.45 * k * k + 0.03 * u_time) * curtain * rays * exp(-2.5 * k);
    }
    // Fade the curtains towards the horizon, where they are far away and seen through more air.
    return col + light * (0.35 * u_activity) * smoothstep(0.0, 0.15, rd.y);
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    const float horizon = -0.3;
    // Hills stand on the far shore; their outline is the same above the water and in it.
    float hills = 0.015 + 0.09 * fbm(vec2(p.x * 2.5 + u_seed * 41.0, 1.7), 4);
    float y = p.y - horizon;
    vec3 col;
    if (y < -hills)
    {
        // The still lake mirrors the sky, broken by slow ripples and darker nearer the viewer.
        float ripple = 0.003 * sin(40.0 / (0.02 - y) + u_time * 1.5);
        col = sky(normalize(vec3(p.x + ripple, -y, 1.2))) * 0.5 * smoothstep(-0.35, 0.0, y);
    }
    else if (y < hills) col = vec3(0.004, 0.006, 0.01);
    else col = sky(normalize(vec3(p.x, y, 1.2)));
    o_color = vec4(col * u_brightness, 1.0);
}
