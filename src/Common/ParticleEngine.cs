using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Util;

namespace ShipHo.Common
{
	/// <summary>
	/// This class is in charge of adding particles, updating them and rendering them.
	/// </summary>
	public class ParticleEngine: IUpdateable
	{
		//useful stuff
		/// <summary>
		/// A default ParticleEngine instance to share across everything.
		/// </summary>
		public static ParticleEngine DefaultEngine
		{
			get
			{
				return defaultEngine;
			}
		}
		private static ParticleEngine defaultEngine = new ParticleEngine();

		/// <summary>
		/// Contains multiple particles.
		/// </summary>
		private VertexBuffer particleBuffer;

		/// <summary>
		/// A simple quad to multiply against when rendering point sprites.
		/// </summary>
		private Mesh quadMesh;

		/// <summary>
		/// The quadMesh's material.
		/// </summary>
		private Material quadMaterial;

		/// <summary>
		/// Particles that aren't currentlt rendered.
		/// </summary>
		private ArrayList freeParticles = new ArrayList();

		/// <summary>
		/// Particles that are currently being updated.
		/// </summary>
		private ArrayList activeParticles = new ArrayList();

		/// <summary>
		/// A random number generator whose work is never done.
		/// </summary>
		private Random rand = new Random();

		/// <summary>
		/// Returns a random float from 0 (inclusive) to 1 (exclusive).
		/// </summary>
		private float Random
		{
			get
			{
				return (float)rand.NextDouble();
			}
		}

		/// <summary>
		/// The device last used to reset the engine.
		/// </summary>
		private Device currentDevice;

		/// <summary>
		/// The number of active particles currently.
		/// </summary>
		private int activeParticleCount = 0;

		/// <summary>
		/// The max number of active particles at any given time.
		/// </summary>
		private int activeParticleMax = 256;

		/// <summary>
		/// The last update info we saw. Just in case
		/// </summary>
		private SceneInformation lastInfo;

		/// <summary>
		/// Prepare resources associated with particle rendering.
		/// </summary>
		/// <param name="device">The device to use to prepare these resources.</param>
		public void Reset(Device device)
		{
			// Kept so the engine can tell which device its buffer belongs to; Reset must run
			// before Render, since RenderQuad and RenderPointSprite both rely on the buffer and
			// quad mesh set up here.
			this.currentDevice = device;

			//set up the particle buffer
			particleBuffer = new VertexBuffer(
				typeof(CustomVertex.PositionTextured),
				1,
				device,
				Usage.Dynamic | Usage.Points | Usage.WriteOnly,
				CustomVertex.PositionTextured.Format,
				Pool.Default
			);

			//fill the buffer with garbage (it'll get changed each time it's rendered)
			GraphicsStream stmVertices = particleBuffer.Lock(0,
				CustomVertex.PositionTextured.StrideSize, 0);

			// The buffer holds one PositionTextured vertex at the origin with texture coordinate
			// (0.5, 0.5); each point sprite is then placed by the world transform, so the vertex
			// never has to be rewritten per particle.
			stmVertices.Write(new Vector3(0, 0, 0));
			stmVertices.Write(0.5f);
			stmVertices.Write(0.5f);

			// The vertex buffer is in Pool.Default, so it has to be created again after every
			// device reset, which is why this work lives in Reset and not in a constructor.
			particleBuffer.Unlock();

			//set up the quad mesh
			quadMesh = ResourceManager.DefaultManager.GetMesh("quad.x");
		}

