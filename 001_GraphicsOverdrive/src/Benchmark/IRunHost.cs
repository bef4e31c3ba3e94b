using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// What a run script reaches of the game through its host: the clock, the fade and status lines,
    /// the camera pose, the ground and zones, the time of day and the weather.
    /// </summary>
    public interface IRunHost
    {
        float Now { get; }
        float DeltaTime { get; }
        float Fade { get; }
        bool Stopping { get; }
        Vector3 CameraPosition { get; }
        bool ReduceFlashingLights { get; }

        void FadeTo(float target, float seconds);
        void Status(string line2, string line3);
        void Log(string message);
        void Warn(string message);
        void Fail(string reason);
        /// <summary>Null when nothing is in the way, else the message to show.</summary>
        string Interference();

        void TakeCamera(Vector3 position, float yaw);
        void SetPose(Vector3 position, float yaw, float pitch, float roll);
        void ReleaseCamera();

        float GroundHeight(float x, float z);
        bool ZoneLoaded(float x, float z);
        bool AreaReady(Vector3 pos);

        void SetDayFraction(double fraction);
        void SetWeatherInstant(string weather);
        void BlendWeather(string weather, float seconds);
    }
}
