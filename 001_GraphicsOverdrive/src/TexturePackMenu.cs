/*
 * Fixed help text for the texture fit option. It covers the 1024 px default, Auto shrinking only
 * the largest textures where an oversized pack cannot load, fixed size caps, Off, and the need to
 * restart.
 */
namespace GraphicsOverdrive
{
    public static class TexturePackMenu
    {
        public const string FitHelp =
            "The default is 1024 px on every system: Nordvik's HD pack then takes about 4.6 GB of " +
            "video memory on Vulkan (26.6 GB at full size for its HIGHER tier). Auto: on Linux and Proton, " +
            "where a pack that does not fit cannot load, its biggest textures are loaded smaller only as far " +
            "as this GPU needs; a pack that fits, and any pack on Windows, is left alone. 4096, 2048, 1024 or " +
            "512 = no texture larger than that, on every system. Off = the loader is left alone. Restart the " +
            "game after a change.";
    }
}
