#version 330 core
// Trail diffusion and decay: a 3x3 box blur of the scent, scaled down by u_decay.
in vec2 v_uv;
out vec4 o_color;
uniform sampler2D u_trail;
uniform vec2 u_texel;
uniform float u_decay;

void main()
{
    float sum = 0.0;
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
            sum += texture(u_trail, v_uv + vec2(x, y) * u_texel).r;
    o_color = vec4(sum / 9.0 * u_decay, 0.0, 0.0, 1.0);
}
