#version 330 core
// Iridescent: a membrane of cells (Worley noise), like soap foam, an oil slick or a beetle shell,
// coloured by thin-film interference. Each cell bulges into a dome; the film colour follows the
// film's thickness and the angle it is seen at, so colours cycle through the palette across the
// domes as the cells drift and the film flows. u_scale sets how many cells fill the view.
in vec2 v_uv;
out vec4 o_color;
uniform float u_time;
uniform vec2 u_res;
uniform int u_palette;
uniform float u_brightness;
uniform float u_scale;
uniform float u_seed;

#include "palette.glsl"
#include "noise.glsl"

// Cells around drifting centres. Returns the wall measure (second-nearest minus nearest centre
// distance, zero on a wall) and a smooth minimum of the squared distances to the centres, whose
// slope is written to `slope`: the membrane's shape, a bowl round each centre rising to the walls.
vec2 cells(vec2 p, out vec2 slope)
{
    const float k = 8.0;
    vec2 cell = floor(p), gradient = vec2(0.0);
    float f1 = 9.0, f2 = 9.0, sum = 0.0;
    for (int y = -1; y <= 1; y++)
    for (int x = -1; x <= 1; x++)
    {
        vec2 c = cell + vec2(x, y);
        vec2 h = vec2(hash12(c + u_seed * 71.0), hash12(c + u_seed * 71.0 + 19.7));
        vec2 d = p - c - 0.5 - 0.4 * sin(u_time * 0.5 + 6.2831853 * h);
        float l = length(d), w = exp(-k * l * l);
        sum += w;
        gradient += w * 2.0 * d;
        if (l < f1) { f2 = f1; f1 = l; }
        else if (l < f2) f2 = l;
    }
    slope = gradient / sum;
    return vec2(f2 - f1, -log(sum) / k);
}

void main()
{
    vec2 p = (v_uv * u_res - 0.5 * u_res) / u_res.y;
    // A gently tilting view: the view direction changes across the screen and over time.
    vec3 view = normalize(vec3(p + 0.3 * vec2(sin(u_time * 0.21), cos(u_time * 0.17)), -1.2));
    vec2 q = p * u_scale * 3.0 + vec2(u_time * 0.05, 0.0);

    vec2 slope;
    vec2 c = cells(q, slope);
    float height = c.y;
    vec3 n = normalize(vec3(-slope * 0.5, 1.0));

    // Thin film: path difference = 2 * n_film * thickness * cos(refracted angle). The thickness
    // follows the membrane shape and a slow flow of the film.
    float cosi = clamp(dot(n, -view), 0.0, 1.0);
    float cost = sqrt(1.0 - (1.0 - cosi * cosi) / (1.33 * 1.33));
    float thickness = 0.15 + 0.35 * height + 0.6 * fbm(q * 0.25 + vec2(fbm(q * 0.2 - u_time * 0.03, 2), u_time * 0.06), 3);
    float path = 2.0 * 1.33 * thickness * cost;
    vec3 film = palette(u_palette, path + 0.05 * u_time);
    // Thick film washes the colours out, as higher interference orders overlap.
    film = mix(film, vec3(dot(film, vec3(0.333))), smoothstep(1.0, 2.5, path) * 0.6);

    vec3 lightDir = normalize(vec3(-0.4, 0.5, 0.8));
    float diffuse = 0.45 + 0.55 * max(dot(n, lightDir), 0.0);
    float spec = pow(max(dot(reflect(view, n), lightDir), 0.0), 40.0);
    float walls = smoothstep(0.0, 0.05, c.x);
    float sheen = 0.15 + 0.5 * pow(1.0 - cosi, 3.0);    // glancing light reflects off the film
    vec3 col = mix(film * diffuse, vec3(0.9), sheen) * mix(0.2, 1.0, walls) + vec3(spec) * 0.7;
    o_color = vec4(col * u_brightness, 1.0);
}
