/*
 * Builds two mirrored spray meshes at a ship's bow and emits spray particles from the same spot.
 * Each Update reads the attached ship's BowsprayParameters, places the entity 20 units ahead of
 * the ship, advances a spin angle that grows with speed, and rebuilds a left and a right world
 * matrix. Render then draws the one mesh twice, using the matrices from the most recent Update.
 * Particles come in bursts whenever the frame time accumulated in particleTimer passes
 * particleInterval. AttachedShip must be set before Update or Render, since both dereference it.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common
{
    /// <summary>
    /// Per-ship tuning for the spray meshes: Scale multiplies the speed-based size, Y is the world
    /// height of both meshes, OutwardAngle is the tilt about the heading (positive on the left,
    /// negated on the right), OutwardTranslation is the sideways offset, DirectionalTranslation is
    /// the offset along the heading and also shifts the particle origin, and RollFactorMultiplier
    /// scales how much roll enlarges one side and shrinks the other.
    /// </summary>
    public struct BowsprayParameters
    {
        public float Scale;
        public float Y;
        public float OutwardAngle;
        public float OutwardTranslation;
        public float DirectionalTranslation;
        public float RollFactorMultiplier;

        public BowsprayParameters(float scale, float y, float outwardAngle, float outwardTranslation, float directionalTranslation, float rollFactorMultiplier)
        {
            this.Scale = scale;
            this.Y = y;
            this.OutwardAngle = outwardAngle;
            this.OutwardTranslation = outwardTranslation;
            this.DirectionalTranslation = directionalTranslation;
            this.RollFactorMultiplier = rollFactorMultiplier;
        }

        public static BowsprayParameters Default
        {
            // Unit scale, 3 units below the water line, a quarter-turn tilt of π/4 outward, 17
            // units to each side, no forward offset, and roll applied unscaled.
            get { return new BowsprayParameters(1f, -3f, (float)Math.PI / 4f, 17f, 0f, 1f); }
        }
    }

	public class Bowspray : Entity, IUpdateable
	{
        #region Fields
        /// <summary>
        /// Stays null until AttachedShip is assigned, and Update and Render both read it.
        /// </summary>
        private Ship ship;
        private Vector3 modelDirection;
        /// <summary>
        /// Accumulates without wrapping. The left mesh spins by -angle and the right by +angle, so
        /// the two turn in opposite directions.
        /// </summary>
        private float angle;
        private Random rand;
        private Matrix leftWorldTransform;
        private Matrix rightWorldTransform;
        /// <summary>
        /// Collects frame time until it exceeds particleInterval. It is then reset to zero rather
        /// than reduced, so the overshoot is dropped.
        /// </summary>
        private float particleTimer;
        private float particleInterval;
        #endregion // Fields

        #region Properties
        public Ship AttachedShip
        {
            get { return this.ship; }
            set { this.ship = value; }
        }
        #endregion // Properties

        #region Constructors
        /// <summary>
        /// Spray particles come in bursts every tenth of a second.
        /// </summary>
        public Bowspray() : base("bowspray.x")
        {
            this.rand = new Random();
            this.particleInterval = 0.1f;
        }
        #endregion // Constructors

        #region Methods

        #region Helpers
        /// <summary>
        /// Each read returns a fresh value in [0, 1).
        /// </summary>
        private float Random
        {
            get { return (float)this.rand.NextDouble(); }
        }
        #endregion // Helpers

        #region IUpdateable implementation
        public void Update(SceneInformation info)
        {
            BowsprayParameters parameters = this.ship.BowsprayParameters;

            // Only X and Z of this position are used later, because the matrices and particle
            // origins take their height from parameters.Y or their own formula.
            this.Position = new Vector3(ship.Position.X + ship.CurrentDirection.X * 20f, 0.05f, ship.Position.Z + ship.CurrentDirection.Z * 20f);

            // The spin rate runs from 1 rad per unit of frame time at rest to 3.5 at max speed.
            // For example, at half speed the rate is 2.5 * 0.5 + 1 = 2.25.
            this.angle += info.FrameTime * (2.5f * this.ship.CurrentSpeed / this.ship.MaxSpeed + 1f);

		    // Turning the heading 90° about Y gives a horizontal axis across the ship, which is
		    // used both as a tilt axis and as the sideways offset direction. W is dropped from the
		    // Vector4 result.
		    Matrix rotY90Deg = Matrix.RotationAxis(new Vector3(0f, 1f, 0f), (float)Math.PI / 2f);
		    Vector4 dirPlane = Vector3.Transform(this.ship.CurrentDirection, rotY90Deg);
            Vector3 dirOutward = new Vector3(dirPlane.X, dirPlane.Y, dirPlane.Z);

           	// Positive roll grows the left mesh and shrinks the right one. For example, with roll
           	// 1.5 and multiplier 1 this gives 0.5, so the left factor is 1.5 and the right factor
           	// is 0.5 before the speed and Scale factors are applied.
           	float normalizedRollFactorSkewed = this.ship.CurrentRoll / 3f * parameters.RollFactorMultiplier;
		    // The size is proportional to the CurrentSpeed/MaxSpeed fraction, so both meshes
		    // shrink to nothing at a standstill.
		    float leftScale = (1f + normalizedRollFactorSkewed) * this.ship.CurrentSpeed / this.ship.MaxSpeed * parameters.Scale;
            float rightScale = (1f - normalizedRollFactorSkewed) * this.ship.CurrentSpeed / this.ship.MaxSpeed * parameters.Scale;

			// DirectX multiplies row vectors, so these are applied left to right: scale, spin
			// about Y, a fixed 4π/3 tilt about the side axis, the outward tilt about the heading,
			// a sideways shift (negative for the left mesh), a shift along the heading, and
			// finally a move to the bow's X/Z at height parameters.Y.
			leftWorldTransform = Matrix.Scaling(leftScale, leftScale, leftScale);
			leftWorldTransform *= Matrix.RotationAxis(new Vector3(0f, 1f, 0f), -this.angle);
            leftWorldTransform *= Matrix.RotationAxis(dirOutward, (float) ( 4f / 3f * Math.PI));
            leftWorldTransform *= Matrix.RotationAxis(this.ship.CurrentDirection, parameters.OutwardAngle);
            leftWorldTransform *= Matrix.Translation(Vector3.Multiply(dirOutward, -parameters.OutwardTranslation));
            leftWorldTransform *= Matrix.Translation(Vector3.Multiply(this.ship.CurrentDirection, parameters.DirectionalTranslation));
            leftWorldTransform *= Matrix.Translation(this.Position.X, parameters.Y, this.Position.Z);

            // This mirrors the left matrix, with the opposite spin, the opposite outward tilt and
            // a positive sideways shift.
            rightWorldTransform = Matrix.Scaling(rightScale, rightScale, rightScale);
            rightWorldTransform *= Matrix.RotationAxis(new Vector3(0f, 1f, 0f), this.angle);
            rightWorldTransform *= Matrix.RotationAxis(dirOutward, (float)(4f / 3f * Math.PI));
            rightWorldTransform *= Matrix.RotationAxis(this.ship.CurrentDirection, -parameters.OutwardAngle);
            rightWorldTransform *= Matrix.Translation(Vector3.Multiply(dirOutward, parameters.OutwardTranslation));
            rightWorldTransform *= Matrix.Translation(Vector3.Multiply(this.ship.CurrentDirection, parameters.DirectionalTranslation));
            rightWorldTransform *= Matrix.Translation(this.Position.X, parameters.Y, this.Position.Z);

            // Particles are emitted only while the ship is afloat and moving faster than 10.
            if (!this.ship.Sunk && !this.ship.Sinking && this.ship.CurrentSpeed > 10)
            {
                this.particleTimer += info.FrameTime;
                // With a frame time of about 0.0167, six frames add up to about 0.1002 and pass
                // the 0.1 interval, so a burst fires roughly every sixth frame.
                if (this.particleTimer > this.particleInterval)
                {
                    this.particleTimer = 0f;

                    // Each burst runs 4 iterations, and each iteration adds one left and one right
                    // particle, so a burst makes 8 particles.
                    for (int i = 0; i < 4; i++)
                    {
                        // The start height rises from -2 at rest to 0 at max measured speed. The
                        // origin sits 3.75 units beyond DirectionalTranslation ahead of the bow.
                        Vector3 position = new Vector3(this.Position.X, (-2f + 2f * this.ship.MeasuredSpeed / this.ship.MaxSpeed), this.Position.Z) + Vector3.Multiply(ship.CurrentDirection, parameters.DirectionalTranslation + 3.75f);

                        float speed = this.ship.CurrentSpeed;
                        // The forward component is 30–50% of the speed. The sideways component is
                        // speed/3.5 times 0.35–1.0, which is about 10–29% of the speed.
                        Vector3 dirForward = this.ship.CurrentDirection * speed * (0.2f * this.Random + 0.3f);
                        Vector3 dirOutwardSkews = dirOutward * (speed / 3.5f) * (0.65f * Random + 0.35f);
                        float upStrength = 60f;
                        float yaccel = -upStrength * 1f;

                        float size = 64f;
                        string textureName = "particle-spray.png";
                        // About 30% of particles get the second texture at half size.
                        if (this.Random > 0.7)
                        {
                            textureName = "particle-spray2.png";
                            size = 32f;
                        }

                        // The upward speed scales with the left mesh scale, so the side that roll
                        // enlarges throws its particles higher. The value is 65–100% of 60 *
                        // leftScale.
                        float yveloc = upStrength * leftScale * (0.35f * this.Random + 0.65f);
                        Vector3 velocity = new Vector3(dirForward.X + dirOutwardSkews.X, yveloc, dirForward.Z + dirOutwardSkews.Z);
                        
                        ParticleEngine.DefaultEngine.AddParticle(position
                            , velocity
                            , new Vector3(0f, yaccel, 0f)
                            , 1f
                            , size
                            , textureName
                            , info.ApplicationTime);

                        // The right particle keeps the same origin and forward part. Only its
                        // sideways part is negated, and its lift uses rightScale.
                        yveloc = upStrength * rightScale * (0.35f * this.Random + 0.65f);
                        dirOutwardSkews = -dirOutwardSkews;
                        velocity = new Vector3(dirForward.X + dirOutwardSkews.X, yveloc, dirForward.Z + dirOutwardSkews.Z);
                        
                        ParticleEngine.DefaultEngine.AddParticle(position
                            , velocity
                            , new Vector3(0f, yaccel, 0f)
                            , 1f
                            , size
                            , textureName
                            , info.ApplicationTime);
                    }
                }
            }
        }
        #endregion // IUpdateable implementation

        #region Render
        /// <summary>
        /// Initializes the mesh description on first use. It skips drawing when the entity is not
        /// flagged for rendering, when the ship is slower than 1, or when the ship is sinking or
        /// sunk. Otherwise it draws the same mesh once with each stored matrix.
        /// </summary>
        public override void Render(Microsoft.DirectX.Direct3D.Device device, Cull cullMode)
        {
            if (!this.initialized)
            {
                this.Initialize();
            }

            if (!ShouldBeRendered)
            {
                return;
            }

            if( ship.currentSpeed < 1f || this.ship.Sinking ||  this.ship.Sunk)
            {
                return;
            }

            device.RenderState.FogEnable = this.FogEnabled;
            device.RenderState.Lighting = this.Lighting;

            Microsoft.DirectX.Direct3D.Mesh mesh = ResourceManager.DefaultManager.GetMesh(this.meshDescription.meshName);

            device.RenderState.CullMode = cullMode;
            device.Transform.World = this.leftWorldTransform;
            RenderMesh(device, mesh);

            device.Transform.World = this.rightWorldTransform;
            RenderMesh(device, mesh);
            
            // Leaves fog and lighting on afterwards, as Entity.Render does.
            device.RenderState.FogEnable = true;
            device.RenderState.Lighting = true;
        }

        /// <summary>
        /// Draws every subset with its own material and texture. Unlike Entity.Render, it does no
        /// alpha pass and no custom-tag texture swap.
        /// </summary>
        private void RenderMesh(Device device, Microsoft.DirectX.Direct3D.Mesh mesh)
        {
            for (int i = 0; i < this.meshDescription.subsets; i++)
            {
                device.Material = this.meshDescription.meshMaterials[i];
                device.SetTexture(0, ResourceManager.DefaultManager.GetTexture(this.meshDescription.textureNames[i]));
                mesh.DrawSubset(i);
            }
        }
        #endregion // Render
        #endregion // Methods
	}
}
