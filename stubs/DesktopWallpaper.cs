// Stand-in for the Windows shell's DesktopWallpaper COM object (CLSID C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD),
// compiled into eltalor.exe instead of the COM class when the build is not on Windows.
// It implements IDesktopWallpaper over this machine's screens (Screen.AllScreens, e.g. under Xvfb),
// keeps each monitor's wallpaper, the colour and the position, and writes the last wallpaper path
// to HKCU\Control Panel\Desktop\WallPaper as Windows does. It paints nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace eltalor
{
    public sealed partial class eltalor
    {
        /// <summary>
        /// Slideshow calls and Enable throw NotSupportedException in this stub, unlike the Windows
        /// DesktopWallpaper object, which implements them. Code that reaches those calls fails only
        /// under this stub.
        /// </summary>
        public class DesktopWallpaper : IDesktopWallpaper
        {
            private readonly Dictionary<string, string> wallpapers = new Dictionary<string, string>();
            private uint backgroundColor;
            private DesktopWallpaperPosition position;

            private static Screen ScreenOf(string monitorID)
            {
                return Screen.AllScreens.First(s => s.DeviceName == monitorID);
            }

            public void SetWallpaper(string monitorID, string wallpaper)
            {
                ScreenOf(monitorID);
                wallpapers[monitorID] = wallpaper;
                using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
                {
                    desktop.SetValue("WallPaper", wallpaper, RegistryValueKind.String);
                }
            }

            public string GetWallpaper(string monitorID)
            {
                ScreenOf(monitorID);
                return wallpapers.TryGetValue(monitorID, out string wallpaper) ? wallpaper : "";
            }

            public string GetMonitorDevicePathAt(uint monitorIndex) { return Screen.AllScreens[monitorIndex].DeviceName; }

            public uint GetMonitorDevicePathCount() { return (uint)Screen.AllScreens.Length; }

            public Rect GetMonitorRECT(string monitorID)
            {
                var bounds = ScreenOf(monitorID).Bounds;
                return new Rect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
            }

            public void SetBackgroundColor(uint color) { backgroundColor = color; }

            public uint GetBackgroundColor() { return backgroundColor; }

            public void SetPosition(DesktopWallpaperPosition position) { this.position = position; }

            public DesktopWallpaperPosition GetPosition() { return position; }

            public void SetSlideshow(IntPtr items) { throw new NotSupportedException(); }

            public IntPtr GetSlideshow() { throw new NotSupportedException(); }

            public void SetSlideshowOptions(DesktopSlideshowDirection options, uint slideshowTick) { throw new NotSupportedException(); }

            public void GetSlideshowOptions(out DesktopSlideshowDirection options, out uint slideshowTick) { throw new NotSupportedException(); }

            public void AdvanceSlideshow(string monitorID, DesktopSlideshowDirection direction) { throw new NotSupportedException(); }

            public DesktopSlideshowDirection GetStatus() { throw new NotSupportedException(); }

            public void Enable(bool enable) { throw new NotSupportedException(); }
        }
    }
}
