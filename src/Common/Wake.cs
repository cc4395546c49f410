/*
 * Keeps a fixed-size array of wake parts behind an attached entity. Every wakeTimeout seconds it
 * shifts the parts back and creates a new one at slot 0. Each frame, every part grows and fades
 * along a sine curve. Render reuses the base Entity transform to draw each part in turn, with the
 * part's opacity fed through the texture factor alpha. It draws nothing while an attached ship is
 * sinking or sunk.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common {
	public partial class Wake : Entity, IUpdateable {
		private MobileEntity me;
		public MobileEntity AttachedEntity {
			get {
				return me;
			}

			set {
				me = value;
			}
		}

		Vector3 modelDirection;

		WakePart[] parts;
		int partCount = 0;
		public bool mirror = false;

		float partTimer = 0;
		float wakeTimeout;
		float maxOpacity;

		public void Update(SceneInformation info) {
			partTimer += info.FrameTime;

			if(partTimer > wakeTimeout) {
				partTimer = 0;
				// The shift copies older parts back one slot, dropping the last once the array is
				// full, then the new part goes in slot 0.
				if(partCount < parts.Length) {
					partCount++;
				}

				if(partCount > 1) {
					for(int i = partCount - 1; i > 0; i--) {
						parts[i] = parts[i - 1];
					}
				}
				CreatePart(info, 0);
			}

			for(int i = 0; i < partCount; i++) {
				// A part's opacity rises from 0 to 1 at half its life and falls back to 0 at
				// (Length-1)*wakeTimeout. For example, with 10 parts and a 0.1 s timeout it peaks
				// at 0.45 s and vanishes at 0.9 s. The clamp zeroes the negative sine after that.
				float opacity = (float)Math.Sin((info.ApplicationTime - parts[i].CreateTime) / ((parts.Length - 1) * wakeTimeout) * (float)Math.PI);
				if(opacity > 1) {
					opacity = 1;
				}

				if(opacity < 0) {
					opacity = 0;
				}

				opacity *= maxOpacity;
				parts[i].Opacity = opacity;

				// Parts widen by 2 units per second for as long as they stay in the array.
				parts[i].Size += info.FrameTime * 2f;
			}
		}

		protected Matrix GetRotationMatrix(Vector3 directionVector) {
			// Angle between the two directions via atan2 of difference and sum lengths, which
			// stays accurate near 0 and 180 degrees. Equal or opposite directions turn about the up
			// axis.
			float angle = 2 * (float)Math.Atan2(Vector3.Subtract(modelDirection, directionVector).Length(), Vector3.Add(modelDirection, directionVector).Length());
			Vector3 axis = Vector3.Cross(modelDirection, directionVector);
			if(axis.Length() == 0) {
				axis = new Vector3(0, 1, 0);
			}
			return Matrix.RotationAxis(axis, angle);
		}



		public override void Render(Device device, Cull cullMode) {
			// This flag is set before the sinking check, so it stays true even when the early
			// return draws nothing.
			base.ShouldBeRendered = true;

			if(AttachedEntity is Ship) {
				if(((Ship)AttachedEntity).Sinking || ((Ship)AttachedEntity).Sunk) {
					return;
				}
			}

			// Final alpha is the texture's alpha multiplied by the alpha of the texture factor set
			// per part below.
			device.TextureState[0].AlphaArgument1 = TextureArgument.TextureColor;
			device.TextureState[0].AlphaArgument2 = TextureArgument.TFactor;
			device.TextureState[0].AlphaOperation = TextureOperation.Modulate;

			for(int i = 0; i < partCount; i++) {
				WakePart part = parts[i];

				if(part.Initialized) {
					// Opacity goes into the top byte only, so 0.5 gives 127, and after the shift
					// 0x7F000000, with RGB left at zero.
					int colorValue = (int)(part.Opacity * 0xFF);
					colorValue = colorValue << 24;

					device.RenderState.TextureFactor = colorValue;

					Vector3 pos = part.Position;
					// Each slot sits 0.02 higher than the one before, so overlapping parts never
					// share a height.
					pos.Y = i / 50f;

					// Entity's own Position, RotationMatrix and Scale are overwritten for every
					// part, so one entity draws all of them. Their final values are those of the
					// last part drawn.
					Position = pos;

					RotationMatrix = part.RotationMatrix;
					Scale = new Vector3(part.Size, 1, part.Size);

					base.Render(device, cullMode);
				}
			}

			// Restores the default alpha operation so later draws are not modulated by the texture
			// factor.
			device.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
		}
	}
}
