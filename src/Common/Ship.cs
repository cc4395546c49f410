using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Util;
using ShipHo.Gameplay;

namespace ShipHo.Common
{
	/// <summary>
	/// A flag for rendering.
	/// </summary>
	public struct RenderOptions
	{
		/// <summary>
		/// The exact pass we are going for.
		/// </summary>
		public RenderPass RenderPass;

		/// <summary>
		/// Create a new structure of RenderOptions.
		/// </summary>
		/// <param name="renderPass">What constitutes wireframe/solid material rendering.</param>
		public RenderOptions(RenderPass renderPass)
		{
			// This simply holds a value so that render calls can be told which pass they belong
			// to.
			RenderPass = renderPass;
		}
	}

	/// <summary>
	/// A representation of a ship.
	/// </summary>
	public class Ship: MobileEntity
	{
		/// <summary>
		/// Data used to render the bowsprays for this ship.
		/// </summary>
		public virtual BowsprayParameters BowsprayParameters
		{
			get
			{
				return BowsprayParameters.Default;
			}
		}

		/// <summary>
		/// Can a ship be hit?  Well...  no, if it's already sinking!
		/// </summary>
		public override bool CanBeHit
		{
			get
			{
				// CanBeHit is false while sinking or sunk, so projectiles pass through a dying
				// ship and HitPoints cannot set off a second Sink.
				return base.CanBeHit & (!sinking && !sunk);
			}
			set
			{
				base.CanBeHit = value;
			}
		}

		/// <summary>
		/// Is the ship sinking?
		/// </summary>
		public bool Sinking
		{
			get
			{
				return sinking;
			}
		}

		/// <summary>
		/// Has the ship sunk?
		/// </summary>
		public bool Sunk
		{
			get
			{
				return sunk;
			}
		}

		/// <summary>
		/// Tells us how "rolled" we currently are relative to our starting orientation
		/// in radians.
		/// </summary>
		public float CurrentRoll
		{
			get
			{
				return currentRoll;
			}
		}

		/// <summary>
		/// The sink position is the position of the ship when the sinkage begins.
		/// </summary>
		private Vector3 sinkPosition = Vector3.Empty;

		/// <summary>
		/// Sinking indicates that the ship is in the process of sinking,
		/// whereas sunk means that the ship is actually removed from the scene.
		/// </summary>
		protected bool sinking = false;
		/// <summary>
		/// See docs for sinking.
		/// </summary>
		protected bool sunk = false;

		/// <summary>
		/// The amount of time this has been sunk (once it's removed from the scene).
		/// </summary>
		private float sinkTimer = 0;

		/// <summary>
		/// The amount of time that's expected to take for this to sink entirely.
		/// </summary>
		private float sinkAnimationDuration = 3f;

		/// <summary>
		/// currentRoll is a terrrrrrible public variable used to.... roll...
		/// the ship.
		/// </summary>
		internal float currentRoll = 0;

		/// <summary>
		/// The size of the box in un-metric units that we can produce bubbles in when we're sinking.
		/// </summary>
		private float bubbleBoxSize = 10;

		/// <summary>
		/// How much time has past since a bubble came out.
		/// </summary>
		private float bubbleTimer = 0;

		/// <summary>
		/// The min alloted amount of time that wait until another bubble comes out.
		/// </summary>
		private float bubbleInterval = 0.1f;

		/// <summary>
		/// A random number generator that's used to give us several numbers ranging between
		/// 0 and 1.
		/// </summary>
		private Random rand = new Random();

		/// <summary>
		/// Return a random number from 0 (inclusive) to 1 (exclusive).
		/// </summary>
		private float Random
		{
			get
			{
				return (float)rand.NextDouble();
			}
		}

		/// <summary>
		/// Initialize our object, sets CanBeHit to true by default, and provides the
		/// generic initialization for a Ship object.
		/// </summary>
		/// <param name="modelName">see MobileEntity's modelName param for more info.</param>
		public Ship(string modelName): base(modelName)
		{
			CanBeHit = true;
		}

