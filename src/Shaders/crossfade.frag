#version 330 core
// Mixes the outgoing effect's picture (u_a) into the incoming one (u_b) by u_mix.
in vec2 v_uv;
out vec4 o_color;
uniform sampler2D u_a;
uniform sampler2D u_b;
uniform float u_mix;

void main()
{
    vec3 a = texture(u_a, v_uv).rgb;
    vec3 b = texture(u_b, v_uv).rgb;
    o_color = vec4(mix(a, b, smoothstep(0.0, 1.0, u_mix)), 1.0);
}
