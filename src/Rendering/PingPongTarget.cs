using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Rendering;

/// <summary>
/// A pair of same-sized off-screen float textures used for a feedback trail /
/// decay accumulation loop: read last frame's contents from one texture while
/// writing the new frame into the other, then <see cref="Swap"/> so the next
/// frame reads what was just written.
/// </summary>
public sealed class PingPongTarget : IDisposable
{
    private readonly int[] _fbo = new int[2];
    private readonly int[] _tex = new int[2];
    private readonly PixelInternalFormat _internalFormat;
    private readonly PixelFormat _format;
    private readonly PixelType _type;
    private readonly bool _linear;
    private readonly bool _repeat;
    /// <summary>
    /// Index of the read texture; the write texture is always the other one, 1 - _cur.
    /// </summary>
    private int _cur;

    public int Width { get; private set; }
    public int Height { get; private set; }

    public PingPongTarget(
        int width,
        int height,
        PixelInternalFormat internalFormat = PixelInternalFormat.Rgba16f,
        PixelFormat format = PixelFormat.Rgba,
        PixelType type = PixelType.Float,
        bool linear = false,
        bool repeat = true)
    {
        _internalFormat = internalFormat;
        _format = format;
        _type = type;
        _linear = linear;
        _repeat = repeat;
        // Allocate clamps both sizes to at least 1.
        Allocate(width, height);
    }

    /// <summary>Last frame's write target: bind as a sampler source this frame.</summary>
    public int ReadTexture => _tex[_cur];

    /// <summary>This frame's write target: bound by <see cref="BindWrite"/>.</summary>
    public int WriteTexture => _tex[1 - _cur];

    /// <summary>Binds the write texture's FBO + viewport and leaves it bound until the caller changes it.</summary>
    public void BindWrite()
    {
        // Binds the write side's FBO; sampling ReadTexture at the same time reads the other
        // texture, so no feedback loop forms.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo[1 - _cur]);
        GL.Viewport(0, 0, Width, Height);
    }

    /// <summary>Makes the just-written frame the next frame's read source.</summary>
    public void Swap() => _cur = 1 - _cur;

    /// <summary>Reallocates both textures on a size change; no-op when dimensions are unchanged.</summary>
    public void Resize(int width, int height)
    {
        // Clamp first so the comparison matches the clamped size Allocate stored.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Skipping here keeps the trail contents when the size has not changed.
        if (width == Width && height == Height) return;
        // A real resize throws away both textures, so any accumulated trail is lost.
        Free();
        Allocate(width, height);
    }

    /// <summary>Clears both textures to the given color.</summary>
    public void ClearBoth(float r, float g, float b, float a)
    {
        // Clears both sides so the first reads after a resize or reset do not return undefined
        // texture data.
        for (int i = 0; i < 2; i++)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo[i]);
            GL.ClearColor(r, g, b, a);
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }
        // Leaves the default framebuffer bound afterwards.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    private void Allocate(int width, int height)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);

        // The same filter value is used for both min and mag, so no mipmaps are needed.
        int filter = _linear ? (int)TextureMinFilter.Linear : (int)TextureMinFilter.Nearest;
        int wrap = _repeat ? (int)TextureWrapMode.Repeat : (int)TextureWrapMode.ClampToEdge;

        for (int i = 0; i < 2; i++)
        {
            _tex[i] = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _tex[i]);
            // A null data pointer only reserves storage; contents stay undefined until cleared or
            // drawn.
            GL.TexImage2D(TextureTarget.Texture2D, 0, _internalFormat, Width, Height, 0, _format, _type, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, wrap);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, wrap);

            _fbo[i] = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo[i]);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _tex[i], 0);
            // Checked for each FBO because a float format may not be renderable on every driver.
            var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            if (status != FramebufferErrorCode.FramebufferComplete)
                throw new InvalidOperationException($"PingPongTarget incomplete: {status}");
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        // New textures reset the read index to the first texture.
        _cur = 0;
    }

    private void Free()
    {
        for (int i = 0; i < 2; i++)
        {
            if (_fbo[i] != 0) GL.DeleteFramebuffer(_fbo[i]);
            if (_tex[i] != 0) GL.DeleteTexture(_tex[i]);
            // Zeroed so a second Free or Dispose deletes nothing twice.
            _fbo[i] = _tex[i] = 0;
        }
    }

    public void Dispose() => Free();
}