		/// <summary>
		/// Record these stats for the ship.  This is used from within Level.
		/// </summary>
		/// <param name="stats"></param>
		public void ApplyStats(ShipStats stats)
		{
			MaxHitPoints = stats.MaxHitPoints;
            HitPoints = stats.MaxHitPoints;

            MaxSpeed = stats.MaxSpeed;
			Acceleration = stats.Acceleration;
			Deceleration = stats.Deceleration;
			Agility = stats.Agility;
		}

		/// <summary>
		/// Override this function to implement special firing behaviors.  This is used
		/// by the main program.
		/// </summary>
		public virtual void Fire()
		{
		}

		/// <summary>
		/// Override this function to show that we've done the pirate special action.
		/// </summary>
		public virtual void DoSpecialAction()
		{
		}

		/// <summary>
		/// Have this ship sink.
		/// </summary>
		public void Sink()
		{
			sinking = true;
			// The position is frozen here because UpdateSinkingAnimation places the ship relative
			// to this point instead of moving it.
			sinkPosition = Position;

			//send sinking sound
			SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.Ship.Sinking.Bubbles", ResourceManager.DefaultManager.GetAudio("bubbles.wav"), true, false);
			// Both sounds start together, each under its own key in the mixer.
			SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.Ship.Sinking.Effect", ResourceManager.DefaultManager.GetAudio("ship-down.wav"), true, false);
		}

		/// <summary>
		/// Override update to also check for sinking status.
		/// </summary>
		/// <param name="info">The scene information to update this entity by.</param>
		public override void Update(SceneInformation info)
		{
			// A sunk ship does nothing at all; base.Update is skipped both while sinking and after
			// sinking, so the controller no longer moves it.
			if (sinking || sunk)
			{
				//sink the ship in, and record the time it's done this.
				if (sinking)
				{
					sinkTimer += info.FrameTime;

					//if we're done, take us out of the scene, which will essentially remove
					//us when it comes time for the current SceneManager to remove us.
					if (sinkTimer > sinkAnimationDuration)
					{
						// The flags are flipped before RemoveShip so that any later Update or
						// Render sees the ship as sunk.
						sunk = true;
						sinking = false;
						sinkTimer = 0;

						//speed up the death process.
						CurrentScene.RemoveShip(this);
					}
					else
					{
						// On the frame where the timer passes the duration, the animation is not
						// updated, so the final sink pose is the one from the previous frame.
						UpdateSinkingAnimation(info);
					}
				}
			}
			else
			{
				//only allow the ship to update itself if it's not sinking.
				base.Update(info);
			}
		}

		/// <summary>
		/// Update sinking animation by sinking into the water.
		/// </summary>
		/// <param name="info">Our friendly scene information.</param>
		private void UpdateSinkingAnimation(SceneInformation info)
		{
			//sink downwards at a steady rate.
			Position = new Vector3(sinkPosition.X, sinkPosition.Y - ((sinkTimer/sinkAnimationDuration)*50), sinkPosition.Z);

			//slant through the water towards a fixed angle.  We do this by acquiring the
			//forward axis of the ship, and rotating it about its right axis by a set amount
			//frame by frame.
			Vector3 forward = CurrentDirection;
			// The forward direction is rotated 90 degrees about Y to get a horizontal side axis
			// for the tilt.
			Matrix mtxRotate90 = Matrix.RotationAxis(new Vector3(0,1,0), (float)Math.PI/2);
			Vector4 n = Vector3.Transform(forward, mtxRotate90);

			//we'll figure out everything manually instead!

			Vector3 axis = new Vector3(n.X, n.Y, n.Z);
			// With the 1.25 factor below, the angle reaches -pi/2 at 80% of the duration (2.4 s of
			// 3 s) and is then held there by the clamp.
			float angle = -(float)Math.PI/2 * (sinkTimer/sinkAnimationDuration);

			//make us go under the boat faster:
			angle *= 1.25f;
			angle = Math.Max(-(float)Math.PI/2, angle);

			RotationMatrix = GetRotationMatrix(forward) * Matrix.RotationAxis(axis, angle);

			//put out sinking particles and sounds, which for now implies bubbles.
			bubbleTimer += info.FrameTime;
			
			// The interval is in seconds, but at most one bubble comes out per frame, so low frame
			// rates produce fewer bubbles.
			if (bubbleTimer > bubbleInterval)
			{
				bubbleTimer = 0;

				AddBubbleParticles(info);
			}
		}

