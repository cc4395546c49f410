/*
 * Sends an entity straight at a target position. Each call points both the target and the current
 * direction at it and sets speed 280. Within 10 units it stops the entity and clears the entity's
 * primary controller.
 */
using System;

namespace ShipHo.Common
{
	/// <summary>
	/// Summary description for MoveToPositionController.
	/// </summary>
	public class MoveToPositionController : IController
	{
		#region Fields
		/// <summary>
		/// The target is the origin until set.
		/// </summary>
		private Microsoft.DirectX.Vector3 targetPosition = Microsoft.DirectX.Vector3.Empty;
		#endregion
		#region Properties
		public Microsoft.DirectX.Vector3 TargetPosition
		{
			get	{	return this.targetPosition;	}
			set	{	this.targetPosition = value;	}
		}
		#endregion
		#region Constructors
		public MoveToPositionController()
		{
		}
		#endregion
		#region Control
		public void Control(MobileEntity me, SceneInformation info)
		{
			Microsoft.DirectX.Vector3 newDirection = this.targetPosition - me.Position;
			float distance = newDirection.Length();
			newDirection.Normalize();
			if (distance < 10)
			{
				// To avoid turning around :)
				me.currentSpeed = 0;
				me.Controller = null;
			}
			else
			{
				me.currentSpeed = 280;
				me.MaxSpeed = 300;
				me.TargetDirection = newDirection;
				me.currentDirection = newDirection;
			}
		}
		#endregion
	}
}
