#version 330 core
// Strange attractor particle: moves the attractor into view around u_center, projects it from the
// orbiting eye and hands the colour coordinate and depth brightness to attractor.frag.
layout(location = 0) in vec3 a_pos;
uniform vec3 u_eye;
uniform vec3 u_center;
uniform float u_aspect;
uniform float u_worldScale;
uniform float u_pointSize;
uniform float u_time;
out float v_t;      // palette coordinate
out float v_bright; // brightness factor

#include "orbit_camera.glsl"

void main()
{
    vec3 world = (a_pos - u_center) * u_worldScale;
    gl_Position = orbitProject(world, u_eye, u_aspect, 2.0);
    float near = 5.0 / max(gl_Position.w, 0.5);  // about 1 at the orbit distance, more when closer
    gl_PointSize = u_pointSize * near;
    // Colour by distance from the centre (core vs. outer lobes), drifting slowly with time.
    v_t = length(world) * 0.45 + u_time * 0.015;
    v_bright = 0.3 * near * near;
}
