/*
 * Plain option holder; only KeepDisplayMode starts non-default, as true.
 */
namespace GraphicsOverdrive.Tune
{
    public sealed class TuneSaveOptions
    {
        public string PresetName;

        public bool LinkToResolution;

        public bool KeepDisplayMode = true;
    }
}
