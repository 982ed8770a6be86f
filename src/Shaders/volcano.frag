#version 330 core
// Volcanic World: a low flight over dark basalt hills. Rivers and lakes of lava fill the valleys,
// their crust cracking and flowing, and volcano cones rise with glowing craters. The lava lights
// the rocks around it and the ash clouds overhead; u_lava sets how hot everything glows. The
// terrain is a noise heightfield found by bounded ray marching.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_lava;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

const int MARCH_STEPS = 48;
const float FAR = 35.0;
const float LAVA_LEVEL = 0.78;   // lava fills everything below this height
const float CONE_CELL = 16.0;    // one volcano per square of this size

// A steep cone with a crater somewhere in each square of the volcano grid. y of the result is
// how close to the crater centre x is (1 at the centre).
vec2 volcano(vec2 x)
{
    vec2 cell = floor(x / CONE_CELL);
    vec2 centre = (cell + 0.3 + 0.4 * vec2(hash12(cell + u_seed * 53.0), hash12(cell + 7.1))) * CONE_CELL;
    float d = length(x - centre);
    float h = 3.0 * pow(max(1.0 - d / 4.5, 0.0), 1.5) - 1.3 * smoothstep(1.2, 0.0, d);
    return vec2(h, smoothstep(1.3, 0.0, d));
}

float ground(vec2 x, int octaves)
{
    return 1.8 * fbm(x * 0.2 + u_seed * 37.0, octaves) + volcano(x).x;
}

// The colour of lava of the given heat (0 dark crust .. 1 white-hot): a glowing-metal ramp
// blended with the palette.
vec3 lavaColor(float heat)
{
    vec3 ramp = vec3(1.2 * heat, 0.7 * heat * heat, 0.4 * pow(heat, 4.0));
    return mix(ramp, palette(u_palette, 0.05 + 0.25 * heat) * heat, 0.4) * u_lava * 1.5;
}

// Smoke low over the land, lit by the lava.
vec3 haze(vec3 rd)
{
    return vec3(0.03, 0.025, 0.03) + lavaColor(0.5) * 0.3 * exp(-max(rd.y, 0.0) * 4.0);
}

vec3 sky(vec3 rd)
{
    // Ash clouds lit from below, strongest near the horizon.
    float ash = fbm(vec2(rd.x * 2.5 / (rd.z + 0.2) + u_time * 0.03, rd.y * 7.0 - u_time * 0.05), 4);
    return haze(rd) * (0.2 + 2.0 * ash * ash);
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec2 camXZ = vec2(4.0 * sin(u_time * 0.05), u_time * 1.2);
    float groundBelow = max(ground(camXZ, 3), LAVA_LEVEL);
    vec3 ro = vec3(camXZ.x, groundBelow + 2.0, camXZ.y);
    vec3 rd = normalize(vec3(p.x, p.y - 0.3, 1.2));
    float yaw = 0.25 * sin(u_time * 0.05 + 1.0), c = cos(yaw), s = sin(yaw);
    rd.xz = mat2(c, -s, s, c) * rd.xz;

    float t = 0.05;
    bool hit = false;
    for (int i = 0; i < MARCH_STEPS; i++)
    {
        vec3 pos = ro + rd * t;
        float d = pos.y - max(ground(pos.xz, 3), LAVA_LEVEL);
        if (d < 0.002 * t) { hit = true; break; }
        if (t > FAR || (rd.y > 0.0 && pos.y > 4.5)) break;
        t += max(0.6 * d, 0.01 + 0.015 * t);
    }

    vec3 col;
    if (!hit) col = sky(rd);
    else
    {
        vec3 pos = ro + rd * t;
        float h = ground(pos.xz, 5);
        vec2 crater = volcano(pos.xz);
        if (h <= LAVA_LEVEL + 0.005 || crater.y > 0.5)
        {
            // Lava (in the valleys and filling the craters): dark crust plates drifting over the
            // glowing melt, white-hot along the cracks.
            float crust = fbm(pos.xz * 1.2 + vec2(u_time * 0.15, -u_time * 0.1), 3);
            float crack = smoothstep(0.06, 0.0, abs(crust - 0.5));
            col = lavaColor(0.3 + 0.35 * smoothstep(0.6, 0.4, crust) + 0.35 * crack + 0.6 * crater.y);
        }
        else
        {
            const vec2 e = vec2(0.02, 0.0);
            vec3 n = normalize(vec3(h - ground(pos.xz + e.xy, 5), e.x, h - ground(pos.xz + e.yx, 5)));
            vec3 sun = normalize(vec3(-0.5, 0.4, 0.6));
            vec3 rock = vec3(0.1, 0.085, 0.08) * (0.3 + 0.7 * max(dot(n, sun), 0.0)) * (0.7 + 0.6 * valueNoise(pos.xz * 8.0));
            // Glow from nearby lava below and from the crater, flickering as it churns.
            float nearLava = exp(-(h - LAVA_LEVEL) * 5.0) + crater.y * (0.8 + 0.2 * sin(u_time * 5.0 + pos.x));
            col = rock + lavaColor(0.6) * nearLava * (0.4 + 0.6 * max(n.y, 0.0)) * 0.4;
        }
        // Smoke and heat haze thicken with distance and take on the lava's light.
        col = mix(col, haze(rd), 1.0 - exp(-t * 0.035));
    }
    o_color = vec4(col * u_brightness, 1.0);
}
