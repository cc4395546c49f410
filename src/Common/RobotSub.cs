/*
 * Drives a submarine ship through a dive cycle of four states: surfaced, submerging, submerged and
 * emerging. DoSpecialAction only starts a transition. Update then moves the hull between -3.25 and
 * the dive depth at frame-time rates before handing over to the base ship update. Torpedoes fire
 * only while surfaced, alternating between two tube offsets. The bow spray shrinks and shifts as
 * the hull goes deeper, using the current height as a fraction of the dive depth.
 */
using System;
using Microsoft.DirectX;
using ShipHo.Util;

namespace ShipHo.Common
{
    public class RobotSub : Ship
    {
        /// <summary>
        /// The hull stops descending once it is at or below this height. Emerging stops at -3.25,
        /// the same height TitleScene gives the sub at start.
        /// </summary>
        private readonly float subDiveDepth = -19.5f;

        private bool subMerged = false;
        private bool subMerging = false;
        private bool eMerging = false;
        private bool torpedeTubeToggle = false;

        /// <summary>
        /// This is true only when none of the three flags is set, that is, fully surfaced. The dive
        /// branch of DoSpecialAction and Fire both require it.
        /// </summary>
        private bool eMerged { get { return !subMerged && !subMerging && !eMerging; } }


        public override BowsprayParameters BowsprayParameters
        {
            get
            {
                // At the surface height -3.25, submerge is about 0.17, which gives Scale 1.04,
                // OutwardTranslation 15.3 and DirectionalTranslation 20.8. At -19.5 it is 1, which
                // gives Scale 0.48, 7, 10, Y -0.5 and RollFactorMultiplier 2.5.
                float submerge = Position.Y / subDiveDepth; // number between 0 and 1, where 1 is completely submerged

                BowsprayParameters bsp = base.BowsprayParameters;

                bsp.Scale = 1.15f - submerge / 1.5f;
                bsp.OutwardTranslation = 17 - 10 * submerge;
                bsp.DirectionalTranslation = 23 - submerge * 13;
                bsp.Y = submerge - 1.5f;
                bsp.RollFactorMultiplier = 1 + submerge * 1.5f;

                return bsp;
            }
        }

        public RobotSub() : base("sub.x")
        {
            // Tells the base ship that the mesh's nose points along +X.
            ModelDirection = new Vector3(1, 0, 0);
        }

        /// <summary>
        /// A press while submerging or emerging does nothing. When submerged, subMerged is cleared
        /// at once, and eMerging keeps eMerged false during the climb.
        /// </summary>
        public override void DoSpecialAction()
        {
            if (subMerged)
            {
                subMerged = false;
                eMerging = true;
            }
            else if(eMerged)
            {
                SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.RobotSub.Submerge", ResourceManager.DefaultManager.GetAudio("ship-submerge.wav"), true, false);
                subMerging = true;
            }
        }

        public override void Fire()
        {
            if (eMerged)
            {
                // Torpedo creation

                float torpedeTube = 8.8f;

                // The sign alternates between shots: the first torpedo uses +8.8 and the next uses
                // -8.8.
                if (torpedeTubeToggle)
                {
                    torpedeTubeToggle = false;
                    torpedeTube = -torpedeTube;
                }
                else
                {
                    torpedeTubeToggle = true;
                }

                Vector3 top = Position;

                // The rotation is a fixed 90 degrees about Y, so (8.8, 0, 8.8) becomes (8.8, 0,
                // -8.8). The offset stays in world space and does not follow the sub's heading.
                Matrix rotation = Matrix.RotationAxis(new Vector3(0, 1, 0), (float)Math.PI / 2);
                Vector4 transform = Vector3.Transform(new Vector3(torpedeTube, 0, torpedeTube), rotation);
                Vector3 wingOffset = new Vector3(transform.X, transform.Y, transform.Z);

                Torpedo torpedo = new Torpedo();
                // Adds a slight upward tilt to the sub's current heading.
                torpedo.TargetDirection = CurrentDirection + new Vector3(0f, 0.01f, 0f);
                // Torpedoes spawn at a fixed depth of -4, just above the -5 level at which
                // Torpedo.Update removes them.
                torpedo.Position = new Vector3(top.X, -4, top.Z) + wingOffset;
                torpedo.InitialPosition = new Vector3(top.X, -4, top.Z) + wingOffset;
                torpedo.Owner = this;
                CurrentScene.AddEntity(torpedo);

                SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.RobotSub.TorpedoFire", ResourceManager.DefaultManager.GetAudio("misc-fire2.wav"), true, false);
                SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.RobotSub.TorpedoBubbles", ResourceManager.DefaultManager.GetAudio("bubbles-torpedo.wav"), true, false);

            }
            else
            {
                // Firing while not surfaced only plays a failure click.
                SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.RobotSub.TorpedoFireFail", ResourceManager.DefaultManager.GetAudio("click-fail.wav"), true, false);
            }
        }

        public override void Update(SceneInformation info)
        {
            // Once the ship is sinking or sunk, the dive motion freezes where it is, but
            // base.Update still runs.
            if (!sinking && !sunk)
            {
                if (subMerging)
                {
                    if (Position.Y > subDiveDepth)
                    {
                        // Dive depth is negative, so this descends at 19.5/4, about 4.9 units per
                        // second, taking about 3.3 seconds from -3.25.
                        Position = new Vector3(Position.X, Position.Y + info.FrameTime * subDiveDepth / 4f, Position.Z);
                    }
                    else
                    {
                        // The last step can overshoot the dive depth by up to one frame's
                        // movement.
                        subMerging = false;
                        subMerged = true;
                    }
                }
                else if (eMerging)
                {
                    subMerged = false;

                    if (Position.Y < -3.25f)
                    {
                        // Emerging climbs at 19.5/2, which is 9.75 units per second, twice the
                        // dive speed. The climb from -19.5 takes about 1.7 seconds, and the last
                        // step may end slightly above -3.25.
                        Position = new Vector3(Position.X, Position.Y - info.FrameTime * subDiveDepth / 2f, Position.Z);
                    }
                    else
                    {
                        eMerging = false;
                    }
                }
            }

            base.Update(info);
        }
    }
}
