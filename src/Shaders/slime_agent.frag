#version 330 core
// Physarum agents, one per texel of the agent texture: xy = position (0..1), z = heading.
// Each step an agent samples the trail ahead and to either side, turns toward the strongest
// scent (at random when both sides beat the front), and moves forward, wrapping at the edges.
// With u_init set, agents are scattered over the screen with random headings instead.
in vec2 v_uv;
out vec4 o_agent;
uniform int u_init;
uniform float u_seed;
uniform float u_time;
uniform float u_speed;
uniform float u_sensorAngle;
uniform float u_sensorDist;
uniform float u_turn;
uniform sampler2D u_agents;
uniform sampler2D u_trail;

#include "noise.glsl"

void main()
{
    vec2 id = gl_FragCoord.xy;
    if (u_init == 1)
    {
        vec2 s = id + u_seed * 1000.0;
        o_agent = vec4(hash12(s), hash12(s + 71.7), 6.2831853 * hash12(s + 19.3), 1.0);
        return;
    }

    vec4 agent = texelFetch(u_agents, ivec2(id), 0);
    // Distances are in units of the trail map's longer side, so agents move the same in x and y.
    vec2 size = vec2(textureSize(u_trail, 0));
    vec2 unit = max(size.x, size.y) / size;
    float heading = agent.z;

    float front = texture(u_trail, agent.xy + u_sensorDist * unit * vec2(cos(heading), sin(heading))).r;
    float left = texture(u_trail, agent.xy + u_sensorDist * unit * vec2(cos(heading + u_sensorAngle), sin(heading + u_sensorAngle))).r;
    float right = texture(u_trail, agent.xy + u_sensorDist * unit * vec2(cos(heading - u_sensorAngle), sin(heading - u_sensorAngle))).r;

    float chance = hash12(id + fract(u_time * 0.61) * 512.0);
    if (left > front && right > front) heading += (chance - 0.5) * 2.0 * u_turn;
    else if (left > right && left > front) heading += u_turn;
    else if (right > front) heading -= u_turn;

    vec2 pos = fract(agent.xy + u_speed * unit * vec2(cos(heading), sin(heading)));
    o_agent = vec4(pos, mod(heading, 6.2831853), 1.0);
}
