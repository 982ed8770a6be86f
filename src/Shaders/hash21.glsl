// A pseudo-random value in 0..1 from a 2D input (sine-free, so it behaves the same on every driver).
float hash21(vec2 p)
{
    vec3 q = fract(p.xyx * 0.1031);
    q += dot(q, q.yzx + 33.33);
    return fract((q.x + q.y) * q.z);
}
