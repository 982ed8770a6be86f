#version 330 core
// Flow-field particle update, one texel per particle: xy = position in aspect-corrected screen
// units (x in -aspect..aspect, y in -1..1), z = life 0..1, w = flow speed for colouring.
// Particles follow curl noise, gather slightly toward the noise crests, and spiral around a
// slowly orbiting flux centre; expired or escaped particles respawn at a random place.
in vec2 v_uv;
out vec4 o_state;
uniform int u_init;
uniform float u_seed;
uniform float u_aspect;
uniform float u_time;
uniform float u_dt;
uniform float u_scale;
uniform float u_speed;
uniform sampler2D u_particles;

uint hashu(uint x)
{
    x ^= x >> 16; x *= 0x7feb352dU;
    x ^= x >> 15; x *= 0x846ca68bU;
    return x ^ (x >> 16);
}
float rnd(uint x) { return float(hashu(x) >> 8) / 16777216.0; }
float lattice(vec2 i) { return rnd(uint(int(i.x)) * 1597334677U ^ uint(int(i.y)) * 3812015801U); }

// Value noise and its gradient: (n, dn/dx, dn/dy).
vec3 noised(vec2 p)
{
    vec2 i = floor(p), f = fract(p);
    vec2 u = f * f * (3.0 - 2.0 * f), du = 6.0 * f * (1.0 - f);
    float a = lattice(i), b = lattice(i + vec2(1, 0)), c = lattice(i + vec2(0, 1)), d = lattice(i + vec2(1, 1));
    float k = a - b - c + d;
    return vec3(a + (b - a) * u.x + (c - a) * u.y + k * u.x * u.y,
                du * vec2(b - a + k * u.y, c - a + k * u.x));
}

// A fresh particle anywhere on screen, its life started at `life`.
vec4 spawn(uint id, uint salt, float life)
{
    vec2 r = vec2(rnd(id * 3U + salt), rnd(id * 3U + salt + 1U)) * 2.0 - 1.0;
    return vec4(r.x * u_aspect, r.y, life, 0.0);
}

void main()
{
    uvec2 cell = uvec2(gl_FragCoord.xy);
    uint id = cell.y * 4096U + cell.x;
    uint seedSalt = uint(u_seed * 65535.0) * 7919U;
    if (u_init == 1) { o_state = spawn(id, seedSalt, rnd(id ^ 0x9e3779b9U)); return; }

    vec4 s = texelFetch(u_particles, ivec2(cell), 0);
    vec2 p = s.xy;

    // Two octaves of potential; its rotated gradient (curl) is the swirling flow.
    vec2 q = p * u_scale + vec2(u_seed * 97.0, u_time * 0.04);
    vec2 g = noised(q).yz + noised(q * 2.03 + 11.7).yz;
    vec2 v = vec2(g.y, -g.x) + 0.6 * g;

    // Flux centre orbiting the screen: a vortex with a faint inward pull.
    vec2 c = vec2(0.6 * u_aspect * cos(u_time * 0.11), 0.55 * sin(u_time * 0.17));
    vec2 d = p - c;
    float r2 = dot(d, d);
    v += (vec2(-d.y, d.x) - 0.3 * d) * (0.5 * exp(-r2) / (r2 + 0.05));

    p += v * u_speed * u_dt;
    float life = s.z + u_dt / mix(4.0, 10.0, rnd(id + 0x51edU));
    bool escaped = abs(p.x) > u_aspect * 1.05 || abs(p.y) > 1.05;
    if (life >= 1.0 || escaped)
        o_state = spawn(id, hashu(uint(u_time * 60.0) + seedSalt), 0.0);
    else
        o_state = vec4(p, life, length(v));
}
