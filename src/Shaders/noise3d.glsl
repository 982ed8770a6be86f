// Shared 3D value noise, the companion of noise.glsl's 2D functions: a 3D hash, smooth 3D value
// noise and a fractal sum (fbm) of it. Include it after noise.glsl or on its own.

// A pseudo-random value in 0..1 for a 3D point (arithmetic only, no sin).
float hash13(vec3 p)
{
    p = fract(p * vec3(0.1031, 0.1103, 0.0973));
    p += dot(p, p.zyx + 31.32);
    return fract((p.x + p.y) * p.z);
}

// Value noise in 0..1: random values at the corners of the unit cube around p, blended smoothly.
float valueNoise(vec3 p)
{
    vec3 i = floor(p), f = fract(p);
    vec3 u = f * f * (3.0 - 2.0 * f);
    vec2 e = vec2(1.0, 0.0);
    return mix(mix(mix(hash13(i), hash13(i + e.xyy), u.x),
                   mix(hash13(i + e.yxy), hash13(i + e.xxy), u.x), u.y),
               mix(mix(hash13(i + e.yyx), hash13(i + e.xyx), u.x),
                   mix(hash13(i + e.yxx), hash13(i + e.xxx), u.x), u.y), u.z);
}

// Fractal noise in 0..1: `octaves` layers (at most 8), each twice as fine and half as strong as
// the one before, turned so the grids do not line up.
float fbm(vec3 p, int octaves)
{
    const mat3 turn = mat3(0.00, 1.60, 1.20, -1.60, 0.72, -0.96, -1.20, -0.96, 1.28);
    float sum = 0.0, amp = 0.5, norm = 0.0;
    for (int i = 0; i < 8; i++)
    {
        if (i >= octaves) break;
        sum += amp * valueNoise(p);
        norm += amp;
        p = turn * p;
        amp *= 0.5;
    }
    return sum / norm;
}
