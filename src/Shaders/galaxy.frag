#version 330 core
// Spiral Galaxy: a camera drifting in and around a turning spiral galaxy. The disk (met by each
// ray at the galactic plane) glows with u_arms logarithmic spiral arms of star nebulae, streaked
// by swirling gas detail, cut by dark dust lanes along the arms' inner edges and dotted with star
// clusters; a luminous 3D core bulge sits in the middle and faint stars fill the near-black sky.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_arms;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"
#include "noise3d.glsl"

const float WINDING = 4.0; // how tightly the arms wrap: the spiral turns by WINDING radians per e-fold of radius

// Light of the disk at point q of the galactic plane (galaxy radius about 1).
vec3 disk(vec2 q, float spin)
{
    float r = length(q);
    float lr = log(r + 1e-3);
    // Angle with the spiral unwound: each arm keeps one value of it all the way out.
    float unwound = atan(q.y, q.x) - spin - WINDING * lr / u_arms;
    float arm = pow(0.5 + 0.5 * cos(u_arms * unwound), 3.0);
    vec3 seed = vec3(u_seed * 57.0, u_seed * 23.0, 0.0);
    // Gas and dust noise in (unwound angle, log radius) space, so they swirl along the arms.
    vec3 along = vec3(cos(unwound) * 4.5, sin(unwound) * 4.5, lr * 2.2);
    float gas = fbm(along + seed, 5);
    float dust = smoothstep(0.3, 0.9, 0.5 + 0.5 * cos(u_arms * unwound + 0.9)) * smoothstep(0.35, 0.6, fbm(along * 2.3 - seed, 3));

    float fade = exp(-r * 1.9) * smoothstep(1.5, 0.7, r);
    float light = (0.12 + arm * (0.5 + 1.8 * gas * gas)) * fade * (1.0 - 0.85 * dust);
    vec3 col = palette(u_palette, 0.15 + 0.5 * r + 0.3 * gas) * light * 2.2;
    col += palette(u_palette, 0.5 + 0.3 * r) * smoothstep(0.62, 0.8, gas) * arm * fade * 2.5;

    // Young star clusters sprinkled along the arms.
    vec2 cell = floor(q * 90.0);
    float h = hash12(cell + seed.xy);
    col += vec3(0.9, 0.95, 1.0) * step(0.93, h) * arm * fade * 3.0 * smoothstep(0.5, 0.0, length(fract(q * 90.0) - 0.5));
    return col;
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    float t = u_time;

    // Fly-through camera: orbits slowly while gliding in towards the core and back out.
    float around = t * 0.04 + u_seed * 6.2831853;
    float dist = 1.6 + 0.7 * sin(t * 0.06);
    vec3 ro = vec3(sin(around) * dist, 0.45 * dist, cos(around) * dist);
    vec3 target = vec3(0.0, -0.1, 0.0);
    vec3 forward = normalize(target - ro);
    vec3 right = normalize(cross(vec3(0.0, 1.0, 0.0), forward));
    vec3 rd = normalize(p.x * right + p.y * cross(forward, right) + 1.3 * forward);

    // Near-black sky with scattered stars.
    vec3 sky = rd * 260.0;
    float h = hash13(floor(sky) + u_seed * 91.0);
    vec3 col = vec3(0.004, 0.004, 0.01) + step(0.97, h) * smoothstep(0.4, 0.0, length(fract(sky) - 0.5)) * (h - 0.97) * 30.0;

    float spin = t * 0.08;
    if (rd.y < 0.0)
    {
        vec3 hit = ro + rd * (-ro.y / rd.y);
        vec3 glow = disk(hit.xz, spin);
        col = col * (1.0 - clamp(length(glow) * 3.0, 0.0, 1.0)) + glow;
    }

    // The core bulge: glow by the ray's nearest approach to the centre.
    float along = max(-dot(ro, rd), 0.0);
    float miss = length(ro + rd * along);
    col += mix(vec3(1.0, 0.95, 0.85), palette(u_palette, 0.1), 0.35) * (exp(-miss * miss * 60.0) * 1.4 + exp(-miss * 9.0) * 0.35);

    o_color = vec4(col * u_brightness, 1.0);
}
