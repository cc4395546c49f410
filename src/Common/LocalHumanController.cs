/*
 * Turns mouse input into speed, firing, steering and cursor changes for a mobile entity. Clicks
 * send a network message at once and set a flag. The next Control call consumes that flag by
 * making a Ship fire or do its special action, while the middle button toggles a speed lock. The
 * stored mouse vector, measured from the screen center, sets acceleration from its Y component and
 * a turn from its X component, and the same state picks the cursor shown through the callback. The
 * last instance constructed is exposed statically as the active controller.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using ShipHo.NetPlay;
using ShipHo.Util;

namespace ShipHo.Common
{
	/// <summary>
	/// Summary description for LocalHumanController.
	/// </summary>
	public class LocalHumanController : IController
	{
		#region Fields
		/// <summary>
		/// The controller created last; the network game hands it to the local player's ship.
		/// </summary>
		private static LocalHumanController activeController;

		/// <summary>
		/// Receives the cursor shape chosen at the end of each Control call from the steering and
		/// speed state.
		/// </summary>
		private ICursorCallback cursorCallback;
		
		private Vector3 mouseDirection;	// Vector from center of screen.

		/// <summary>
		/// Divides the steering input before the arctangent; with 10, a mouse at full right gives
		/// atan(0.1), about 0.0997 radians of turn per call.
		/// </summary>
		private float sensitivity;
		/// <summary>
		/// Largest angle, in radians, allowed between the current heading and a new target
		/// direction; turns past it are dropped.
		/// </summary>
		private float maxAngle;
		/// <summary>
		/// Mouse X magnitudes at or below this give no steering and a cursor with no sideways part.
		/// </summary>
		private float turnDeadzone;
		// Mouse states.
		private bool accelerate;
		private bool decelerate;
		/// <summary>
		/// Set by MouseLeft and cleared once Control makes a Ship fire, so several clicks between
		/// Control calls fire once.
		/// </summary>
		private bool fire;
		private bool specialAction;
		// Speed locked?
		private bool lockSpeed;
		
		private bool controlSailSound;
		private Sound sailSound;
        private float soundUpdateInterval;
		/// <summary>
		/// Application time of the last volume change; compared with soundUpdateInterval so the
		/// volume changes at most once every 0.1 seconds.
		/// </summary>
		private double lastSoundUpdate;
		#endregion
		#region Constructors
		public LocalHumanController(ICursorCallback cursorCallback)
		{
			this.cursorCallback = cursorCallback;
			this.sensitivity = 10.0f;
			this.maxAngle = (float) Math.PI / 4;
			this.turnDeadzone = 0.1f;
			this.soundUpdateInterval = 0.1f;
			// Replaces any earlier instance as the static active controller.
			LocalHumanController.activeController = this;
		}
		#endregion
		#region Properties
		public static LocalHumanController ActiveController
		{
			get	{	return LocalHumanController.activeController;	}
		}
		public bool SpeedLocked
		{
			get	{	return this.lockSpeed;	}
		}
		#endregion
		#region Mouse functions
		/// <summary>
		/// Stores the vector Control reads: Y drives speed, X drives steering and the cursor's
		/// sideways part.
		/// </summary>
		public void UpdateMouseDirection(Vector3 mouseDirection)
		{
			this.mouseDirection = mouseDirection;
		}
		public void MouseLeft()
		{
			// The network message goes out at click time, while the ship itself fires only on the
			// next Control call.
			NetworkEngine.DefaultEngine.SendMessage(NetworkMessageType.Fire);
			this.fire = true;
		}
		public void MouseRight()
		{
			NetworkEngine.DefaultEngine.SendMessage(NetworkMessageType.SpecialAction);
			this.specialAction = true;
		}
		/// <summary>
		/// While locked, Control leaves speed untouched and the cursor shows only the steering
		/// side.
		/// </summary>
		public void MouseMiddle()
		{
			this.lockSpeed = !this.lockSpeed;	// Toggle speed lock.
		}
		#endregion
		#region Update
		/// <summary>
		/// Runs once per entity step: speed first, then queued attacks, then steering, cursor and
		/// sound, all from the mouse state stored since the last call.
		/// </summary>
		public void Control(MobileEntity me, SceneInformation info)
		{
			// Accelerate / Decelerate.
			if (!this.lockSpeed)
			{
				// Y above 0.2 accelerates, below -0.2 decelerates, and anything between is
				// neutral.
				if (this.mouseDirection.Y > 0.2f)
				{
					this.accelerate = true;
					this.decelerate = false;
				}
				else if (this.mouseDirection.Y < -0.2f)
				{
					this.decelerate = true;
					this.accelerate = false;
				}
				else
				{
					this.accelerate = false;
					this.decelerate = false;
				}
				if (this.accelerate)
				{
					me.Accelerate();
				}
				// With no acceleration input a positive speed is reduced each call, so a
				// forward-moving entity slows toward zero; the block further down does the same
				// for reverse speed.
				if (!this.accelerate && me.CurrentSpeed > 0)
				{
					me.Decelerate();
				}
				// Braking from a positive speed removes two steps per call, one in the block above
				// and one here.
				if (this.decelerate)
				{
					me.Decelerate();
				}
				if (!this.decelerate && me.CurrentSpeed < 0)
				{
					me.Accelerate();
				}
			}

			// Attack !
			if (me is Ship)
			{
				if (this.fire)
				{
					(me as Ship).Fire();
					this.fire = false;
				}
				if (this.specialAction)
				{
					(me as Ship).DoSpecialAction();
					this.specialAction = false;
				}
			}

			// Steer !
			if (Math.Abs(this.mouseDirection.X) > this.turnDeadzone)
			{
				// Calculate angle.
				float mouseDirectionXComponent = this.mouseDirection.X - (this.mouseDirection.X > 0 ? this.turnDeadzone : -this.turnDeadzone);
				// Rescales the input past the deadzone to 0..1: with deadzone 0.1, X = 0.55 gives
				// 0.45 / 0.9 = 0.5.
				float essentialZ = mouseDirectionXComponent / (1 - this.turnDeadzone);
				// Divided by sensitivity 10 that gives atan(0.05), about 0.05 radians; negative X
				// gives the opposite turn.
				float steeringAngle = (float) Math.Atan(essentialZ / this.sensitivity);
				// Rotate to get the new target direction.
				Matrix m = Matrix.RotationAxis(new Vector3(0, 1, 0), steeringAngle);
				// The turn is applied to the previous target, so repeated calls add up while the
				// current heading lags behind.
				Vector4 v4 = Vector3.Transform(me.TargetDirection, m);
				Vector3 newTargetDirection = new Vector3(v4.X, v4.Y, v4.Z);
				// Avoid an unrealistic turn angle.
				float angle = (float) Math.Acos(Vector3.Dot(me.CurrentDirection, newTargetDirection));
				// A target 45 degrees or more from the current heading is rejected outright rather
				// than clamped.
				if (Math.Abs(angle) < this.maxAngle)
				{
					// Change target direction.
					me.TargetDirection = newTargetDirection;
					// Simulate roll.
					float simRoll = -10.0f * steeringAngle / me.MaxSpeed * me.MeasuredSpeed;
					// Roll grows with the steering angle and with measured speed as a share of
					// maximum: a 0.05 radian turn at full speed gives -0.5 radians.
					if (me is Ship) ((Ship) me).currentRoll = simRoll;
					Matrix rollM = Matrix.RotationAxis(me.CurrentDirection, simRoll);
					// The roll is multiplied onto this step's rotation; MobileEntity.Update
					// rebuilds the matrix from the direction on its next step.
					me.RotationMatrix = me.RotationMatrix * rollM;
				}
			}

			// Cursor update.
			if (this.mouseDirection.X > this.turnDeadzone)
			{
				// The pan cursor points toward the steering side, tilted north or south by the
				// speed input; with speed locked only the sideways part shows.
				if (!this.lockSpeed)
				{
					if (accelerate)
						this.cursorCallback.SetCursor(Cursors.PanNE);
					else if (decelerate)
						this.cursorCallback.SetCursor(Cursors.PanSE);
					else
						this.cursorCallback.SetCursor(Cursors.PanEast);
				}
				else
					this.cursorCallback.SetCursor(Cursors.PanEast);
			}
			else if (this.mouseDirection.X < -this.turnDeadzone)
			{
				if (!this.lockSpeed)
				{
					if (accelerate)
						this.cursorCallback.SetCursor(Cursors.PanNW);
					else if (decelerate)
						this.cursorCallback.SetCursor(Cursors.PanSW);
					else
						this.cursorCallback.SetCursor(Cursors.PanWest);
				}
				else
					this.cursorCallback.SetCursor(Cursors.PanWest);
			}
			else
			{
				if (!this.lockSpeed)
				{
					if (accelerate)
						this.cursorCallback.SetCursor(Cursors.PanNorth);
					else if (decelerate)
						this.cursorCallback.SetCursor(Cursors.PanSouth);
					else
						this.cursorCallback.SetCursor(Cursors.Arrow);
				}
				else
					this.cursorCallback.SetCursor(Cursors.Arrow);
			}

			// Sound update.
			if (this.controlSailSound && (info.ApplicationTime - this.lastSoundUpdate) > this.soundUpdateInterval)
			{
				this.lastSoundUpdate = info.ApplicationTime;
				float percent = me.MeasuredSpeed / me.MaxSpeed;
				// Maps measured speed linearly onto volume in hundredths of a decibel: -3500 at
				// rest, -2500 at half speed, -1500 at full speed.
				int db = -3500 + (int) Math.Round(percent * 2000);
				try
				{
					// Any exception from setting the volume is swallowed so that control
					// continues.
					this.sailSound.Audio.Volume = db;
				}
				catch (Exception) {}
			}
		}
		#endregion
	}
}
