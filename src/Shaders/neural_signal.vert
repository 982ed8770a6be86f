#version 330 core
// Travelling signal on one edge: waves of firing run through the layers; each edge's signal
// crosses from its source to its target while the wave passes its source layer (offset by the
// edge's random value), and is hidden the rest of the cycle.
layout(location = 0) in vec4 a_src;  // source position, w per-edge random
layout(location = 1) in vec4 a_dst;  // target position, w source layer phase
uniform vec3 u_eye;
uniform float u_aspect;
uniform float u_time;
uniform float u_pointSize;
uniform float u_speed;
out float v_phase;
out float v_bright;

#include "orbit_camera.glsl"

void main()
{
    float cycle = fract(u_time * u_speed + 0.3 * a_src.w);
    float s = (cycle * 7.0 / 6.0 - a_dst.w) * 6.0;  // 0..1 while crossing this edge
    v_phase = a_dst.w;
    if (s < 0.0 || s > 1.0)
    {
        v_bright = 0.0;
        gl_Position = vec4(0.0, 0.0, 2.0, 1.0);  // outside the clip volume: not drawn
        gl_PointSize = 1.0;
        return;
    }
    gl_Position = orbitProject(mix(a_src.xyz, a_dst.xyz, smoothstep(0.0, 1.0, s)), u_eye, u_aspect, 2.0);
    float near = 5.4 / max(gl_Position.w, 0.5);
    v_bright = sin(3.14159265 * s) * min(near, 1.4);
    gl_PointSize = u_pointSize * near;
}
