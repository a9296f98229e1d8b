using System.Runtime.InteropServices;

namespace eltalor
{
    public sealed partial class eltalor
    {
        /// <summary>The Windows shell's desktop wallpaper object, used through IDesktopWallpaper.</summary>
        [ComImport]
        [Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
        public class DesktopWallpaper
        {
        }
    }
}
