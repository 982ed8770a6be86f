#version 330 core
// One flat colour over the target; with blending it fades or tints what is there.
out vec4 o_color;
uniform vec4 u_color;

void main()
{
    o_color = u_color;
}