		/// <summary>
		/// Moves particles around.
		/// </summary>
		/// <param name="info">How long its been since the last update.</param>
		public void Update(SceneInformation info)
		{
			// Remembered so RenderQuad can read the camera position, which means Update must run
			// at least once before any rotated particle is drawn.
			lastInfo = info;
			//update all active particles
			for (int i = activeParticles.Count-1; i >= 0; i--)
			{
				// Walking backwards lets RemoveAt(i) drop expired particles without skipping the
				// element that slides into slot i.
				Particle p = (Particle)activeParticles[i];

				//time since creation
				
				float timeSinceCreation = (float)(info.ApplicationTime - p.CreateTime);
				
				//erase if past max lifetime
				if (timeSinceCreation > p.Lifetime)
				{
					// Expired particles go onto the free list so AddParticle can reuse them; the
					// count goes down with each removal so the cap of activeParticleMax stays
					// correct.
					freeParticles.Add(p);
					activeParticles.RemoveAt(i);
					
					activeParticleCount--;
				}
				else //otherwise update
				{
					//update opacity
					float opacity = 1;
					float alphaDegradeStart = p.AlphaDegradeStart;
					if (timeSinceCreation >= alphaDegradeStart)
					{
						// This fades linearly from 1 at AlphaDegradeStart down to 0 at Lifetime.
						// For example, with Lifetime 1.5 and a start of 1.0, at t = 1.25 opacity
						// is (1.5-1.0-0.25)/0.5 = 0.5. If the start equals Lifetime the division
						// is by zero, but a particle can only get here while t <= Lifetime.
						opacity = (p.Lifetime - alphaDegradeStart - (timeSinceCreation - alphaDegradeStart))
							/ (p.Lifetime - alphaDegradeStart);
					}
					// A negative AlphaDegradeStart (for example lifeTime*0.95-0.25 with a small
					// lifetime) could push the value below 0, so it is clamped here.
					if (opacity < 0) opacity = 0;
					p.Opacity = opacity;

					//update rotation
					p.Rotation += p.RotationSpeed*info.FrameTime;

					//position is based on initial position and speed
					p.Position = p.InitialVelocity*timeSinceCreation + p.InitialPosition + p.Acceleration*timeSinceCreation*timeSinceCreation;
					// Particle is a value type, so the changed copy is written back; assigning
					// fields on the local copy alone would be lost.
					activeParticles[i] = p;
				}
			}
		}

		/// <summary>
		/// Create small explosion particles
		/// </summary>
		/// <param name="position">Center</param>
		/// <param name="createTime">Creation time</param>
		public void AddExplosion(Vector3 position, double createTime)
		{
			AddExplosion(position, createTime, 1f);
		}

