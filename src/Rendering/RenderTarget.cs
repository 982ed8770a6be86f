/*
 * Owns one off-screen framebuffer with an 8-bit RGBA colour texture and a 24-bit depth
 * renderbuffer, never smaller than 1x1. Callers bind it with BindForRender and draw into it. They
 * then either stretch it onto the default framebuffer with BlitToScreen or read its pixels with
 * ReadPixelsBgra, and both leave framebuffer 0 bound. Resize rebuilds all three GL objects only
 * when the clamped size changes, and Dispose releases them.
 */
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Rendering;

public sealed class RenderTarget : IDisposable
{
    /// <summary>
    /// These are the GL names of the owned objects; zero means not allocated, which Free relies on
    /// to skip deletion.
    /// </summary>
    private int _fbo, _colorTex, _depthRb;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int ColorTexture => _colorTex;

    public RenderTarget(int width, int height)
    {
        Allocate(width, height);
    }

    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Clamping happens before the comparison, so a 0x0 request on a 1x1 target is a no-op
        // rather than a reallocation.
        if (width == Width && height == Height) return;
        Free();
        Allocate(width, height);
    }

    private void Allocate(int width, int height)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);

        // The texture storage is allocated without initial data, so the Bgra/UnsignedByte
        // arguments only describe an upload that never happens.
        _colorTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _colorTex);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, Width, Height,
            0, PixelFormat.Bgra, PixelType.UnsignedByte, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        _depthRb = GL.GenRenderbuffer();
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _depthRb);
        GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, Width, Height);

        _fbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _colorTex, 0);
        GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            RenderbufferTarget.Renderbuffer, _depthRb);

        var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != FramebufferErrorCode.FramebufferComplete)
            throw new InvalidOperationException($"RenderTarget incomplete: {status}");

        // This leaves framebuffer 0 bound, so drawing after construction or Resize doesn't land in
        // this target unless BindForRender is called.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    public void BindForRender()
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        GL.Viewport(0, 0, Width, Height);
    }

    public void BlitToScreen(int screenWidth, int screenHeight)
    {
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _fbo);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
        // Scales the whole target to the given screen size with linear filtering; only colour is
        // copied, not depth.
        GL.BlitFramebuffer(0, 0, Width, Height, 0, 0, screenWidth, screenHeight,
            ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Linear);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    public byte[] ReadPixelsBgra()
    {
        // Each pixel takes four bytes, with rows bottom-up as GL returns them, matching
        // SaveBgraBottomUpToPng's input; for example, 1920x1080 gives 8,294,400 bytes.
        var data = new byte[Width * Height * 4];
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        GL.ReadPixels(0, 0, Width, Height, PixelFormat.Bgra, PixelType.UnsignedByte, data);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        return data;
    }

    private void Free()
    {
        if (_fbo != 0) GL.DeleteFramebuffer(_fbo);
        if (_colorTex != 0) GL.DeleteTexture(_colorTex);
        if (_depthRb != 0) GL.DeleteRenderbuffer(_depthRb);
        _fbo = _colorTex = _depthRb = 0;
    }

    public void Dispose() => Free();
}
