#version 330 core
// Shows the smoke: the dye colours, softly tone-mapped and scaled by the brightness setting.
in vec2 v_uv;
out vec4 o_color;
uniform sampler2D u_dye;
uniform float u_brightness;

void main()
{
    vec3 dye = texture(u_dye, v_uv).rgb;
    o_color = vec4((1.0 - exp(-3.0 * dye)) * u_brightness, 1.0);
}
