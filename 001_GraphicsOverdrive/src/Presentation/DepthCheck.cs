using GraphicsOverdrive.Native;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Presentation
{
  // The scene-depth check of the upscaler and frame generation feed: the depth copy that goes to
  // the router is read back now and then and judged (see DepthChecker); the status lines show the
  // summary.
  public static class DepthCheck
  {
    private static readonly DepthChecker s_checker = new DepthChecker("[Native]");

    public static string Summary => s_checker.Summary;

    public static void Reset() => s_checker.Reset();

    internal static void Sample(CommandBuffer cb, RenderTexture depth, Camera cam) => s_checker.Sample(cb, depth, cam);
  }
}
