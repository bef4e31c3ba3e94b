namespace GraphicsOverdrive.Benchmark
{
    /// <summary>How far the world tour goes: Quick stays near the start.</summary>
    public enum WorldRoute
    {
        Quick,
        Full
    }

    /// <summary>What a tour stop is for.</summary>
    public enum TourStopKind
    {
        Core,
        Entry,
        Camera,
        Landmark,
        Lights,
        Fire,
        Emission,
        Lava,
        Forest,
        Water,
        Peak,
        Sea,
        Showcase
    }

    /// <summary>How a section is lit; None is an unlit section flown at its own time of day.</summary>
    public enum TourLit
    {
        None,
        Day,
        Airport,
        Real,
        Lava,
        Showcase
    }

    /// <summary>The fires a showcase places; the order indexes TourShowcaseWorld.PrefabNames.</summary>
    public enum ShowcaseKind
    {
        Bonfire,
        FirePit,
        Torch,
        Brazier
    }

    /// <summary>One fire of a showcase: what it is, where on the ground, and which way it faces.</summary>
    public sealed class ShowcaseSite
    {
        public ShowcaseKind Kind;
        public float X, Z;
        /// <summary>In radians.</summary>
        public float Yaw;
    }
}
