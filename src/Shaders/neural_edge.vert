#version 330 core
// Neural network edge end: a node position seen from the orbiting eye; the layer phase colours the
// line and farther lines are dimmer.
layout(location = 0) in vec4 a_node;  // xyz position, w layer phase
uniform vec3 u_eye;
uniform float u_aspect;
out float v_phase;
out float v_near;

#include "orbit_camera.glsl"

void main()
{
    gl_Position = orbitProject(a_node.xyz, u_eye, u_aspect, 2.0);
    v_phase = a_node.w;
    v_near = clamp(5.4 / gl_Position.w, 0.5, 1.6);
}
