/*
 * Carries the per-frame data passed to every Update: the camera, the elapsed frame time and the
 * total application time.
 */
using ShipHo.Common;

namespace ShipHo.Common
{
    public struct SceneInformation
    {
        public GameCamera Camera;
        public float FrameTime;
        public double ApplicationTime;

        public SceneInformation(GameCamera camera, float elapsedTime, double appTime)
        {
            Camera = camera;
            FrameTime = elapsedTime;
            ApplicationTime = appTime;
        }
    }
}
