#version 330 core
// One point per agent: vertex i reads agent texel (i mod width, i / width) and lands on the
// trail map at the agent's position.
uniform sampler2D u_agents;
uniform int u_agentW;
uniform float u_pointSize;

void main()
{
    vec2 pos = texelFetch(u_agents, ivec2(gl_VertexID % u_agentW, gl_VertexID / u_agentW), 0).xy;
    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);
    gl_PointSize = u_pointSize;
}