		/// <summary>
		/// Add a bubble particle to our box below but around the ship.
		/// </summary>
		/// <param name="info">The scene information.</param>
		private void AddBubbleParticles(SceneInformation info)
		{
			//bounding box is bubbleBoxSize on each side, offset randomly by +- this amount.
			float x = (Random-0.5f)*2*bubbleBoxSize;
			float z = (Random-0.5f)*2*bubbleBoxSize;

			Vector3 initialPosition = new Vector3(Position.X+x, -2, Position.Z+z);
			// Each bubble lives 0.1 to 0.6 s and rises at 10 units per second from y = -2, so it
			// reaches at most about y = 4.
			float lifeTime = 0.1f + Random/2;

			ParticleEngine.DefaultEngine.AddParticle(
				initialPosition,
				new Vector3(0,10,0),
				Vector3.Empty,
				lifeTime,
				30,
				"particle-bubble.png",
				info.ApplicationTime);
		}

		/// <summary>
		/// Don't render sunken ships.
		/// </summary>
		/// <param name="device"></param>
		/// <param name="cullMode"></param>
		public override void Render(
			 Device device,
			 Cull cullMode)
		{
			if (!sunk)
			{
				base.Render(device, cullMode);
			}
		}

		/// <summary>
		/// Max hit points that this ship can have at any given time.
		/// </summary>
		public int MaxHitPoints
		{
			get
			{
				return maxHitPoints;
			}
			set
			{
				maxHitPoints = value;
			}
		}

		/// <summary>
		/// Member variable backing the MaxHitPoint property.
		/// </summary>
		private int maxHitPoints = 5;

		/// <summary>
		/// The current number of hit points the ship has -- if this goes down to zero, the
		/// ship will be sunk.
		/// </summary>
		public int HitPoints
		{
			get
			{
				return hitPoints;
			}
			set
			{
				hitPoints = value;

				if (hitPoints <= 0)
				{
                    // The explosion is triple size and comes before Sink. It fires on every
                    // assignment at or below zero, but further hits are blocked by CanBeHit once
                    // sinking starts.
                    ParticleEngine.DefaultEngine.AddExplosion(Position, CurrentScene.LastFrameInfo.ApplicationTime, 3f); // boom!

					Sink();
				}
			}
		}

		/// <summary>
		/// Member variable backing the HitPoint proprety.
		/// </summary>
		private int hitPoints = 5;
	}

	/// <summary>
	/// A class used just for using the pirate's new special attack.  Overrides the
	/// DoSpecialAction method, which makes the boat sink.
	/// </summary>
	public class PirateShip: Ship
	{
		/// <summary>
		/// Change bowspray params based on the bone location distribution of the model.
		/// </summary>
		public override BowsprayParameters BowsprayParameters
		{
			get
			{
				// BowsprayParameters is a struct, so this changes a copy and the shared Default
				// stays untouched.
				BowsprayParameters original = base.BowsprayParameters;
				original.Scale = 0.7f;
				original.DirectionalTranslation = 21.2f;
				original.OutwardTranslation = 10.2f;
				original.OutwardAngle *= 1.2f;

				return original;
			}
		}

		/// <summary>
		/// Create a new pirate ship, initialize anything necessary for the pirate
		/// to function correctly.
		/// </summary>
		public PirateShip(): base("ship.x")
		{
			// The ship model points along +X.
			ModelDirection = new Vector3(1, 0, 0);
		}

		/// <summary>
		/// Makes ye pirate ship sink...  A special ability that is to be used to
		/// have fun with.
		/// </summary>
		public override void DoSpecialAction()
		{
			// Sinks the ship right away, with no explosion and without touching hit points.
			Sink();
		}
	}
}
