#version 330 core
// Quaternion Julia: the 3D slice (w = 0) of the Julia set of z -> z^2 + c over the quaternions,
// raymarched with its distance estimate while c drifts so the sculpture slowly morphs and the
// camera orbits it. Key light with soft shadow, ambient occlusion and a fresnel rim.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_camSpeed;
uniform float u_morph;
uniform float u_seed;

#include "palette.glsl"

vec4 g_c;       // the Julia constant of this frame
float g_trap;   // orbit trap of the last map() call, used for colouring

float map(vec3 p)
{
    // Outside the bounding sphere the loop runs zero times and the sphere distance is used
    // (a software rasteriser runs both sides of a branch, but skips a loop nobody enters).
    float bound = length(p) - 1.6;
    int iters = bound > 0.05 ? 0 : 10;
    vec4 z = vec4(p, 0.0);
    float dz = 1.0, r2 = dot(z, z);
    g_trap = 1e3;
    for (int i = 0; i < iters && r2 < 16.0; i++)
    {
        dz *= 2.0 * sqrt(r2);
        z = vec4(z.x * z.x - dot(z.yzw, z.yzw), 2.0 * z.x * z.yzw) + g_c;   // quaternion square
        r2 = dot(z, z);
        g_trap = min(g_trap, r2);
    }
    float r = sqrt(r2);
    return iters == 0 ? bound : 0.5 * r * log(r) / dz;
}

#include "raymarch.glsl"

void main()
{
    float m = u_time * u_morph * 0.15 + u_seed * 40.0;
    g_c = vec4(-0.2, 0.4, 0.3, 0.1) + 0.35 * sin(vec4(1.0, 1.3, 1.7, 2.3) * m + vec4(0.0, 2.0, 4.0, 1.0));

    float a = u_time * u_camSpeed * 0.25 + u_seed * 6.2831853;
    vec3 ro = vec3(3.0 * cos(a), 1.1 * sin(a * 0.7), 3.0 * sin(a));
    vec2 uv = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    vec3 rd = lookAt(ro, vec3(0.0), 0.0) * normalize(vec3(uv, 1.7));

    vec3 col = palette(u_palette, 0.65 + 0.2 * uv.y) * (0.06 + 0.1 * (1.0 - length(uv)));
    float stepFrac;
    float t = march(ro, rd, 5.0, 80, stepFrac);
    if (t < 5.0)
    {
        vec3 p = ro + rd * t;
        vec3 n = calcNormal(p, 0.001);
        map(p);
        vec3 base = palette(u_palette, 0.8 * sqrt(g_trap) + 0.15 * n.y + u_seed);
        vec3 light = normalize(vec3(0.6, 0.7, 0.4));
        float dif = max(dot(n, light), 0.0) * softShadow(p + n * 0.003, light, 12.0, 2.0);
        float ao = ambientOcclusion(p, n, 0.05);
        float rim = pow(1.0 - max(dot(n, -rd), 0.0), 3.0);
        float spec = pow(max(dot(reflect(rd, n), light), 0.0), 32.0) * dif;
        col = base * (0.12 + 0.2 * ao + 1.0 * dif) * (0.5 + 0.5 * ao) + rim * 0.5 * palette(u_palette, 0.9) * ao + spec * 0.7;
    }
    o_color = vec4(pow(col * u_brightness, vec3(0.85)), 1.0);
}
