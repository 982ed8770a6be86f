// The shared colour palettes, indexed as Palettes.Names: aurora, magma, ice, neon, mono, spectrum.
// t runs over 0..1 (wrapping); the result is a colour in 0..1.
vec3 palette(int index, float t)
{
    vec3 a = vec3(0.5), b = vec3(0.5), c = vec3(1.0), d;
    if (index == 1) { a = vec3(0.5, 0.25, 0.1); b = vec3(0.5, 0.35, 0.15); c = vec3(0.5, 0.5, 0.5); d = vec3(0.0, 0.1, 0.2); }
    else if (index == 2) { a = vec3(0.45, 0.65, 0.85); b = vec3(0.35, 0.3, 0.2); c = vec3(0.6, 0.6, 0.6); d = vec3(0.1, 0.05, 0.0); }
    else if (index == 3) { d = vec3(0.85, 0.15, 0.5); c = vec3(1.0, 1.0, 1.0); }
    else if (index == 4) return vec3(0.5 + 0.5 * cos(6.2831853 * t));
    else if (index == 5) d = vec3(0.0, 0.33, 0.67);
    else { a = vec3(0.3, 0.5, 0.5); b = vec3(0.3, 0.5, 0.4); c = vec3(1.0, 1.0, 1.0); d = vec3(0.55, 0.15, 0.45); }
    return clamp(a + b * cos(6.2831853 * (c * t + d)), 0.0, 1.0);
}
