namespace TorroNex.Rendering;

/// <summary>
/// Builds programs from the GLSL sources embedded from src/Shaders. A line
/// <c>#include "name"</c> is replaced by that file's source, so shared functions such as the
/// palette are written once.
/// </summary>
public sealed class ShaderLibrary
{
    /// <summary>Draws one triangle covering the screen from gl_VertexID and passes v_uv in 0..1.</summary>
    private const string FullscreenVertex = "fullscreen.vert";

    public ShaderProgram LoadFullscreen(string frag) => Load(FullscreenVertex, frag);

    public ShaderProgram Load(string vert, string frag) =>
        new(vert, ReadSource(vert), frag, ReadSource(frag));

    private static string ReadSource(string name)
    {
        using var stream = typeof(ShaderLibrary).Assembly.GetManifestResourceStream("Shaders/" + name)
            ?? throw new FileNotFoundException($"Shader source {name} is not embedded.");
        using var reader = new StreamReader(stream);
        var lines = reader.ReadToEnd().Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("#include \"", StringComparison.Ordinal))
                lines[i] = ReadSource(line.Substring(10).TrimEnd('"'));
        }
        return string.Join("\n", lines);
    }
}
