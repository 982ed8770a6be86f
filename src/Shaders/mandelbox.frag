#version 330 core
// Mandelbox Megastructure: a flight down an endless lattice of huge Mandelbox cubes (fold scale
// u_scale) stacked into towers, with straight corridors in the gaps between them. The box is
// cut off after a few folds and ended with a box primitive, so it shows its lacy "boxes and
// pillars" level rather than the sheets and blobs that fill it at full depth. Every few cells
// the corridor opens into a chamber. With distance from the camera the structure is split along
// a grid whose gaps widen, so far away it breaks up into swarms of floating shards that close
// up into solid walls as the flight approaches.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_scale;
uniform float u_seed;

#include "palette.glsl"

const float CELL = 11.0;     // lattice period; each cube is 8 wide, leaving 3-wide corridors
const float SHARD = 2.0;     // size of the shard grid
float g_trap;                // orbit trap of the last map() call, used for colouring
vec3 g_cam;                  // the camera position

float sdBox(vec3 p, vec3 b)
{
    vec3 q = abs(p) - b;
    return length(max(q, 0.0)) + min(max(q.x, max(q.y, q.z)), 0.0);
}

#include "mandelbox.glsl"

float map(vec3 p)
{
    vec3 id = floor(p / CELL);
    vec3 q = p - (id + 0.5) * CELL;                              // one cube per cell...
    float d = mandelbox(q * 0.5, u_scale, 4, g_trap) * 2.0;
    // ...but about a third of the cells stay empty, opening halls and views into the distance.
    // Their distance is to the cell wall, plus the 1.5 gap before the next cube.
    vec3 h = fract(id * vec3(0.1031, 0.1030, 0.0973) + u_seed);
    h += dot(h, h.yxz + 33.33);
    if (fract((h.x + h.y) * h.z) < 0.35) d = 0.5 * CELL + 1.5 - max(abs(q.x), max(abs(q.y), abs(q.z)));
    // A chamber: every fourth cell along the corridor, the cubes around it are hollowed out.
    float chamber = sdBox(vec3(p.xy, mod(p.z, 4.0 * CELL) - 2.0 * CELL), vec3(7.0, 6.0, 4.0));
    d = max(d, -chamber);
    // Shards: keep only a shrinking box inside each grid cell, the smaller the farther away.
    float far = smoothstep(5.0, 32.0, distance(p, g_cam));
    vec3 s = mod(p, SHARD) - 0.5 * SHARD;
    return max(d, sdBox(s, vec3(0.5 * SHARD - 0.42 * SHARD * far)));
}

#include "raymarch.glsl"

void main()
{
    float z = -u_time * 1.2 - u_seed * 300.0;
    vec3 ro = vec3(0.8 * sin(z * 0.11), 0.6 * sin(z * 0.07 + 1.0), z);
    g_cam = ro;
    vec3 ta = vec3(1.6 * sin((z - 3.0) * 0.11), 0.6 * sin((z - 3.0) * 0.07 + 1.0) - 0.3, z - 3.0);
    float roll = 0.25 * sin(z * 0.05);
    vec2 uv = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec3 rd = lookAt(ro, ta, roll) * normalize(vec3(uv, 1.0));

    vec3 sky = palette(u_palette, 0.75 + u_seed) * (0.2 + 0.1 * rd.y);
    float stepFrac;
    float t = march(ro, rd, 40.0, 90, stepFrac);
    vec3 col = sky;
    if (t < 40.0)
    {
        vec3 p = ro + rd * t;
        vec3 n = calcNormal(p, 0.002 * t + 0.001);
        map(p);
        vec3 base = palette(u_palette, 0.35 + 0.35 * sqrt(g_trap) + u_seed);
        vec3 light = normalize(vec3(-0.4, 0.8, -0.45));
        float dif = max(dot(n, light), 0.0) * softShadow(p + n * 0.01, light, 8.0, 4.0);
        float ao = ambientOcclusion(p, n, 0.12);
        col = base * (0.12 + 0.3 * max(n.y, 0.0) + 1.3 * dif) * (0.2 + 0.8 * ao);
        col = mix(col, sky, 1.0 - exp(-0.0015 * t * t));
    }
    o_color = vec4(pow(col * u_brightness, vec3(0.85)), 1.0);
}
