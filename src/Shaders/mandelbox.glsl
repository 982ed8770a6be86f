// The Mandelbox distance estimate shared by the Mandelbox scenes: box fold, sphere fold (inner
// radius 0.5), scale and offset, repeated iters times. It ends with a box instead of a point,
// so a few iterations already give a crisp lattice of boxes and pillars rather than its
// sheet-and-blob fill. trap returns the smallest squared radius seen, for colouring.
float mandelbox(vec3 p, float scale, int iters, out float trap)
{
    vec3 z = p;
    float dr = 1.0;
    trap = 1e3;
    for (int i = 0; i < iters; i++)
    {
        z = clamp(z, -1.0, 1.0) * 2.0 - z;        // box fold
        float r2 = dot(z, z);
        float k = clamp(1.0 / r2, 1.0, 4.0);      // sphere fold
        z = z * k * scale + p;
        dr = dr * k * abs(scale) + 1.0;
        trap = min(trap, r2);
    }
    vec3 q = abs(z) - 2.0;                        // the box [-2, 2]^3 the set lives in
    return (length(max(q, 0.0)) + min(max(q.x, max(q.y, q.z)), 0.0)) / dr;
}
