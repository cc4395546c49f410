/*
 * Makes a mobile entity bob on waves. Each Control call shifts the entity's height by a sine of
 * application time and tilts it about its side axis by the matching cosine. A per-instance phase
 * shift keeps separate entities out of step.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common
{
    public class FloatController : IController
    {
        static private FloatController defaultController = new FloatController(0);

        static public FloatController DefaultController
        {
            get { return FloatController.defaultController; }
        }

        static private Random random = new Random();
        static public FloatController RandomController
        {
            // Each read builds a new controller with a phase in [0, 5).
            get { return new FloatController((float)random.NextDouble() * 5f); }
        }

        private float waveStrength = 0.03f;
        private float periodMultiplier = 1.5f;
        private float randomShift = 0f;

        public FloatController(float randomShift)
        {
            this.randomShift = randomShift;
        }

        public void Control(MobileEntity me, SceneInformation info)
        {
            // Adds a step of at most 0.03 to the current height rather than setting an absolute
            // height.
            me.Position = new Vector3(me.Position.X, me.Position.Y + waveStrength * (float)Math.Sin(periodMultiplier * info.ApplicationTime + randomShift), me.Position.Z);

			Matrix rotYAxisPlus90Deg = Matrix.RotationAxis(new Vector3(0f, 1f, 0f), (float)Math.PI / 2f);
			Vector4 dirPlane = Vector3.Transform(me.CurrentDirection, rotYAxisPlus90Deg);

            Matrix rotDir = Matrix.RotationAxis(new Vector3(dirPlane.X, dirPlane.Y, dirPlane.Z), waveStrength * 0.5f * (float)Math.Cos(periodMultiplier * info.ApplicationTime + randomShift));
            // The tilt is premultiplied onto the existing rotation, so it compounds with each
            // call.
            me.RotationMatrix = rotDir * me.RotationMatrix;
        }
    }
}
