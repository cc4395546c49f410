/*
 * Draws a HUD compass and an optional speedometer as screen-space sprites. Reset loads the
 * textures and creates the sprite for a device, and it must run before Render, which uses that
 * sprite. Dispose releases the sprite. Update turns the camera's horizontal view direction into
 * the compass angle and, when the camera is attached, takes the speed fraction and arrow texture
 * from the attached entity. Render draws each dial as plating, then a rotated arrow, then the
 * bracket, so the bracket sits on top.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;

namespace ShipHo.Common
{
    public class Compas : IUpdateable
    {
        private Texture compasArrow;
		private Texture compasPlating;
        private Texture compasBracket;

        private Texture speedometerArrow;
        private Texture speedometerArrowCruising;
		private Texture speedometerPlating;
        private Texture speedometerBracket;

        /// <summary>
        /// Holds one of the two speedometer arrow textures. The cruising one is used only while a
        /// local human controller has its speed locked.
        /// </summary>
        private Texture speedArrowToUse;

        private float Random
        {
            get { return (float)rand.NextDouble(); }
        }

        /// <summary>
        /// The rotation in radians applied about Z to the compass arrow sprite.
        /// </summary>
        private float currentCompasAngle = 0;
        private Sprite overlaySprite = null;
        private Random rand = new Random();

        private bool showSpeedometer = true;
        /// <summary>
        /// The fraction of max speed. It is clamped below at 0 but not above, and values over 0.99
        /// add jitter in Render.
        /// </summary>
        private float currentSpeed = 0f;

        public Compas()
        { }

        public void Reset(Device device)
        {
            this.compasBracket = ResourceManager.DefaultManager.GetTexture("compass-bracket.png");
			this.compasArrow = ResourceManager.DefaultManager.GetTexture("compass-arrow.png");
			this.compasPlating = ResourceManager.DefaultManager.GetTexture("compass-plating.png");

            this.speedometerBracket = ResourceManager.DefaultManager.GetTexture("speedometer-bracket.png");
            this.speedometerArrowCruising = ResourceManager.DefaultManager.GetTexture("speedometer-arrow-cruising.png");
            this.speedometerArrow = ResourceManager.DefaultManager.GetTexture("speedometer-arrow.png");
            this.speedometerPlating = ResourceManager.DefaultManager.GetTexture("speedometer-plating.png");

            this.speedArrowToUse = this.speedometerArrow;

            // A new sprite is created for the given device on each Reset, and Dispose releases it.
            this.overlaySprite = new Microsoft.DirectX.Direct3D.Sprite(device);
        }

        public void Dispose()
        {
            if (this.overlaySprite != null)
            {
                this.overlaySprite.Dispose();
                this.overlaySprite = null;
            }
        }

        public void Update(SceneInformation info)
        {
  			Vector3 camTar = info.Camera.Target;
			Vector3 camPos = info.Camera.Position;

			// The horizontal view direction from camera to target; dy is taken from Z.
			float dx = camTar.X - camPos.X;
			float dy = camTar.Z - camPos.Z;


			// Atan covers only -π/2..π/2, so π is added when dx < 0 to reach the full circle, and
			// then the whole value is shifted by -π. For example, a view along -X gives atan 0,
			// then π, then 0. A view along +X gives 0, then -π.
			this.currentCompasAngle = (float) Math.Atan(dy / dx);

			if (dx < 0)
			{
				this.currentCompasAngle = (float) Math.PI + this.currentCompasAngle;
			}

            this.currentCompasAngle -= (float)Math.PI;

            if(info.Camera.Attached)
            {
                this.showSpeedometer = true;
                // A negative measured speed is shown as 0.
                this.currentSpeed = Math.Max(info.Camera.AttachedEntity.MeasuredSpeed, 0f) / info.Camera.AttachedEntity.MaxSpeed;
                // Resetting to the normal arrow every frame makes the cruising arrow last only
                // while the lock holds.
                this.speedArrowToUse = this.speedometerArrow;

                if(info.Camera.AttachedEntity is Ship)
                {
                    Ship ship = (Ship)info.Camera.AttachedEntity;
                    if(ship.Sinking || ship.Sunk)
                    {
                        this.currentSpeed = 0;
                        // Returning early keeps the speedometer visible, with its arrow at the
                        // zero position.
                        return;
                    }

                    if(ship.Controller is LocalHumanController)
                    {
                        if(((LocalHumanController)ship.Controller).SpeedLocked)
                        {
                            this.speedArrowToUse = this.speedometerArrowCruising;
                        }
                    }
                }
            }
            else
            {
                this.showSpeedometer = false;
            }
        }

		/// <summary>
		/// Positions are in pixels from the bottom of a viewport of the given height. Each arrow is
		/// drawn at a negative position offset, so the Z rotation turns it about its texture point
		/// (64,64) for the compass or (32,32) for the speedometer before it is moved onto its dial.
		/// </summary>
		public void Render(float width, float height)
		{
            // Set up render state
			this.overlaySprite.Begin(SpriteFlags.AlphaBlend);
			
			this.overlaySprite.Transform = Matrix.Translation(0f, height - 120f, 0f);
			this.overlaySprite.Draw(this.compasPlating, Rectangle.Empty, Vector3.Empty, Vector3.Empty, Color.White.ToArgb());
            
            this.overlaySprite.Transform = Matrix.RotationZ(currentCompasAngle) * Matrix.Translation(64.6f, height - 120f + 64.6f, 0f);
			this.overlaySprite.Draw(this.compasArrow, Rectangle.Empty, Vector3.Empty, new Vector3(-64, -64, 0), Color.White.ToArgb());
            
			this.overlaySprite.Transform = Matrix.Translation(0f, height - 120f, 0f);
			this.overlaySprite.Draw(this.compasBracket, Rectangle.Empty, Vector3.Empty, Vector3.Empty, Color.White.ToArgb());

            if(this.showSpeedometer)
            {
                this.overlaySprite.Transform = Matrix.Translation(95, height - 72f, 0f);
                this.overlaySprite.Draw(this.speedometerPlating, Rectangle.Empty, Vector3.Empty, Vector3.Empty, Color.White.ToArgb());

                float speedAngleError = this.currentSpeed > 0.99f ? 0.02f * this.Random : 0f;
                // The speedometer arrow sweeps from -2π/3 at zero speed to 4π/3 * 0.9 - 2π/3 ≈
                // 1.68 rad at full speed. Above 0.99 it jitters by up to 4π/3 * 0.02 ≈ 0.08 rad.
                float speedAngle = (float)Math.PI * 4f / 3f * this.currentSpeed * (0.9f + speedAngleError) - (float) Math.PI * 2f / 3f;
                this.overlaySprite.Transform = Matrix.RotationZ(speedAngle) * Matrix.Translation(127.6f, height - 72f + 32.6f, 0f);
			    this.overlaySprite.Draw(this.speedArrowToUse, Rectangle.Empty, Vector3.Empty, new Vector3(-32, -32, 0), Color.White.ToArgb());
            
                this.overlaySprite.Transform = Matrix.Translation(95, height - 72f, 0f);
			    this.overlaySprite.Draw(this.speedometerBracket, Rectangle.Empty, Vector3.Empty, Vector3.Empty, Color.White.ToArgb());
            }

            // Restore render state
            this.overlaySprite.End();
		}
    }
}
