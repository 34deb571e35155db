using System;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;

namespace PelraRel.Core
{
    /// <summary>
    /// Puts an icon on a ribbon button: the PNG of that name in the Icons folder beside the add-in,
    /// or a blank placeholder where the picture is not shipped. A missing or unreadable icon never
    /// stops the ribbon.
    /// </summary>
    public static class RibbonIconHelper
    {
        public static void SetIcon(RibbonButton button, string iconFile)
        {
            if (button == null || string.IsNullOrEmpty(iconFile)) return;
            try
            {
                string dir = Path.GetDirectoryName(typeof(RibbonIconHelper).Assembly.Location) ?? string.Empty;
                Apply(button, Path.Combine(dir, "Icons", iconFile));
            }
            catch
            {
                // WPF imaging is not there (or the file is unreadable): the button keeps its text only.
            }
        }

        // Kept apart so that a host without WPF fails inside SetIcon's try, not when SetIcon is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Apply(RibbonButton button, string path)
        {
            System.Windows.Media.ImageSource large = Load(path, 32), small = Load(path, 16);
            button.LargeImage = large;
            button.Image = small;
        }

        private static System.Windows.Media.ImageSource Load(string path, int size)
        {
            if (File.Exists(path))
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path);
                bmp.DecodePixelWidth = size;
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            var blank = System.Windows.Media.Imaging.BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
            blank.Freeze();
            return blank;
        }
    }
}
