using System;
using Microsoft.DirectX;

namespace ShipHo.Common
{
	/// <summary>
	/// This will randomly control an entity, 
	/// within some spherical bounding volume.
	/// </summary>
	public class RandomBoundedController: IController
	{
		/// <summary>
		/// The center of the spherical bounding volume.
		/// </summary>
		private Vector3 center;
		public Vector3 Center
		{
			get
			{
				return center;
			}
			set
			{
				center = value;
			}
		}

		/// <summary>
		/// The maximum distances that will be paid mind when considering bounding volumes.
		/// </summary>
		public Vector3 maxDistances;


		/// <summary>
		/// Control variables.
		/// </summary>
		private bool enabled;
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				enabled = value;
			}
		}


		private Random random;
		private float Random
		{
			get
			{
				return (float)random.NextDouble();
			}
		}

		/// <summary>
		/// Keeps entities within 150 units of the center across and 30 up or down.
		/// </summary>
		public RandomBoundedController()
		{
			random = new Random();
			enabled = true;
			maxDistances = new Vector3(150, 30, 150);
		}
		
		/// <summary>
		/// Y rotation should be accomplished via input for enemies.
		/// </summary>
		/// <param name="me">Some friggin' entity.</param>
		/// <param name="info">The friggin' scene information.</param>
		public void Control(MobileEntity me, SceneInformation info)
		{
			// While disabled, the current speed and target are left untouched.
			if (!Enabled)
			{
				return;
			}

			//all these ships go at full speed!
			me.currentSpeed = me.MaxSpeed;

			//where are we...
			Vector3 nextPosition = me.Position +
				(Vector3.Multiply(me.CurrentDirection, (me.CurrentSpeed/me.Agility.Length())));

			//how far away from the center is this?
			Vector3 centerDev = nextPosition - center;
			// Normalize on a zero vector gives a zero vector when the next position sits exactly on
			// the center; within the bounds it is never read.
			Vector3 normDev = Vector3.Normalize(centerDev);

			Vector3 target = me.TargetDirection;

			//lets head back over to the center!
      if(Math.Abs(centerDev.X) > maxDistances.X)
			{
				// The X/Z turn points back toward the center with jitter of up to ±0.5, and Y is
				// set to a random value between -0.25 and 0.25.
				target.X = -normDev.X + (0.5f - Random);
				target.Y = 0.25f - 0.5f*Random;
			}
			
			if (Math.Abs(centerDev.Z) > maxDistances.Z)
			{
				target.Z = -normDev.Z + (0.5f - Random);
				target.Y = 0.25f - 0.5f*Random;
			}
			
			if (Math.Abs(centerDev.Y) > maxDistances.Y)
			{
				target.Y = -normDev.Y + (0.5f - Random);
				target.X = -normDev.X + (0.25f - 0.5f*Random);
				target.Z = -normDev.Z + (0.25f - 0.5f*Random);
			}

			//head in the direction we deemed necessary.
			me.TargetDirection = target;
		}
	}
}
