using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher.UI
{
    /// <summary>
    /// The window's art, embedded in the exe under the bare file names of src/UI/Skin.
    /// </summary>
    internal static class Skin
    {
        public static Bitmap Bitmap(string name)
        {
            var stream = typeof(Skin).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Missing skin image " + name);
            // GDI+ reads a Bitmap's stream lazily, so the bitmap is copied and the stream closed.
            using (stream)
            using (var image = new Bitmap(stream))
            {
                return new Bitmap(image);
            }
        }

        public static Icon AppIcon()
        {
            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotImplementedException || ex is System.IO.IOException)
            {
                // Mono may not read icons out of an exe.
                return SystemIcons.Application;
            }
        }
    }
}
