/*
 * Implements a chase camera that keeps view and projection matrices, rebuilding the view whenever
 * Position or Target is set. Update does nothing while the camera is detached or the attached ship
 * is sinking or sunk. Otherwise it eases the distance toward TargetDistance, aims 35 units above
 * the entity, applies the keyboard orbit angle, and re-centres that angle after 5 units of
 * application time with no keys held. It then places the camera behind and 50 above the entity.
 * KeyDown and KeyUp only set flags, which the next Update reads. EntityInFrustum tests bounding
 * spheres against frustumPlanes.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;


namespace ShipHo.Common
{
	public partial class GameCamera : IUpdateable
	{
        #region Properties
        #region Matrices

        private Matrix viewMatrix = Matrix.LookAtLH(Vector3.Empty, Vector3.Empty, new Vector3(0f, 1f, 0f));
        public Matrix ViewMatrix
        {
            get { return this.viewMatrix; }
        }

        /// <summary>
        /// Uses a fixed 45° field of view, 4:3 aspect, near plane 0.1 and far plane 10000.
        /// </summary>
        private Matrix projectionMatrix = Matrix.PerspectiveFovLH((float)(Math.PI / 4), 1.33f, 0.1f, 10000.0f);
        public Matrix ProjectionMatrix
        {
            get { return this.projectionMatrix; }
        }
        #endregion // Matrices

        #region Position and target
        private Vector3 position = Vector3.Empty;
        public Vector3 Position
        {
            set
            {
                position = value;
                // Both setters rebuild the view from the current pair, so setting Target and then
                // Position leaves a matrix that uses both new values.
                viewMatrix = Matrix.LookAtLH(position, target, new Vector3(0f, 1f, 0f));
            }
            get { return this.position; }
        }

        private Vector3 target = Vector3.Empty;
        public Vector3 Target
        {
            set
            {
                target = value;
                viewMatrix = Matrix.LookAtLH(position, target, new Vector3(0f, 1f, 0f));
            }
            get { return this.target; }
        }
        #endregion // Position and target

		#region Distance
		private float maxDistance = 500f;
		private float minDistance = 20f;
		private float targetDistance = 250f;
		private float currentDistance = 250f;
		private float distanceStep = 25f;

		public float CurrentDistance
		{
			get { return this.currentDistance; }
		}

		/// <summary>
		/// Clamps to at most 500, and to at least minDistance (20), plus the model radius when
		/// attached. For example, with radius 30, setting 40 gives 50 and setting 600 gives 500.
		/// </summary>
		public float TargetDistance
		{
			set 
			{ 
				if (value <= this.maxDistance)
				{
                    if (this.Attached)
                    {
                        if (value > this.minDistance + this.AttachedEntity.ModelRadius)
                        {
                            targetDistance = value;
                        }
                        else
                        {
                            targetDistance = this.minDistance + this.AttachedEntity.ModelRadius;
                        }
                    }
                    else
                    {
                        if (value > this.minDistance)
                        {
                            targetDistance = value;
                        }
                        else
                        {
                            this.targetDistance = this.minDistance;
                        }
                    }	
				}
				else
				{
					this.targetDistance = this.maxDistance;
				}
			}
			get { return this.targetDistance; }
		}

		/// <summary>
		/// Steps by 25 through the clamping setter, so repeated zooms stop at the limits.
		/// </summary>
		public void ZoomIn()
		{
			this.TargetDistance = this.targetDistance - this.distanceStep;
		}

		public void ZoomOut()
		{
			this.TargetDistance = this.targetDistance + this.distanceStep;
		}
		#endregion // Distance

        #region Attach
        private MobileEntity me = null;
        public bool Attached
        {
            get 
            {
                return (me != null);
            }
        }

        public MobileEntity AttachedEntity
        {
            get { return this.me; }
        }
        #endregion // Attach

        #region Align
        private bool alignToTargetDirection = true;
        public bool AlignToTargetDirection
        {
            set
            {
                this.alignToTargetDirection = value;
            }
            get
            {
                return this.alignToTargetDirection;
            }
        }
        #endregion // Align

        #region Camera angle
        private float cameraAngle = 0; // In Radians
        private float cameraAngleStep = (float)Math.PI / 2f; // In radians per second
        #endregion // Camera angle

        #region Keys
        #region Key Binding
        /// <summary>
        /// The Right key is bound to rotLeftKey and the Left key to rotRightKey. Rotating left
        /// decreases cameraAngle.
        /// </summary>
        Keys rotLeftKey = Keys.Right;
        Keys rotRightKey = Keys.Left;
        #endregion // Key Binding
        private bool rotatingLeft = false;
        private bool rotatingRight = false;

        public bool CaresAboutKey(Keys key)
        {
            return (key == this.rotLeftKey || key == this.rotRightKey);
        }

        /// <summary>
        /// Pressing either key cancels auto-alignment and any pending re-arm. Pressing one key
        /// stops rotation toward the other side.
        /// </summary>
        public void KeyDown(Keys key)
        {
            if (key == this.rotLeftKey)
            {
                autoCamAlign = false;
                shouldSetAutoAlign = false;
                this.rotatingLeft = true;
                this.rotatingRight = false;
            }

            if (key == this.rotRightKey)
            {
                autoCamAlign = false;
                shouldSetAutoAlign = false;
                this.rotatingLeft = false;
                this.rotatingRight = true;
            }
        }

        private bool shouldMakeCamReleaseTimestamp = false;
        private double camReleasedTimestamp = 0d;
        private bool autoCamAlign = false;
        private bool shouldSetAutoAlign = false;
        private float autoCamAlignTimeout = 5f; // s

        /// <summary>
        /// Once both keys are up, the next Update stamps the release time, because key events carry
        /// no application time. Auto-alignment is then armed.
        /// </summary>
        public void KeyUp(Keys key)
        {
            if (key == this.rotLeftKey)
            {
                this.rotatingLeft = false;
            }

            if (key == this.rotRightKey)
            {
                this.rotatingRight = false;
            }

            this.shouldMakeCamReleaseTimestamp = !rotatingLeft && !rotatingRight;

            this.shouldSetAutoAlign = !rotatingLeft && !rotatingRight;
        }
		#endregion // Keys
       
        #region Culling
        private Vector3[] frustumPoints = new Vector3[8];
        private Plane[] frustumPlanes = new Plane[6];
        #endregion // Culling
        #endregion // Properties

        #region Methods
        #region MobileEntity
        public void AttachTo(MobileEntity me)
        {
            this.me = me;
        }

        public void Detach()
        {
            this.me = null;
        }
        #endregion // MobileEntity

        #region Culling
        /// <summary>
        /// Tests a sphere at Position, not ModelCenter, with radius ModelRadius. The entity counts
        /// as outside when its centre lies at least one radius behind any plane.
        /// </summary>
        public bool EntityInFrustum(Entity obj)
        {
            Vector3 pos = obj.Position;
            foreach (Plane plane in this.frustumPlanes)
            {
                if ((plane.A * pos.X + plane.B * pos.Y + plane.C * pos.Z + plane.D) <= -obj.ModelRadius)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion // Culling

        #region IUpdateable
        public void Update(SceneInformation info)
        {
            // The camera follows the attached entity. It stops following when the camera is
            // detached or the ship is sinking or sunk, and then the camera freezes.
            bool followEntity = true;

            if(this.me == null)
            {
                followEntity = false;
            }
            
            if(me is Ship)
            {
                Ship ship = me as Ship;

                if (ship.Sinking || ship.Sunk)
                {
                    followEntity = false;
                }
            }

            if (followEntity)
            {
                // Moves a fraction FrameTime of the remaining gap each frame and snaps once within
                // 0.5. For example, a gap of 100 with a frame time of 0.02 closes by 2.
                float diff = this.targetDistance - this.currentDistance;
                float scale = info.FrameTime * diff;
                if (Math.Abs(diff) > 0.5)
                {
                    this.currentDistance += scale;
                }
                else
                {
                    this.currentDistance = this.targetDistance;
                }

                this.Target = me.Position + new Vector3(0f, 35f, 0f);

                if (this.rotatingLeft)
                {
                    // Turns at π/2 rad per unit of frame time while a key is held.
                    this.cameraAngle -= this.cameraAngleStep * info.FrameTime;
                }

                if (this.rotatingRight)
                {
                    this.cameraAngle += this.cameraAngleStep * info.FrameTime;
                }

                if (this.shouldMakeCamReleaseTimestamp)
                {
                    this.camReleasedTimestamp = info.ApplicationTime;
                    this.shouldMakeCamReleaseTimestamp = false;
                }

                // The release time is only stamped while following, so the wait counts from the
                // first followed frame after release.
                if ((info.ApplicationTime - this.camReleasedTimestamp > this.autoCamAlignTimeout) && this.shouldSetAutoAlign)
                {
                    this.autoCamAlign = true;
                    this.shouldSetAutoAlign = false;
                }

                if (this.autoCamAlign)
                {
                    // Dividing by 1 + dt/1.5 each frame decays the angle roughly like e^(-t/1.5).
                    // Below 0.0005 it snaps to 0 and auto-alignment ends.
                    this.cameraAngle /= 1.0f + info.FrameTime / 1.5f;
                    this.cameraAngle = (Math.Abs(this.cameraAngle) < 0.0005) ? 0 : this.cameraAngle;
                    if (this.cameraAngle == 0)
                        this.autoCamAlign = false;

                }

                Matrix rotateByAngle = Matrix.RotationAxis(new Vector3(0f, 1f, 0f), this.cameraAngle);
                // Starts from the entity's TargetDirection or CurrentDirection, depending on
                // AlignToTargetDirection, and rotates it by the orbit angle about Y.
                Vector4 cameraDirection = Vector3.Transform(this.alignToTargetDirection ? me.TargetDirection : me.CurrentDirection, rotateByAngle);

                Vector3 actualCameraDirection = new Vector3(cameraDirection.X, cameraDirection.Y, cameraDirection.Z);
                // Places the camera behind the entity by currentDistance and 50 units up. With the
                // target 35 units up, the camera looks slightly downward.
                this.Position = me.Position - Vector3.Scale(actualCameraDirection, this.currentDistance) + new Vector3(0f, 50f, 0f);

                // Culling stuff
                UpdateViewFrustum();
            }
        }
        #endregion // IUpdateable
        #endregion // Methods
	}
}
