/*
 * Gives the plugin typed access, through reflection, to private fields and methods of the game's
 * UpscaledFrameBuffer and FrameBufferScaler. Resolve runs once. It builds Harmony field references
 * and open-instance delegates, and puts the name of anything it can't find with the expected type
 * or signature into s_missing. ApplyHooks patches two game methods and adds any hook it can't
 * apply to the same list. Available is true only while that list is empty, so callers check it
 * before using the accessors, because a failed lookup leaves that accessor's delegate null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GraphicsOverdrive;

internal static class GameFrameBuffer
{
    /// <summary>
    /// References to static fields of UpscaledFrameBuffer. This FieldRef form takes no instance.
    /// </summary>
    private static AccessTools.FieldRef<uint> s_targetVertical;
    private static AccessTools.FieldRef<bool> s_autoTarget;
    private static AccessTools.FieldRef<UpscalingAlgorithm> s_algorithm;
    /// <summary>
    /// References to instance fields. Each call passes the object whose field is read or written.
    /// </summary>
    private static AccessTools.FieldRef<UpscaledFrameBuffer, Camera> s_camera;
    private static AccessTools.FieldRef<UpscaledFrameBuffer, RenderTexture> s_renderTexture;
    private static AccessTools.FieldRef<UpscaledFrameBuffer, List<FrameBufferScaler>> s_subscribers;
    private static AccessTools.FieldRef<UpscaledFrameBuffer, bool> s_scaledRendering;
    private static AccessTools.FieldRef<FrameBufferScaler, RawImage> s_rawImage;
    /// <summary>
    /// Open-instance delegates: the UpscaledFrameBuffer passed in becomes the instance the game's
    /// method runs on.
    /// </summary>
    private static Action<UpscaledFrameBuffer> s_createClearCamera;
    private static Action<UpscaledFrameBuffer> s_reassignTexture;
    private static Action<UpscaledFrameBuffer> s_releaseTexture;
    private static Action<UpscaledFrameBuffer> s_destroyClearCamera;
    /// <summary>
    /// Set at the start, so the reflection lookups run only once per session.
    /// </summary>
    private static bool s_resolved;

    /// <summary>
    /// Calls Resolve, so it is the usual first access. The accessors below don't resolve on their
    /// own.
    /// </summary>
    internal static bool Available { get { Resolve(); return s_missing.Length == 0; } }

    /// <summary>
    /// Read and write the game's static settings in place through the ref. GpuCapabilities treats a
    /// TargetVertical of uint.MaxValue as native resolution.
    /// </summary>
    internal static uint TargetVertical { get => s_targetVertical(); set => s_targetVertical() = value; }
    internal static bool AutoTarget { get => s_autoTarget(); set => s_autoTarget() = value; }
    internal static UpscalingAlgorithm Algorithm { get => s_algorithm(); set => s_algorithm() = value; }
    /// <summary>
    /// Returns by ref, so callers can replace the game's camera field, not just read it.
    /// </summary>
    internal static ref Camera CameraOf(UpscaledFrameBuffer ufb) => ref s_camera(ufb);
    internal static Camera ControllerCamera()
    {
        GameCamera controller = GameCamera.instance;
        return controller != null ? controller.GetComponent<Camera>() : null;
    }
    internal static RenderTexture RenderTextureOf(UpscaledFrameBuffer ufb) => s_renderTexture(ufb);
    internal static List<FrameBufferScaler> Subscribers(UpscaledFrameBuffer ufb) => s_subscribers(ufb);
    /// <summary>
    /// Also by ref, so callers can switch the game's scaled-rendering flag directly.
    /// </summary>
    internal static ref bool UsingScaledRendering(UpscaledFrameBuffer ufb) => ref s_scaledRendering(ufb);
    internal static RawImage RawImageOf(FrameBufferScaler scaler) => s_rawImage(scaler);
    internal static void CreateClearCamera(UpscaledFrameBuffer ufb) => s_createClearCamera(ufb);
    internal static void ReassignTextureIfNeeded(UpscaledFrameBuffer ufb) => s_reassignTexture(ufb);
    internal static void ReleaseTextureIfExists(UpscaledFrameBuffer ufb) => s_releaseTexture(ufb);
    internal static void DestroyClearCameraIfExists(UpscaledFrameBuffer ufb) => s_destroyClearCamera(ufb);
    #region Resolve
    private static void Resolve()
    {
        if (s_resolved) return;
        s_resolved = true;

        List<string> missing = new List<string>();
        s_targetVertical = Static<uint>("m_targetResolutionVertical", missing);
        s_autoTarget = Static<bool>("m_autoTargetResolution", missing);
        s_algorithm = Static<UpscalingAlgorithm>("m_upscalingAlgorithm", missing);
        s_camera = Instance<UpscaledFrameBuffer, Camera>("m_camera", missing);
        s_renderTexture = Instance<UpscaledFrameBuffer, RenderTexture>("m_renderTexture", missing);
        s_subscribers = Instance<UpscaledFrameBuffer, List<FrameBufferScaler>>("m_subscribers", missing);
        s_scaledRendering = Instance<UpscaledFrameBuffer, bool>("m_isUsingScaledRendering", missing);
        s_rawImage = Instance<FrameBufferScaler, RawImage>("m_rawImage", missing);
        s_createClearCamera = Method("CreateClearCamera", missing);
        s_reassignTexture = Method("ReassignTextureIfNeeded", missing);
        s_releaseTexture = Method("ReleaseTextureIfExists", missing);
        s_destroyClearCamera = Method("DestroyClearCameraIfExists", missing);

        // Joined into a text such as "UpscaledFrameBuffer.m_camera, FrameBufferScaler.m_rawImage".
        // Hook may append to it later.
        s_missing = string.Join(", ", missing.ToArray());
        if (missing.Count > 0)
            Plugin.LogWarning("[RenderScale] The game's 3D-resolution code has changed (not found: " + s_missing +
                "). The render scale dial, FSR 3 / DLSS and frame generation stay off; the " +
                "game's own 3D resolution setting still works.");
    }
    /// <summary>
    /// Resolves first. If Resolve ran after Hook, its assignment to s_missing would overwrite any
    /// hook failures Hook had already recorded.
    /// </summary>
    internal static void ApplyHooks(Harmony harmony)
    {
        Resolve();
        // A prefix on the parameterless UpdateCameraTarget and a postfix on
        // OnBufferCreated(UpscaledFrameBuffer, RenderTexture).
        Hook(harmony, typeof(UpscaledFrameBuffer), "UpdateCameraTarget", Type.EmptyTypes,
            AccessTools.Method(typeof(Patches.WorldObjectPatches.Patch_UpscaledFrameBuffer_UpdateCameraTarget), "Prefix"),
            null);
        Hook(harmony, typeof(FrameBufferScaler), "OnBufferCreated",
             new[] { typeof(UpscaledFrameBuffer), typeof(RenderTexture) }, null,
             AccessTools.Method(typeof(Patches.NativeScalerPatches.Patch_FrameBufferScaler_OnBufferCreated), "Postfix"));
    }

    private static void Hook(Harmony harmony, Type type, string name, Type[] parameters,
                             MethodInfo prefix, MethodInfo postfix)
    {
        string label = type.Name + "." + name + "()";
        try
        {
            // Needs an exact parameter-type match. If the signature changes, target is null and
            // the hook counts as missing.
            MethodInfo target = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                               null, parameters, null);
            if (target != null)
            {
                harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix != null ? new HarmonyMethod(postfix) : null,
                    null, null);
                return;
            }
        }
        catch (Exception e) { label += " (" + e.GetType().Name + ": " + e.Message + ")"; }

        // Any exception text was added to the label above, so both the log and s_missing show why
        // patching failed.
        s_missing = s_missing.Length == 0 ? label : s_missing + ", " + label;
        Plugin.LogWarning("[RenderScale] The game's 3D-resolution code has changed (hook not applied: " + label +
            "). The render scale dial, FSR 3 / DLSS and frame generation stay off; the " +
            "game's own 3D resolution setting still works.");
    }
    #endregion
    #region Reflection
    /// <summary>
    /// Accepts the field only if its declared type is exactly T. A renamed or retyped field is
    /// listed as missing and the accessor stays null.
    /// </summary>
    private static AccessTools.FieldRef<T> Static<T>(string name, List<string> missing)
    {
        try
        {
            FieldInfo field = typeof(UpscaledFrameBuffer).GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(T))
                return AccessTools.StaticFieldRefAccess<T>(field);
        }
        catch (Exception) { }
        missing.Add("UpscaledFrameBuffer." + name);
        return null;
    }

    /// <summary>
    /// Same rule as Static, but for instance fields of TOwner. The missing entry uses the owner's
    /// type name.
    /// </summary>
    private static AccessTools.FieldRef<TOwner, T> Instance<TOwner, T>(string name, List<string> missing)
    {
        try
        {
            FieldInfo field = typeof(TOwner).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(T))
                return AccessTools.FieldRefAccess<TOwner, T>(field);
        }
        catch (Exception) { }
        missing.Add(typeof(TOwner).Name + "." + name);
        return null;
    }

    /// <summary>
    /// Requires a parameterless void instance method. CreateDelegate is given no target, so it
    /// binds the method open and the delegate's argument becomes the instance.
    /// </summary>
    private static Action<UpscaledFrameBuffer> Method(string name, List<string> missing)
    {
        try
        {
            MethodInfo method = typeof(UpscaledFrameBuffer).GetMethod(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null && method.ReturnType == typeof(void))
                return (Action<UpscaledFrameBuffer>)Delegate.CreateDelegate(typeof(Action<UpscaledFrameBuffer>), method);
        }
        catch (Exception) { }
        missing.Add("UpscaledFrameBuffer." + name + "()");
        return null;
    }
    #endregion
    /// <summary>
    /// Starts empty so Hook can append to it with or without a comma. Zero length means nothing is
    /// missing.
    /// </summary>
    private static string s_missing = "";
}