		/// <summary>
		/// Create larger explosion particles to mask sinking animations.
		/// </summary>
		/// <param name="position">Center of explosion</param>
		/// <param name="createTime">Creation time</param>
		/// <param name="scale">Explosion size</param>
		public void AddExplosion(Vector3 position, double createTime, float scale)
		{
			// Counts scale with the explosion size, so scale 3 gives 15, 30 and 30 particles plus
			// the fireball, 76 in all, which uses up a good part of the 256 cap. Any particle past
			// the cap is silently dropped.
			int initialCircleCount = (int)Math.Round(5f*scale);
			int lowCircleCount = (int)Math.Round(10f*scale);
			int highCircleCount = (int)Math.Round(10f*scale);

			// The fireball and the puffs have no time offset and all run for about 1.5 s.
			float size = 256*scale;
			float lifeTime = 1.5f;
			float initialSpeed = 5f*scale;
			float initialAcceleration = 2.0f;
			
			//Initial ball of fire
			AddParticle(position,
						Vector3.Empty,
						Vector3.Empty,
						lifeTime*0.75f,
						768*scale,
						"particle-boom.png",
						createTime,
						0,
						1 - 2*Random,
						0.5f*Random);
			
			
			//we short-circuit in the loop if the quantity is 0

			//Rapid expansion.
			for (int i = 0; i < initialCircleCount; i++)
			{
				// The particles are spread evenly around a circle in the XZ plane; with 5
				// particles the step is 72 degrees. A count of 0 skips the loop, so the division
				// never runs.
				float deltaAngle = 2*(float)Math.PI/initialCircleCount;
				Vector3 initialDirection = new Vector3(
					(float)Math.Sin(deltaAngle*i),
					0.1f,
					(float)Math.Cos(deltaAngle*i)
				);

				Vector3 initialVelocity = initialDirection * initialSpeed;
				Vector3 acceleration = initialDirection*initialSpeed*-0.1f;

				AddParticle(position,
					initialVelocity,
					acceleration,
					lifeTime*0.95f,
					size,
					"puff-yellow.png",
					createTime,
					lifeTime*0.95f - 0.25f,
					1 - 2*Random,
					(1-2*Random)*initialAcceleration);
			}

			//Slower expanding red smoke trails.
			for (int i = 0; i < highCircleCount; i++)
			{
				// These rise with a random upward part from 1 to 3, which makes a taller plume
				// than the expansion ring.
				float deltaAngle = 2*(float)Math.PI/highCircleCount;
				Vector3 initialDirection = new Vector3(
					(float)Math.Sin(deltaAngle*i),
					1.0f + 2.0f*Random,
					(float)Math.Cos(deltaAngle*i)
				);

				Vector3 initialVelocity = initialDirection * initialSpeed;
				Vector3 acceleration = initialDirection*initialSpeed*-0.1f;

				AddParticle(position + new Vector3(0,0,0),
					initialVelocity,
					acceleration,
					lifeTime*1.05f,
					size,
					"puff-red.png",
					createTime,
					lifeTime*1.05f - 0.25f,
					1-2*Random,
					(1-2*Random)*initialAcceleration);
			}

			//Faster expanding orange trails.
			for (int i = 0; i < lowCircleCount; i++)
			{
				// These travel three times faster and slow down harder, -0.7 against -0.1, so the
				// ring spreads out and then stalls.
				float deltaAngle = 2*(float)Math.PI/lowCircleCount;
				Vector3 initialDirection = new Vector3(
					(float)Math.Sin(deltaAngle*i),
					0.2f + 0.3f*Random,
					(float)Math.Cos(deltaAngle*i)
				);

				Vector3 initialVelocity = initialDirection * initialSpeed*3;
				Vector3 acceleration = initialDirection*initialSpeed*-0.7f;

				AddParticle(position + new Vector3(0,0,0),
					initialVelocity,
					acceleration,
					lifeTime*1.0f,
					size,
					"puff-orange.png",
					createTime,
					lifeTime*1.0f - 0.25f,
					1-2*Random,
					(1-2*Random)*initialAcceleration);
			}
		}

		/// <summary>
		/// Add a particle to the engine.
		/// </summary>
		/// <param name="initialPosition">The original position of the particle.</param>
		/// <param name="initialVelocity">The original velocity of the particle.</param>
		/// <param name="acceleration">The original acceleration of the particle.</param>
		/// <param name="lifetime">The lifetime of the particle.</param>
		/// <param name="size">The size of the particle.</param>
		/// <param name="textureName">The texture name to use for this particle.</param>
		/// <param name="createTime">The time the particle is born.</param>
		public void AddParticle(Vector3 initialPosition, Vector3 initialVelocity, Vector3 acceleration, float lifetime, float size, string textureName, double createTime)
		{
			// Zero rotation and zero rotation speed send this particle down the point-sprite path
			// in Render.
			AddParticle(initialPosition, initialVelocity, acceleration, lifetime, size, textureName, createTime, 0f, 0f, 0f);
		}

