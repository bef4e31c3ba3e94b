// Stand-in for Amplify Occlusion as it ships inside the game: the screen-space ambient occlusion effect on the main camera.
using UnityEngine;

namespace AmplifyOcclusion
{
    public enum SampleCountLevel
    {
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }
}

public class AmplifyOcclusionBase : MonoBehaviour
{
    public AmplifyOcclusion.SampleCountLevel SampleCount = AmplifyOcclusion.SampleCountLevel.Medium;
    public float Intensity = 1f;
    public float Radius = 2f;
    public float PowerExponent = 1.8f;
    public float Bias = 0.05f;
    public bool Downsample = true;

    /// <summary>The frames the effect was drawn in, with the sample count and resolution it drew at last.</summary>
    public int RenderedFrames { get; private set; }
    public AmplifyOcclusion.SampleCountLevel LastSampleCount { get; private set; }
    public bool LastDownsampled { get; private set; }

    // Draws the occlusion for the camera it sits on, with the values set at that moment.
    private void OnPreCull()
    {
        RenderedFrames++;
        LastSampleCount = SampleCount;
        LastDownsampled = Downsample;
    }
}

public class AmplifyOcclusionEffect : AmplifyOcclusionBase
{
}
