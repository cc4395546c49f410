/*
 * Moves an entity with a fixed-step model. Update adds up frame time, and once updateInterval has
 * passed it eases the current direction toward the target and measures the speed actually
 * travelled. It then lets the primary and secondary controllers act, and finally either moves
 * along the current direction or bounces off the closest hit entity. Controllers change the motion
 * through TargetDirection, Accelerate and Decelerate, whose increments are also scaled by
 * updateInterval. Entities driven by a network player controller skip this stepping: their
 * controller runs every frame and only the rotation is rebuilt afterwards. In debug mode each step
 * also records line segments for the current and target directions, which Render draws.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common
{
	/// <summary>
	/// Summary description for MobileEntity.
	/// </summary>
	public class MobileEntity : Entity, IUpdateable
	{
		#region Fields
		/// <summary>
		/// Two segments starting at the position, one along the current direction and one along the
		/// target, each scaled by speed; filled in only in debug mode.
		/// </summary>
		private Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[] dbgVertices;

		/// <summary>
		/// Eased toward targetDirection each step, and also set directly by SetMovementParameters
		/// and MoveToPositionController.
		/// </summary>
		internal Vector3 currentDirection;	// Current looking direction (unit vector).
		private Vector3 targetDirection;	// Current target direction.
		/// <summary>
		/// Signed: negative values move the entity backwards, down to minSpeed.
		/// </summary>
		internal float currentSpeed;	// Speed in meters per second
		private float maxSpeed;		// Maximum speed.
		private float minSpeed;
		private float acceleration;	// M/s per second.
		private float deceleration;	// m/s per second.
		private Vector3 lastPosition;	// Last position this entity was at while updating.
		/// <summary>
		/// Distance between the positions at consecutive steps divided by updateInterval, so moves
		/// made by collisions or SetMovementParameters count as well.
		/// </summary>
		private float measuredSpeed;	// Measured speed in the last update.
		/// <summary>
		/// Multiplies each axis of the remaining gap between target and current direction; it is a
		/// gain, not an angle limit.
		/// </summary>
		private Vector3 maxDirChange;	// Maximum agility in the x, y and z axes.
		/// <summary>
		/// Direction the unrotated mesh faces; GetRotationMatrix rotates from it to a given
		/// direction.
		/// </summary>
		private Vector3 modelDirection;	// The direction of the mesh.

		private IController controller;
		private IController secondaryController;

		/// <summary>
		/// Reset to zero rather than reduced when a step runs, so any time left over past
		/// updateInterval is dropped.
		/// </summary>
		private float updateTimer;
		private float updateInterval;	// How often we want to update.
		#endregion
		#region Constructors
		/// <summary>
		/// Starts at rest, heading along +X like the models, with a movement step a little shorter
		/// than a frame at 60 frames a second, so that each frame takes one step.
		/// </summary>
		public MobileEntity(string meshName) : base(meshName)
		{
			this.updateInterval = 0.016f;
			this.modelDirection = new Vector3(1, 0, 0);
			this.currentDirection = this.modelDirection;
			this.targetDirection = this.modelDirection;
			this.maxSpeed = 100;
			this.minSpeed = -20;
			this.acceleration = 20;
			this.deceleration = 20;
			this.maxDirChange = new Vector3(2.5f, 2.5f, 2.5f);
			this.dbgVertices = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[4];
		}
		#endregion
		#region Properties
		public Vector3 CurrentDirection
		{
			get	{	return this.currentDirection;	}
		}
		public Vector3 TargetDirection
		{
			get	{	return this.targetDirection;	}
			// The stored target is always unit length, whatever length the caller passes.
			set	{	this.targetDirection = Vector3.Normalize(value);	}
		}
		public float CurrentSpeed
		{
			get	{	return this.currentSpeed;	}
		}
		public float MaxSpeed
		{
			get	{	return this.maxSpeed;	}
			set	{	this.maxSpeed = value;	}
		}
		public float MinSpeed
		{
			get	{	return this.minSpeed;	}
			set	{	this.minSpeed = value;	}
		}
		public float Acceleration
		{
			get	{	return this.acceleration;	}
			set	{	this.acceleration = value;	}
		}
		public float Deceleration
		{
			get	{	return this.deceleration;	}
			set	{	this.deceleration = value;	}
		}
		public float MeasuredSpeed
		{
			get	{	return this.measuredSpeed;	}
		}
		public Vector3 Agility
		{
			get	{	return this.maxDirChange;	}
			set {	this.maxDirChange = value;	}
		}
		public Vector3 ModelDirection
		{
			get	{	return this.modelDirection;	}
			set	{	this.modelDirection = value;	}
		}
		public IController Controller
		{
			get	{	return this.controller;	}
			set {	this.controller = value;	}
		}
		public IController SecondaryController
		{
			get	{	return this.secondaryController;	}
			set {	this.secondaryController = value;	}
		}
		#endregion
		#region Update
		public virtual void Update(SceneInformation info)
		{
			if ( this.Controller is NetPlay.NetworkPlayerController )
			{
				this.Controller.Control(this, info);
				this.RotationMatrix = GetRotationMatrix(this.currentDirection);
			}
			else
			{
				// At most one step runs per call, so a 0.05 second frame still advances only one
				// 0.016 second step.
				this.updateTimer += info.FrameTime;
				if ( this.updateTimer >= this.updateInterval )
				{
					this.updateTimer = 0.0f;
					// Z axis...
					Vector3 dirChange = this.targetDirection - this.currentDirection;
					// Each axis closes agility times interval of the gap: 2.5 × 0.016 = 0.04,
					// which is 4% of the remaining difference per step.
					dirChange = new Vector3(dirChange.X * this.maxDirChange.X * this.updateInterval, dirChange.Y * this.maxDirChange.Y * this.updateInterval, dirChange.Z * this.maxDirChange.Z * this.updateInterval);
					this.currentDirection += dirChange;
					this.RotationMatrix = GetRotationMatrix(this.currentDirection);

					// Measure speed :)
					this.measuredSpeed = Vector3.Subtract(this.Position, this.lastPosition).Length() / this.updateInterval;
					// lastPosition starts as the zero vector, so the first step measures its
					// distance from the origin.
					this.lastPosition = this.Position;
					
					// Let players and AI send their updates.
					if ( this.controller != null )
						this.controller.Control(this, info);
					// The secondary controller runs after the primary, so its values win where
					// both set the same thing.
					if ( this.secondaryController != null )	// E.g. people
						this.secondaryController.Control(this, info);
					
					// Collision ?
					Entity entityHit;
					// Hit testing runs after the controllers so it sees the speed they just set;
					// on a hit, DoCollision's bounce replaces the normal move.
					if ( this.HitTest(out entityHit) )
					{
						this.DoCollision(entityHit, info);
					}
					else	// Just move.
						this.Position += Vector3.Scale(this.currentDirection, this.currentSpeed * this.updateInterval);

					// Update debug vertices.
					if (ShipHo.Debug)
					{
						// Vertex pairs 0–1 and 2–3 form the two segments Render draws; each is as
						// long as the current speed in world units.
						this.dbgVertices[0].Position = this.Position;
						this.dbgVertices[0].Color = System.Drawing.Color.DarkOrange.ToArgb();
						this.dbgVertices[1].Position = this.Position + Vector3.Scale(this.currentDirection, this.currentSpeed);
						this.dbgVertices[1].Color = System.Drawing.Color.DarkOrange.ToArgb();
						this.dbgVertices[2].Position = this.Position;
						this.dbgVertices[2].Color = System.Drawing.Color.Red.ToArgb();
						this.dbgVertices[3].Position = this.Position + Vector3.Scale(this.targetDirection, this.currentSpeed);
						this.dbgVertices[3].Color = System.Drawing.Color.Red.ToArgb();
					}
				}
			}
		}
		/// <summary>
		/// Reflects the direction away from the hit entity across the plane facing this entity's
		/// right side, and moves along that at current speed.
		/// </summary>
		public virtual void DoCollision(Entity entityHit, SceneInformation info)
		{
			// Points from the hit entity toward this one.
			Vector3 toEntity = this.Position - entityHit.Position;
			toEntity.Normalize();

			Vector3 curDir = this.CurrentDirection;
			// A quarter turn about the up axis gives a horizontal vector perpendicular to the
			// heading.
			Matrix m = Matrix.RotationAxis(new Vector3(0, 1, 0), (float)Math.PI/2 );
			Vector4 right4 = Vector3.Transform(curDir, m);
			Vector3 right = new Vector3(right4.X, right4.Y, right4.Z);

			Plane rightPlane = Plane.FromPointNormal(Vector3.Empty, right);
			Matrix mirror = Matrix.Identity;
			// Reflecting across the plane through the origin with that normal flips the sideways
			// part of the away vector and keeps its forward part.
			mirror.Reflect(rightPlane);

			Vector4 newDir4 = Vector3.Transform(toEntity, mirror);
			Vector3 newDir = new Vector3(newDir4.X, newDir4.Y, newDir4.Z);
			newDir.Normalize();

			// Moves one step at the current speed and leaves the speed itself unchanged.
			this.Position += Vector3.Scale(newDir, this.currentSpeed * this.updateInterval);
			
			// Only an entity steered by the local human plays the impact sound.
			if (this.controller is LocalHumanController)
				Util.SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.PlayerShip.Collide", ResourceManager.DefaultManager.GetAudio("thud.wav"), true, false, false);
		}
		public override void  Render(Device device, Cull cullMode)
		{
			base.Render(device, cullMode);

			if (ShipHo.Debug)
			{
				// Don't touch the view part.
				device.Transform.World = Matrix.Identity;
				device.RenderState.PointSize = 3.0f;
				// Lighting is switched off so the vertex colors show as given, then switched back
				// on.
				device.RenderState.Lighting = false;

				device.VertexFormat = CustomVertex.PositionColored.Format;
				device.DrawUserPrimitives(PrimitiveType.LineList, 2, this.dbgVertices);
				device.DrawUserPrimitives(PrimitiveType.PointList, 4, this.dbgVertices);

				device.RenderState.Lighting = true;
			}
		}
		#endregion
		#region Hit tests
		/// <summary>
		/// Finds the closest hit.
		/// </summary>
		private bool HitTest(out Entity entityHit)
		{
			return this.HitTest(out entityHit, true);
		}
		/// <summary>
		/// Scans every scene entity except this one, its owner and entities it owns, and tests
		/// nothing when this entity cannot be hit or has no controller. With findClosest false the
		/// first hit in list order is returned; otherwise the hit with the smallest center
		/// distance, counting only distances under 30000.
		/// </summary>
		private bool HitTest(out Entity entityHit, bool findClosest)
		{
			float closest = 30000.0f;
			Entity hitEntity = null;
			bool hitFound = false;
			if ( this.CanBeHit && this.Controller != null)
			{
				for (int i = 0; i < this.CurrentScene.Entities.Count; i++)
				{
					Entity toCompare = (Entity) this.CurrentScene.Entities[i];	// Object as entity.
					if (toCompare != this && toCompare.Owner != this && toCompare != this.Owner && toCompare.CanBeHit)
					{
						float distance;
						if (this.HitTest(toCompare, out distance))
						{
							if (findClosest == false)
							{
								entityHit = toCompare;
								return true;
							}
							else if (distance < closest)
							{
								closest = distance;
								hitEntity = toCompare;
								hitFound = true;
							}
						}
					}
				}
			}
			entityHit = hitEntity;
			return hitFound;
		}
		/// <summary>
		/// Region is tested against region, or a region against the other entity's bounding sphere;
		/// only when neither has a region are center distance and summed radii compared. The
		/// distance is set in every case so the caller can rank hits.
		/// </summary>
		private bool HitTest(Entity entityToTest, out float distance)
		{
			Vector3 toTest = this.Position + this.ModelCenter - (entityToTest.Position + entityToTest.ModelCenter);
			distance = toTest.Length();
			if (this.HasHitRegion)
			{
				if (entityToTest.HasHitRegion)
				{
					return this.HitRegion.Intersects(entityToTest.HitRegion);
				}
				else
				{
					Vector3 center = entityToTest.Position + entityToTest.ModelCenter;
					// Sphere test uses the world model center truncated to integers and ignores Y.
					return this.HitRegion.IntersectsSphere((int)center.X, (int)center.Z, (int)entityToTest.ModelRadius);
				}
			}
			else
			{
				if (entityToTest.HasHitRegion)
				{
					Vector3 center = this.Position + this.ModelCenter;
					return entityToTest.HitRegion.IntersectsSphere((int)center.X, (int)center.Z, (int)this.ModelRadius);
				}
			}
			return distance < this.ModelRadius + entityToTest.ModelRadius;
		}
		#endregion
		#region Other functions
		/// <summary>
		/// The angle is twice atan2(|a − b|, |a + b|), which for unit vectors is the angle between
		/// them: equal directions give 0, and opposite ones give 2 × atan2(2, 0) = π.
		/// </summary>
		public Matrix GetRotationMatrix(Vector3 directionVector)
		{
			float angle = 2 * (float)Math.Atan2( Vector3.Subtract(this.modelDirection, directionVector).Length(), Vector3.Add(this.modelDirection, directionVector).Length() );
			
			// Opposite or equal directions give a zero cross product; they turn about the up axis.
			Vector3 axis = Vector3.Cross(this.modelDirection,  directionVector);
			if (axis.Length() == 0)
				axis = new Vector3(0, 1, 0);
			return Matrix.RotationAxis( axis, angle);
		}

		public void Accelerate()
		{
			// One step adds acceleration × interval, 20 × 0.016 = 0.32 m/s by default, capped at
			// maxSpeed.
			this.currentSpeed += this.acceleration * this.updateInterval;
			if (this.currentSpeed > this.maxSpeed)
				this.currentSpeed = this.maxSpeed;
		}
		public void Decelerate()
		{
			// One step removes deceleration × interval, stopping at minSpeed (-20 by default), so
			// the entity can end up reversing.
			this.currentSpeed -= this.deceleration * this.updateInterval;
			if (this.currentSpeed < this.minSpeed)
				this.currentSpeed = this.minSpeed;
		}
		
		/// <summary>
		/// Leaves the target direction unchanged, so later steps ease the direction back toward the
		/// old target.
		/// </summary>
		public void SetMovementParameters(Vector3 position, float speed, Vector3 direction)
		{
			this.Position = position;
			this.currentSpeed = speed;
			this.currentDirection = direction;
		}
		#endregion
	}
}
