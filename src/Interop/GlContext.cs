using System.Drawing;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Platform;

namespace TorroNex.Interop;

/// <summary>
/// An OpenGL 3.3 core context bound to one native window. On Windows OpenTK creates it from the
/// HWND; elsewhere (Mono on X11) it is made through GLX, and OpenTK's GL entry points are loaded
/// through glXGetProcAddressARB. There GL draws into a child X window kept at the control's client
/// size: without a window manager Mono's X window of a bordered form has the outer size, so the
/// picture would otherwise not fill the client area.
/// </summary>
public sealed class GlContext : IDisposable
{
    private readonly IWindowInfo? _windowInfo;
    private readonly GraphicsContext _graphics;
    private readonly Control? _control;
    private nint _display, _context, _window;

    public GlContext(nint windowHandle)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            _windowInfo = Utilities.CreateWindowsWindowInfo(windowHandle);
            _graphics = new GraphicsContext(GraphicsMode.Default, _windowInfo, 3, 3, GraphicsContextFlags.ForwardCompatible);
            _graphics.MakeCurrent(_windowInfo);
            _graphics.LoadAll();
            return;
        }

        _display = Glx.XOpenDisplay(IntPtr.Zero);
        if (_display == IntPtr.Zero) throw new InvalidOperationException("Could not open the X display.");
        _context = Glx.CreateCoreContext(_display);
        _control = Control.FromHandle(windowHandle);
        // A window of another process (the preview pane) keeps its size; one of ours is followed.
        Size size;
        if (_control != null) size = _control.ClientSize;
        else Native.GetClientSize(windowHandle, out size);
        _window = Glx.XCreateSimpleWindow(_display, windowHandle, 0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height), 0, 0, 0);
        Glx.XMapWindow(_display, _window);
        if (_control != null) _control.Resize += OnResize;
        MakeCurrent();
        _graphics = new GraphicsContext(new ContextHandle(_context), Glx.glXGetProcAddressARB,
            () => new ContextHandle(Glx.glXGetCurrentContext()));
        _graphics.LoadAll();
    }

    private void OnResize(object? sender, EventArgs e) =>
        Glx.XResizeWindow(_display, _window, Math.Max(1, _control!.ClientSize.Width), Math.Max(1, _control.ClientSize.Height));

    public void MakeCurrent()
    {
        if (_windowInfo != null) _graphics.MakeCurrent(_windowInfo);
        else if (!Glx.glXMakeCurrent(_display, _window, _context))
            throw new InvalidOperationException("glXMakeCurrent failed.");
    }

    public void SwapBuffers()
    {
        if (_windowInfo != null) _graphics.SwapBuffers();
        else Glx.glXSwapBuffers(_display, _window);
    }

    public void Dispose()
    {
        _graphics.Dispose();
        if (_display == IntPtr.Zero) return;
        if (_control != null) _control.Resize -= OnResize;
        Glx.glXMakeCurrent(_display, IntPtr.Zero, IntPtr.Zero);
        Glx.glXDestroyContext(_display, _context);
        Glx.XDestroyWindow(_display, _window);
        Glx.XCloseDisplay(_display);
        _display = _context = _window = IntPtr.Zero;
    }

    /// <summary>The few libX11 and libGL (GLX) calls the X11 path needs.</summary>
    private static class Glx
    {
        private const string X11 = "libX11.so.6", GL = "libGL.so.1";
        private const int RenderType = 0x8011, RgbaBit = 1, DrawableType = 0x8010, WindowBit = 1,
            DoubleBuffer = 5, DepthSize = 12, VisualId = 0x800B;
        private const int ContextMajor = 0x2091, ContextMinor = 0x2092, ProfileMask = 0x9126, CoreProfileBit = 1;

        private delegate nint CreateContextAttribs(nint display, nint config, nint share, bool direct, int[] attribs);

        /// <summary>
        /// Picks the framebuffer config whose visual is the screen's default one, which the
        /// window was created with, and makes a 3.3 core context for it.
        /// </summary>
        public static nint CreateCoreContext(nint display)
        {
            int screen = XDefaultScreen(display);
            nint wanted = XVisualIDFromVisual(XDefaultVisual(display, screen));
            int[] attribs = { RenderType, RgbaBit, DrawableType, WindowBit, DoubleBuffer, 1, DepthSize, 24, 0 };
            nint configs = glXChooseFBConfig(display, screen, attribs, out int count);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    nint config = Marshal.ReadIntPtr(configs, i * IntPtr.Size);
                    if (glXGetFBConfigAttrib(display, config, VisualId, out int id) != 0 || id != wanted) continue;
                    var create = Marshal.GetDelegateForFunctionPointer<CreateContextAttribs>(
                        glXGetProcAddressARB("glXCreateContextAttribsARB"));
                    nint context = create(display, config, IntPtr.Zero, true,
                        new[] { ContextMajor, 3, ContextMinor, 3, ProfileMask, CoreProfileBit, 0 });
                    if (context == IntPtr.Zero) break;
                    return context;
                }
            }
            finally { if (configs != IntPtr.Zero) XFree(configs); }
            throw new InvalidOperationException("No GLX 3.3 core context for the default visual.");
        }

        [DllImport(X11)] public static extern nint XOpenDisplay(nint name);
        [DllImport(X11)] public static extern int XCloseDisplay(nint display);
        [DllImport(X11)] private static extern int XDefaultScreen(nint display);
        [DllImport(X11)] private static extern nint XDefaultVisual(nint display, int screen);
        [DllImport(X11)] private static extern nint XVisualIDFromVisual(nint visual);
        [DllImport(X11)] private static extern int XFree(nint data);
        [DllImport(X11)] public static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, int width, int height,
            int border, nint borderColor, nint background);
        [DllImport(X11)] public static extern int XMapWindow(nint display, nint window);
        [DllImport(X11)] public static extern int XResizeWindow(nint display, nint window, int width, int height);
        [DllImport(X11)] public static extern int XDestroyWindow(nint display, nint window);
        [DllImport(GL)] private static extern nint glXChooseFBConfig(nint display, int screen, int[] attribs, out int count);
        [DllImport(GL)] private static extern int glXGetFBConfigAttrib(nint display, nint config, int attribute, out int value);
        [DllImport(GL)] public static extern nint glXGetProcAddressARB(string name);
        [DllImport(GL)] public static extern nint glXGetCurrentContext();
        [DllImport(GL)] public static extern bool glXMakeCurrent(nint display, nint drawable, nint context);
        [DllImport(GL)] public static extern void glXSwapBuffers(nint display, nint drawable);
        [DllImport(GL)] public static extern void glXDestroyContext(nint display, nint context);
    }
}
