#version 330 core
// One flow-field particle as a point: fetched from the state texture by its index (u_pw texels
// per row), coloured and brightened by its flow speed and faded in and out over its life; drawn
// by attractor.frag.
uniform sampler2D u_particles;
uniform int u_pw;
uniform float u_aspect;
uniform float u_pointSize;
out float v_t;      // palette coordinate
out float v_bright; // brightness factor

void main()
{
    vec4 s = texelFetch(u_particles, ivec2(gl_VertexID % u_pw, gl_VertexID / u_pw), 0);
    gl_Position = vec4(s.x / u_aspect, s.y, 0.0, 1.0);
    gl_PointSize = u_pointSize;
    v_t = 0.1 + 0.3 * s.w;
    v_bright = sin(3.14159265 * s.z) * (0.8 + min(s.w, 2.5));
}
