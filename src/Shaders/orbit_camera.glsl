// Shared look-at camera for the orbiting 3D point/line effects: the eye looks at the origin with
// +y up; returns the clip position, whose w is the view depth.
vec4 orbitProject(vec3 world, vec3 eye, float aspect, float focal)
{
    vec3 fwd = normalize(-eye);
    vec3 right = normalize(cross(fwd, vec3(0.0, 1.0, 0.0)));
    vec3 up = cross(right, fwd);
    vec3 v = world - eye;
    vec3 c = vec3(dot(v, right), dot(v, up), dot(v, fwd));
    // z = 0 keeps every point in front of the eye inside the clip volume; behind it, w < 0 clips.
    return vec4(c.x * focal / aspect, c.y * focal, 0.0, c.z);
}