		/// <summary>
		/// Add a particle to the engine.
		/// </summary>
		/// <param name="initialPosition">The original position of the particle.</param>
		/// <param name="initialVelocity">The original velocity of the particle.</param>
		/// <param name="acceleration">The original acceleration of the particle.</param>
		/// <param name="lifetime">The lifetime of the particle.</param>
		/// <param name="size">The size of the particle.</param>
		/// <param name="textureName">The texture name to use for this particle.</param>
		/// <param name="createTime">The time the particle is born.</param>
		/// <param name="alphaDegradeStart">How long after creation time the degradation begins.</param>
		/// <param name="rotation">Initial Z rotation in radians.</param>
		/// <param name="rotationSpeed">Z rotation change in radians/second.</param>
		public void AddParticle(Vector3 initialPosition, Vector3 initialVelocity, Vector3 acceleration, float lifetime, float size, string textureName, double createTime, float alphaDegradeStart, float rotation, float rotationSpeed)
		{
			//only add if there's space
			if (activeParticleCount < activeParticleMax)
			{
				//try to get a particle from the free list
				Particle p;
				// Reusing from the end of the free list keeps the removal O(1).
				if (freeParticles.Count > 0)
				{	
					p = (Particle)freeParticles[freeParticles.Count-1];
					freeParticles.RemoveAt(freeParticles.Count - 1);
				}
				else
				{
					// New particles are only allocated while the free list is empty, so at most
					// activeParticleMax are ever created.
					p = new Particle();
				}

				//set the parameters of the particle
				p.InitialPosition = initialPosition;
				p.InitialVelocity = initialVelocity;
				p.Acceleration = acceleration;
				p.Lifetime = lifetime;
				p.CreateTime = createTime;
				p.TextureName = textureName;
				p.Size = size;
				p.AlphaDegradeStart = alphaDegradeStart;
				p.Rotation = rotation;
				p.RotationSpeed = rotationSpeed;

				//add it to the list of active particles
				activeParticles.Add(p);
				activeParticleCount++;
			}
		}

		/// <summary>
		/// Render all active particles with this device.
		/// </summary>
		/// <param name="device">The device to use to render our particles.</param>
		public void Render(Device device)
		{
			//so we don't muck up the Z buffer like crazy!
			device.RenderState.ZBufferWriteEnable = false;

			//so we don't want black rectangles in place of our particles
			device.RenderState.AlphaBlendEnable = true;

			//i do believe we want max alpha blending (so as we go along our alpha doesn't get flushed out)
			device.RenderState.SourceBlend = Blend.SourceAlpha;
			// This is standard "over" blending. Alpha is the texture alpha multiplied by the
			// TextureFactor alpha that is set for each particle below.
			device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

			//got to render this stuff unlit
			device.RenderState.Lighting = false;

			// Alpha comes from the texture alpha times the alpha byte of TextureFactor, and that
			// byte carries the fade computed in Update.
			device.TextureState[0].AlphaArgument1 = TextureArgument.TextureColor;
			device.TextureState[0].AlphaArgument2 = TextureArgument.TFactor;
			device.TextureState[0].AlphaOperation = TextureOperation.Modulate;

			//then to actually render the stuff!
			foreach (Particle p in activeParticles)
			{
				//set the opacity, calculated in Update()
				int opacity = (int)(p.Opacity * 255);
				// Shifting into the top byte makes it the alpha channel of an ARGB value. For
				// example, opacity 0.5 gives 127 << 24; the colour bytes stay 0 and are not used
				// because only alpha is modulated.
				opacity <<= 24;
				device.RenderState.TextureFactor = opacity;

				//render the appropriate texture
				device.SetTexture(0, ResourceManager.DefaultManager.GetTexture(p.TextureName));

				//try faster particles...
				if (p.Rotation == 0 && p.RotationSpeed == 0)
				{
					// Point sprites can only show an unrotated screen-aligned square, so rotating
					// particles take the quad path instead.
					device.RenderState.PointSpriteEnable = true;
					device.RenderState.PointScaleEnable = true;
					RenderPointSprite(device, p);
					device.RenderState.PointScaleEnable = false;
					device.RenderState.PointSpriteEnable = false;
				}
				else
				{
					RenderQuad(device, p);
				}
			}

			//reset stuff back to how it was
			device.RenderState.AlphaBlendEnable = false;
			// Restores the states changed at the start of this method. The camera-facing rotation
			// is applied to the world matrix, not the texture transform, so only identity is
			// restored there.
			device.RenderState.ZBufferWriteEnable = true;
			device.RenderState.Lighting = true;

			device.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
			device.Transform.Texture0 = Matrix.Identity;
			device.TextureState[0].TextureTransform = TextureTransform.Disable;
		}

