#version 330 core
// Neural network node as a glow sprite: projected from the orbiting eye, sized by distance, and
// pulsed by a ripple that runs outward over each layer disc (radius normalised by u_wave) and on
// from layer to layer.
layout(location = 0) in vec4 a_node;  // xyz position, w layer phase
uniform vec3 u_eye;
uniform float u_aspect;
uniform float u_pointSize;
uniform float u_time;
uniform float u_wave;
out float v_phase;
out float v_act;
out float v_near;

#include "orbit_camera.glsl"

void main()
{
    gl_Position = orbitProject(a_node.xyz, u_eye, u_aspect, 2.0);
    v_near = 5.4 / max(gl_Position.w, 0.5);
    float r = length(a_node.xy) / u_wave;
    v_act = 0.5 + 0.5 * sin(u_time * 1.3 - r * 5.0 - a_node.w * 6.0);
    v_phase = a_node.w;
    gl_PointSize = u_pointSize * v_near * (0.6 + 0.4 * v_act);
}
