#version 330 core
// Black Hole: a Schwarzschild black hole seen from just above its accretion disk. Each pixel's
// light ray is bent around the hole step by step, so the back of the disk appears lensed over
// and under the shadow, with a thin photon ring. The disk is hot near its inner edge, streaked
// by turbulence that orbits at the Keplerian rate, and brighter on the side that moves toward
// the viewer (Doppler beaming). Lensed stars fill the background.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_diskBright;
uniform float u_spin;
uniform float u_seed;

#include "palette.glsl"

const float R_IN = 2.6, R_OUT = 12.0;   // disk edges, in Schwarzschild radii

// Colour and opacity of the disk where the ray crosses it at point p, travelling along rd.
vec4 diskColor(vec3 p, vec3 rd)
{
    float r = length(p.xz);
    if (r < R_IN || r > R_OUT) return vec4(0.0);
    float phi = atan(p.z, p.x);
    // Turbulent streaks: integer angular frequencies keep the pattern seamless all round,
    // each ring turning at its own Keplerian rate, scaled by the spin.
    float swirl = phi + u_time * u_spin * 2.2 * pow(r, -1.5) * 4.0 + u_seed * 6.2831853;
    float streak = 0.55 + 0.2 * sin(3.0 * swirl + r * 1.7) + 0.15 * sin(7.0 * swirl - r * 3.1)
                 + 0.1 * sin(13.0 * swirl + r * 5.3);
    float rings = 0.75 + 0.25 * sin(r * 9.0 + 2.0 * sin(2.0 * swirl));
    // Doppler beaming: the orbital velocity toward the viewer brightens that side.
    vec3 orbitDir = normalize(vec3(-p.z, 0.0, p.x));
    float beta = min(0.8 * u_spin / sqrt(r), 0.85);
    float doppler = 1.0 / (1.0 - beta * dot(orbitDir, -rd));
    float x = (r - R_IN) / (R_OUT - R_IN);
    float heat = pow(1.0 - x, 2.0) * (1.0 - smoothstep(0.85, 1.0, x)) * smoothstep(0.0, 0.03, x);
    vec3 c = mix(palette(u_palette, 0.55 - 0.5 * x + 0.1 * doppler), vec3(1.0), 0.5 * heat * heat);
    float glow = heat * streak * rings * pow(doppler, 3.0) * u_diskBright * 1.6;
    return vec4(c * glow, clamp(heat * 2.0 * streak, 0.0, 0.95));
}

// A sparse field of stars plus a faint nebula, looked up by (lensed) direction.
vec3 sky(vec3 d)
{
    vec3 cell = floor(d * 90.0 + u_seed * 17.0);
    vec3 h = fract(cell * vec3(0.1031, 0.1030, 0.0973));
    h += dot(h, h.yxz + 33.33);
    h = fract((h.xxy + h.yzz) * h.zyx);
    vec3 f = fract(d * 90.0 + u_seed * 17.0) - 0.5 - 0.35 * (h - 0.5);
    float star = step(0.85, h.x) * smoothstep(0.2, 0.0, length(f)) * (0.5 + 3.0 * h.y * h.y);
    float neb = pow(0.5 + 0.5 * sin(d.x * 3.0 + 2.0 * sin(d.y * 4.0 + d.z * 2.0)), 4.0);
    return mix(palette(u_palette, 0.8 + 0.3 * h.z), vec3(1.0), 0.6) * star + palette(u_palette, 0.25 + 0.4 * d.y) * neb * 0.05;
}

void main()
{
    // The camera circles slowly a little above the disk plane.
    float az = u_time * 0.03 + u_seed * 6.2831853;
    float el = 0.11 + 0.05 * sin(u_time * 0.05 + u_seed * 3.0);
    vec3 ro = 22.0 * vec3(cos(el) * cos(az), sin(el), cos(el) * sin(az));
    vec3 f = normalize(-ro), rgt = normalize(cross(f, vec3(0.0, 1.0, 0.0))), up = cross(rgt, f);
    vec2 uv = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec3 rd = normalize(f * 1.6 + rgt * uv.x + up * uv.y);

    // Bend the ray: for a photon around a Schwarzschild hole (r_s = 1) the path obeys
    // p'' = -1.5 h^2 p / r^5 with h the conserved angular momentum. Disk crossings (sign changes
    // of y) are remembered and shaded after the loop, front to back.
    vec3 p = ro, v = rd;
    float h2 = dot(cross(p, v), cross(p, v));
    vec3 hits[2], hitDirs[2];
    int nHits = 0;
    bool captured = false;
    for (int i = 0; i < 96; i++)
    {
        float r = length(p);
        if (r < 1.0) { captured = true; break; }
        if (r > 40.0 && dot(p, v) > 0.0) break;
        float dt = clamp(0.08 * r * r / 2.0, 0.04, 1.5);
        vec3 np = p + v * dt;
        v += -1.5 * h2 * np / pow(dot(np, np), 2.5) * dt;
        if (nHits < 2 && p.y * np.y < 0.0)
        {
            hits[nHits] = mix(p, np, p.y / (p.y - np.y));
            hitDirs[nHits++] = normalize(v);
        }
        p = np;
    }

    vec3 col = vec3(0.0);
    float trans = 1.0;
    for (int k = 0; k < nHits; k++)
    {
        vec4 d = diskColor(hits[k], hitDirs[k]);
        col += trans * d.rgb;
        trans *= 1.0 - d.a;
    }
    if (!captured) col += trans * sky(normalize(v));
    col = 1.0 - exp(-col);   // soft tone map for the hot inner disk
    o_color = vec4(col * u_brightness, 1.0);
}