		/// <summary>
		/// Render a camera-facing quad for the particle.
		/// </summary>
		/// <param name="device">The device to render on.</param>
		/// <param name="p">The particle contains data about the quad to be rendered.</param>
		private void RenderQuad(Device device, Particle p)
		{
			//try in place of sprites

			//last camera position
			Vector3 dir = lastInfo.Camera.Position;
			//normalize it, so that the camera is 1 unit from the origin
			dir.Normalize();

			// Calculate the rotation that needs to be applied to the billboard model to face the current camera position using a spherical billboarding technique
			Vector3 n = new Vector3(0, 0, 1);
			// This is the angle between +Z and the camera direction, worked out with atan2 so it
			// stays stable near 0 and 180 degrees. It is paired with the axis n×dir; when the
			// camera lies exactly on the Z axis that cross product is zero and gives no usable
			// axis.
			float rot = 2 * (float)Math.Atan2( Vector3.Subtract(n, dir).Length(), Vector3.Add(n, dir).Length());

			// Reading right to left after translation: scale, then turn to face the camera, then
			// spin in place. The divisor of 16 suggests the quad model is larger than one unit.
			device.Transform.World = //rotation 2, will correct orientation.
				Matrix.RotationAxis(new Vector3(0, 0, 1), p.Rotation)*
				//rotation 1, will bill towards camera right.
				Matrix.RotationAxis(Vector3.Cross(n, dir), rot)*
				//scale the quad to the particle's size
				Matrix.Scaling(p.Size/16, p.Size/16, p.Size/16)*
				//translate each particle to its position
				Matrix.Translation(p.Position);

			// Culling is turned off so the quad shows whichever side faces the camera, and it is
			// then put back to the counter-clockwise default the rest of the scene expects.
			device.RenderState.CullMode = Cull.None;
			device.VertexFormat = quadMesh.VertexFormat;
			device.Material = quadMaterial;
			quadMesh.DrawSubset(0);
			device.RenderState.CullMode = Cull.CounterClockwise;
		}

		/// <summary>
		/// Render a point sprite for the particle.
		/// </summary>
		/// <param name="device">The device to render on.</param>
		/// <param name="p">The particle contains data about the point sprite to be rendered.</param>
		private void RenderPointSprite(Device device, Particle p)
		{
			//this is the size of the point sprite, and its really what controls the "size" of a particle.
			//it could probably be enlarged by adjusting the near and far planes... but don't do that!
			float size = p.Size;

			//normal size
			device.RenderState.PointSize = size;

			//point scaling based on distance
			device.RenderState.PointScaleA = size;
			// With A, B and C all equal to size, the on-screen size falls off with distance.
			// Points are then clamped by the device's point-size limits.
			device.RenderState.PointScaleB = size;
			device.RenderState.PointScaleC = size;
			device.VertexFormat = CustomVertex.PositionTextured.Format;

			//set its position.
			device.Transform.World = Matrix.Translation(p.Position);

			//load the point sprite into the proper vertex buffer
			device.SetStreamSource(0, particleBuffer, 0, CustomVertex.PositionTextured.StrideSize);

			//draw it
			device.DrawPrimitives(PrimitiveType.PointList, 0, 1);
		}

		/// <summary>
		/// Release any resources used by this object.
		/// </summary>
		public void Dispose()
		{
			// Only the vertex buffer is released here; the quad mesh belongs to ResourceManager.
			if (particleBuffer != null)
			{
				particleBuffer.Dispose();
				particleBuffer = null;
			}
		}
	}
}
