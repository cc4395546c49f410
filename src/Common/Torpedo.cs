/*
 * A torpedo projectile with speed 400 and range 1500. While above -5 it drops bubble particles
 * near the water surface at a fixed interval, and below -5 it removes itself from the scene. At
 * exactly -5 it does neither.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common {
	public class Torpedo : Projectile {
		private float Random {
			get {
				return (float)rand.NextDouble();
			}
		}

		private float bubbleBoxSize = 3.0f;
		private float bubbleTimer = 0.0f;
		private float bubbleInterval = 0.01f;

		private Random rand = new Random();

		public Torpedo()
			: base("torpedo.x") {
			MaxSpeed = 400;
			Deceleration = -10;
			Range = 1500;


			ModelDirection = new Vector3(1, 0, 0);
		}

		public override void Update(SceneInformation info) {
			base.Update(info);

			if(Position.Y > -5f) {
				bubbleTimer += info.FrameTime;

				// The timer resets to 0 rather than subtracting, so leftover time is dropped and
				// at most one bubble is added per frame.
				if(bubbleTimer > bubbleInterval) {
					bubbleTimer = 0;

					AddBubbleParticles(info);
				}
			} else if(Position.Y < -5f) {
				CurrentScene.RemoveEntity(this);
			}
		}

		private void AddBubbleParticles(SceneInformation info) {
			// Each multiplier falls in [-1, 1), so bubbles land within 3 units of the torpedo in X
			// and Z at height 0, with a scale between 0.5 and 1.
			float xMult = (Random - 0.5f) * 2;
			float zMult = (Random - 0.5f) * 2;

			Vector3 p = Position;
			Vector3 position = new Vector3(p.X + xMult * bubbleBoxSize, 0, p.Z + zMult * bubbleBoxSize);
			float scale = 0.5f + Random / 2;

			ParticleEngine.DefaultEngine.AddParticle(position, new Vector3(0, 0, 0), Vector3.Empty, scale, 7, "particle-bubble.png", info.ApplicationTime);
		}
	}
}
