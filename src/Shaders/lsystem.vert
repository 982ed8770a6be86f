#version 330 core
// L-system plant segment vertex: fits the centred turtle position to the view, bends it in the
// wind more toward the top, and passes the normalised height on to wire.frag.
layout(location = 0) in vec2 a_pos;
layout(location = 1) in float a_height;
uniform float u_sway;
uniform float u_scale;
uniform float u_aspect;
uniform vec2 u_offset;
out float v_height;

void main()
{
    vec2 p = a_pos * u_scale;
    p.x += u_sway * a_height * a_height;  // the base stays rooted, the crown sways
    gl_Position = vec4(p.x / u_aspect + u_offset.x, p.y + u_offset.y, 0.0, 1.0);
    v_height = a_height;
}
