// Shared sphere-tracing helpers for the raymarched scenes. The including shader defines
// float map(vec3 p), a distance estimate, before its #include "raymarch.glsl" line.

// Camera basis looking from ro at ta, rolled by roll radians about the view axis.
mat3 lookAt(vec3 ro, vec3 ta, float roll)
{
    vec3 f = normalize(ta - ro);
    vec3 up = vec3(sin(roll), cos(roll), 0.0);
    vec3 r = normalize(cross(f, up));
    return mat3(r, cross(r, f), f);
}

// Sphere-traces from ro along rd for at most maxSteps steps or tMax units; returns the distance
// reached and the fraction of the step budget used (for glow and cheap occlusion).
float march(vec3 ro, vec3 rd, float tMax, int maxSteps, out float stepFrac)
{
    float t = 0.0;
    int i = 0;
    for (; i < maxSteps; i++)
    {
        float d = map(ro + rd * t);
        if (d < 0.003 * t + 0.0005 || t > tMax) break;
        t += d;
    }
    stepFrac = float(i) / float(maxSteps);
    return t;
}

// Surface normal from four taps of the distance estimate (tetrahedron layout).
vec3 calcNormal(vec3 p, float e)
{
    vec2 k = vec2(1.0, -1.0);
    return normalize(k.xyy * map(p + k.xyy * e) + k.yyx * map(p + k.yyx * e)
                   + k.yxy * map(p + k.yxy * e) + k.xxx * map(p + k.xxx * e));
}

// Penumbra-style soft shadow toward light direction l over at most tMax units in 8 steps;
// k sets the penumbra sharpness.
float softShadow(vec3 p, vec3 l, float k, float tMax)
{
    float res = 1.0, t = 0.02;
    for (int i = 0; i < 8 && res > 0.02 && t < tMax; i++)
    {
        float h = map(p + l * t);
        res = min(res, k * h / t);
        t += clamp(h, 0.02, tMax * 0.2);
    }
    return clamp(res, 0.0, 1.0);
}

// Ambient occlusion: how open the space is along the normal, as the weighted mean of
// distance / height over four samples spaced by s (1 = open, 0 = buried).
float ambientOcclusion(vec3 p, vec3 n, float s)
{
    float open = 0.0, w = 1.0;
    for (int i = 1; i <= 4; i++)
    {
        float h = s * float(i);
        open += w * clamp(map(p + n * h) / h, 0.0, 1.0);
        w *= 0.6;
    }
    return open / 2.176;   // the sum of the weights
}
