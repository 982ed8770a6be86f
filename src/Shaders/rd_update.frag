#version 330 core
// One Gray-Scott step on the ping-pong state (r = chemical A, g = chemical B).
// With u_init set it seeds the field instead: A everywhere, with drops of B scattered by u_seed.
// Every few seconds a fresh drop of B lands somewhere, so a settled pattern keeps evolving.
in vec2 v_uv;
out vec4 o_state;
uniform int u_init;
uniform float u_seed;
uniform float u_time;
uniform sampler2D u_state;
uniform vec2 u_texel;
uniform float u_dA;
uniform float u_dB;
uniform float u_feed;
uniform float u_kill;
uniform float u_dt;

const vec2 DROP = vec2(0.5, 0.3); // the (A, B) mix inside a seeded drop

#include "noise.glsl"

vec2 at(float x, float y) { return texture(u_state, v_uv + vec2(x, y) * u_texel).rg; }

void main()
{
    if (u_init == 1)
    {
        // One candidate drop per 16-texel cell, at a random spot with a random radius.
        vec2 cell = floor(gl_FragCoord.xy / 16.0);
        vec2 id = cell + u_seed * 97.0;
        vec2 centre = (cell + 0.2 + 0.6 * vec2(hash12(id), hash12(id + 17.3))) * 16.0;
        float on = step(0.4, hash12(id + 5.1)) * step(length(gl_FragCoord.xy - centre), 3.0 + 3.0 * hash12(id + 9.7));
        o_state = vec4(mix(vec2(1.0, 0.0), DROP, on), 0.0, 1.0);
        return;
    }

    vec2 s = at(0.0, 0.0);
    // 9-point Laplacian: edges 0.2, corners 0.05, centre -1.
    vec2 lap = 0.2 * (at(1.0, 0.0) + at(-1.0, 0.0) + at(0.0, 1.0) + at(0.0, -1.0))
             + 0.05 * (at(1.0, 1.0) + at(-1.0, 1.0) + at(1.0, -1.0) + at(-1.0, -1.0)) - s;
    float react = s.x * s.y * s.y;
    s += u_dt * vec2(u_dA * lap.x - react + u_feed * (1.0 - s.x),
                     u_dB * lap.y + react - (u_kill + u_feed) * s.y);

    // A new drop for the first 0.12 s of every 5 s, at a place chosen by the period and the seed.
    float period = floor(u_time / 5.0);
    vec2 drop = vec2(hash12(vec2(period, u_seed)), hash12(vec2(u_seed, period + 3.1)));
    vec2 d = (v_uv - drop) / u_texel;
    if (u_time - period * 5.0 < 0.12 && dot(d, d) < 36.0) s = DROP;

    o_state = vec4(clamp(s, 0.0, 1.0), 0.0, 1.0);
}
