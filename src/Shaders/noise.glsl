// Shared value noise: a 2D hash, smooth 2D value noise and a fractal sum (fbm) of it.

// A pseudo-random value in 0..1 for a 2D point (arithmetic only, no sin, so it stays stable
// for large coordinates).
float hash12(vec2 p)
{
    vec3 q = fract(p.xyx * vec3(0.1307, 0.1173, 0.1409));
    q += dot(q, q.yzx + 27.41);
    return fract((q.x + q.y) * q.z);
}

// Value noise in 0..1: random values at integer grid points, blended with a smooth curve.
float valueNoise(vec2 p)
{
    vec2 i = floor(p), f = fract(p);
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash12(i), hash12(i + vec2(1.0, 0.0)), u.x),
               mix(hash12(i + vec2(0.0, 1.0)), hash12(i + vec2(1.0, 1.0)), u.x), u.y);
}

// Fractal noise in 0..1: `octaves` layers of value noise (at most 8), each twice as fine and
// half as strong as the one before, turned a little so the grids do not line up.
float fbm(vec2 p, int octaves)
{
    const mat2 turn = mat2(1.6, 1.2, -1.2, 1.6);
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
