#version 330 core
// Neon City: a flight at night down an avenue between towers. The towers have lit windows,
// neon trims along their roofs and glowing vertical signs; car lights stream along the wet
// street, and a neon-lit haze (u_density) swallows the distance. The city is a grid of blocks,
// walked cell by cell along each view ray (a bounded grid traversal with exact box hits).
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_density;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

const int MAX_CELLS = 48;
const float INSET = 0.14;      // street half-width around each block
const float TOP = 4.5;         // no tower is taller

// Tower height of a grid cell; 0 for the avenue (column 0), cross streets and empty lots.
float towerHeight(vec2 cell)
{
    if (cell.x == 0.0 || mod(cell.y, 6.0) == 0.0) return 0.0;
    float h = hash12(cell + u_seed * 113.0);
    if (h < 0.08) return 0.0;
    return 0.4 + 3.6 * pow(hash12(cell * 1.7 + 5.3), 3.0) + 0.5 / abs(cell.x);
}

// The glow of the haze seen along rd: neon tints that change across the view, strongest low down.
vec3 hazeColor(vec3 rd)
{
    vec3 neon = palette(u_palette, 0.55 + 0.35 * rd.x + 0.1 * sin(u_time * 0.1)) + palette(u_palette, 0.0);
    return mix(neon * 0.2, vec3(0.01, 0.008, 0.03), smoothstep(0.0, 0.5, rd.y));
}

vec3 facade(vec3 pos, vec3 n, vec2 cell, float h, float dist)
{
    float id = hash12(cell + 31.0);
    float side = n.x != 0.0 ? pos.z : pos.x;     // position along the face
    vec2 win = vec2(side * 12.0, pos.y * 9.0);
    vec2 f = fract(win);
    float inWindow = step(0.2, f.x) * step(f.x, 0.8) * step(0.25, f.y) * step(f.y, 0.75);
    float lit = step(0.55, hash12(floor(win) + id * 57.0));
    vec3 col = vec3(0.015, 0.015, 0.03) + hazeColor(vec3(n.x, 0.2, n.z)) * 0.15;
    vec3 glow = mix(vec3(1.0, 0.8, 0.55), palette(u_palette, hash12(floor(win) + 3.0)), 0.4) * 0.9;
    // Far away the windows are smaller than a pixel: blend them to their average light.
    col += glow * mix(inWindow * lit, 0.15, smoothstep(6.0, 20.0, dist));
    // Neon trim under the roof and, on some towers, a tall flickering sign near a corner.
    col += palette(u_palette, id) * 2.0 * smoothstep(0.04, 0.0, abs(pos.y - h + 0.05));
    float signLight = step(0.6, id) * smoothstep(0.04, 0.01, abs(fract(side) - 0.22)) * step(h * 0.3, pos.y) * step(pos.y, h * 0.85);
    col += palette(u_palette, id + 0.4) * 2.5 * signLight * (0.8 + 0.2 * sin(u_time * 20.0 + id * 40.0));
    return col;
}

vec3 street(vec3 pos, vec3 rd)
{
    // Wet asphalt reflects the haze; cars are bright dashes moving in two lanes of the avenue.
    vec3 col = vec3(0.01, 0.01, 0.015) + hazeColor(reflect(rd, vec3(0.0, 1.0, 0.0))) * 0.3;
    if (floor(pos.x) == 0.0)
    {
        float lane = pos.x < 0.5 ? 0.35 : 0.65, dir = pos.x < 0.5 ? 1.0 : -1.0;
        float cars = step(fract(pos.z * 0.5 - dir * u_time * 1.5 + lane * 7.0), 0.3);
        vec3 light = pos.x < 0.5 ? vec3(1.0, 0.95, 0.85) : palette(u_palette, 0.0) * 1.5;
        col += light * cars * smoothstep(0.06, 0.0, abs(pos.x - lane)) * 2.0;
    }
    return col;
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec3 ro = vec3(0.5, 1.5 + 0.4 * sin(u_time * 0.3), u_time * 2.0);
    float yaw = 0.18 * sin(u_time * 0.17), c = cos(yaw), s = sin(yaw);
    vec3 rd = normalize(vec3(p.x, p.y - 0.1, 1.0));
    rd.xz = mat2(c, -s, s, c) * rd.xz;
    rd += vec3(equal(rd, vec3(0.0))) * 1e-5;       // keep the divisions below finite

    // Walk the grid cells the ray crosses, nearest first.
    vec2 cell = floor(ro.xz), dir = sign(rd.xz);
    vec2 delta = abs(1.0 / rd.xz);
    vec2 tNext = ((cell + max(dir, 0.0)) - ro.xz) / rd.xz;
    float tGround = rd.y < 0.0 ? -ro.y / rd.y : 1e9;
    float t = 1e9;
    vec3 col = vec3(0.0);
    for (int i = 0; i < MAX_CELLS; i++)
    {
        float h = towerHeight(cell);
        if (h > 0.0)
        {
            vec3 lo = vec3(cell.x + INSET, 0.0, cell.y + INSET), hi = vec3(cell.x + 1.0 - INSET, h, cell.y + 1.0 - INSET);
            vec3 t0 = (lo - ro) / rd, t1 = (hi - ro) / rd, tn = min(t0, t1);
            float tIn = max(max(tn.x, tn.y), tn.z), tOut = min(min(max(t0.x, t1.x), max(t0.y, t1.y)), max(t0.z, t1.z));
            if (tIn < tOut && tIn > 0.0 && tIn < tGround)
            {
                t = tIn;
                vec3 n = -sign(rd) * step(tn.yzx, tn) * step(tn.zxy, tn);
                col = n.y > 0.0 ? vec3(0.02, 0.02, 0.03) + palette(u_palette, hash12(cell + 31.0)) * 0.05
                                : facade(ro + rd * t, n, cell, h, t);
                break;
            }
        }
        float leave = min(tNext.x, tNext.y);
        if (tGround < leave) { t = tGround; col = street(ro + rd * t, rd); break; }
        if (rd.y > 0.0 && ro.y + rd.y * leave > TOP) break;
        if (tNext.x < tNext.y) { tNext.x += delta.x; cell.x += dir.x; }
        else { tNext.y += delta.y; cell.y += dir.y; }
    }

    // Sky with a few stars where nothing was hit, then the neon haze over distance.
    vec3 haze = hazeColor(rd) * (0.4 + 0.6 * u_density);
    if (t > 1e8)
    {
        vec2 sp = rd.xy / rd.z * 200.0;
        col = haze + vec3(0.7) * step(0.996, hash12(floor(sp) + u_seed * 9.0)) * smoothstep(0.5, 0.1, length(fract(sp) - 0.5));
    }
    else
    {
        float drift = fbm(vec2(rd.x * 3.0 + u_time * 0.05, rd.y * 6.0), 3);
        col = mix(col, haze * (0.7 + 0.6 * drift), 1.0 - exp(-t * 0.06 * u_density));
    }
    o_color = vec4(col * u_brightness, 1.0);
}
