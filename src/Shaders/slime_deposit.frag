#version 330 core
// The scent one agent adds to the trail map (summed by additive blending).
out vec4 o_color;
uniform float u_deposit;

void main()
{
    o_color = vec4(u_deposit, 0.0, 0.0, 0.0);
}
