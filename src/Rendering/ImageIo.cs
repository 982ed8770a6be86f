namespace TorroNex.Rendering;

/// <summary>
/// Image writing for offline/screenshot export. Uses <see cref="System.Drawing.Bitmap"/>
/// via <c>System.Drawing.Common</c>.
/// </summary>
public static class ImageIo
{
    public static void SaveBgraBottomUpToPng(byte[] bgra, int width, int height, string path)
    {
        using var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(
            new System.Drawing.Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Source rows are tightly packed, 4 bytes per pixel, e.g. width 640 gives 2560 bytes.
            int rowBytes = width * 4;
            for (int y = 0; y < height; y++)
            {
                // Rows are flipped: source row 0 is the bottom of the image, as OpenGL reads it,
                // while the bitmap's row 0 is the top.
                int srcOffset = (height - 1 - y) * rowBytes;
                // Destination rows advance by Stride, which may differ from rowBytes.
                IntPtr destRow = data.Scan0 + y * data.Stride;
                System.Runtime.InteropServices.Marshal.Copy(bgra, srcOffset, destRow, rowBytes);
            }
        }
        finally
        {
            // Unlock before Save; the bitmap cannot be saved while its bits are locked.
            bmp.UnlockBits(data);
        }

        // Authored screenshot paths (e.g. "screenshots/nebula.png") commonly have
        // a relative dir component that doesn't exist yet; create it so Save
        // doesn't throw a DirectoryNotFound for everyday screenshot filenames.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
