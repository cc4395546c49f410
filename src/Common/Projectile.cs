using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Util;

namespace ShipHo.Common
{
	/// <summary>
	/// A projectile fired into the scene.
	/// </summary>
	public class Projectile: MobileEntity
	{
		/// <summary>
		/// What is the maximum range of this projectile?  When exceeded,
		/// the amount of gravity subjected upon projectile increases.
		/// </summary>
		public float Range
		{
			get
			{
				return range;
			}
			set
			{
				range = value;
			}
		}

		/// <summary>
		/// Back the range property.
		/// </summary>
		private float range = 1500f;

		/// <summary>
		/// The implied original position of this projectile.  This should be
		/// a copy of the original position of the shooter.
		/// </summary>
		public Vector3 InitialPosition
		{
			get
			{
				return initialPosition;
			}
			set
			{
				initialPosition = value;
			}
		}

		/// <summary>
		/// Back the InitialPosition property.
		/// </summary>
		private Vector3 initialPosition = Vector3.Empty;

		/// <summary>
		/// What's the distance from the initial position to our current position?
		/// </summary>
		public float CurrentDistance
		{
			get
			{
				// This is a straight-line distance that includes height, so dropping after the
				// projectile is spent also adds to it.
				return Vector3.Subtract(Position, InitialPosition).Length();
			}
		}

		/// <summary>
		/// Is this projectile done traveling?
		/// </summary>
		public bool Spent
		{
			get
			{
				// Once Spent is true it stays true while the projectile keeps getting farther from
				// where it started.
				return CurrentDistance > Range;
			}
		}

		/// <summary>
		/// Create a new Projectile, initialize anything that we need to get this
		/// started correctly right away.
		/// </summary>
		/// <param name="modelName"></param>
		public Projectile(string modelName): base(modelName)
		{
			CanBeHit = true;

			//all projectiles have the same motion.
			Controller = ProjectileController.DefaultController;
		}

		public override void DoCollision(Entity entityHit, SceneInformation info)
		{
			//well goodbye.
			CurrentScene.RemoveEntity(this);

			//boom
			SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.Ship.Hit",
				ResourceManager.DefaultManager.GetAudio("misc-hit.wav"), true, false);
            // Removal happens first in this method, yet the explosion still uses Position, which
            // is still valid on this object. It is raised 7.5 units so it shows above the
            // waterline.
            ParticleEngine.DefaultEngine.AddExplosion(this.Position + new Vector3(0, 7.5f, 0), info.ApplicationTime, 1f); // boom!
			
            //take damage points away
			if (entityHit is Ship)
			{
				((Ship)entityHit).HitPoints -= 1;
			}
		}
	}

	/// <summary>
	/// Cook's the book on moving projectiles!
	/// </summary>
	public class ProjectileController: IController
	{
		public ProjectileController()
		{
		}

		/// <summary>
		/// Control the projectile's position and rotation based on its initial velocity.
		/// </summary>
		/// <param name="me">The mobile entity to control.</param>
		/// <param name="info">The scene information.</param>
		public void Control(MobileEntity me, SceneInformation info)
		{
			if (me is Projectile)
			{
				Projectile p = (Projectile)me;

				//if it's not in range, apply gravity
				if (p.Spent)
				{
					if (p.CurrentSpeed > 0)
					{
						// Slows the projectile down a bit each frame instead of stopping it
						// outright.
						p.Decelerate();
					}

					//then apply a negative y, so we fall to the ground.
					p.TargetDirection = new Vector3(0, -0.5f, 0);
				}
				else //not yet in range...
				{
					// Within range, speed is held at the maximum and the heading snaps straight to
					// the target, with no turning rate.
					p.currentSpeed = p.MaxSpeed;

					//we don't need no friggin' torpedo gravity!
					if (me is Torpedo)
					{
						// A torpedo at or above the water has its vertical target removed so it
						// runs flat; once below y = 0 it keeps any downward part.
						if (me.Position.Y >= 0)
						{
							p.TargetDirection =
								new Vector3(p.TargetDirection.X,
											0,
											p.TargetDirection.Z);
						}

						p.currentDirection = p.TargetDirection;
					}
					else
					{
						p.currentDirection = p.TargetDirection;
					}
				}
			}
		}

		/// <summary>
		/// A projectile controller typically shared by all projectiles...  Since they
		/// use the same physics!
		/// </summary>
		public static readonly ProjectileController DefaultController = new ProjectileController();
	}
}
