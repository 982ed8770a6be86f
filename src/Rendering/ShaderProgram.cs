/*
 * Wraps one linked GL program and its uniforms. The constructor compiles both stages, links them,
 * and throws with the driver's log on failure. Set looks up a uniform's location once per name and
 * caches it. Every call goes to GL, so a context must be current.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Rendering;

/// <summary>A linked vertex + fragment program. Set calls apply to the program last passed to Use.</summary>
public sealed class ShaderProgram : IDisposable
{
    private readonly Dictionary<string, int> _locations = new();
    private int _handle;

    /// <summary>Compiles and links; an error throws with the shader's name and the driver's log.</summary>
    public ShaderProgram(string vertexName, string vertexSource, string fragmentName, string fragmentSource)
    {
        int vs = Compile(ShaderType.VertexShader, vertexName, vertexSource);
        int fs = Compile(ShaderType.FragmentShader, fragmentName, fragmentSource);
        _handle = GL.CreateProgram();
        GL.AttachShader(_handle, vs);
        GL.AttachShader(_handle, fs);
        GL.LinkProgram(_handle);
        // Attached shaders are only flagged for deletion and freed along with the program, so
        // deleting them right after the link is allowed.
        GL.DeleteShader(vs);
        GL.DeleteShader(fs);
        GL.GetProgram(_handle, GetProgramParameterName.LinkStatus, out int ok);
        if (ok != 0) return;
        string log = GL.GetProgramInfoLog(_handle);
        // Freed here because a throwing constructor hands the caller no object to dispose.
        Dispose();
        throw new InvalidOperationException($"Linking {vertexName} + {fragmentName} failed: {log}");
    }

    private static int Compile(ShaderType type, string name, string source)
    {
        int shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out int ok);
        if (ok != 0) return shader;
        string log = GL.GetShaderInfoLog(shader);
        GL.DeleteShader(shader);
        throw new InvalidOperationException($"Compiling {name} failed: {log}");
    }

    public void Use() => GL.UseProgram(_handle);

    public void Set(string name, int value) => GL.Uniform1(Location(name), value);
    public void Set(string name, float value) => GL.Uniform1(Location(name), value);
    public void Set(string name, Vector2 value) => GL.Uniform2(Location(name), value);
    public void Set(string name, Vector3 value) => GL.Uniform3(Location(name), value);
    public void Set(string name, Vector4 value) => GL.Uniform4(Location(name), value);

    private int Location(string name)
    {
        // GL gives -1 for a name that is absent or optimized out. That -1 is cached too, and GL
        // ignores a Uniform call at location -1, so such Sets do nothing.
        if (!_locations.TryGetValue(name, out int location))
            _locations[name] = location = GL.GetUniformLocation(_handle, name);
        return location;
    }

    public void Dispose()
    {
        // Zeroing the handle turns a second Dispose into a no-op.
        if (_handle != 0) GL.DeleteProgram(_handle);
        _handle = 0;
    }
}
