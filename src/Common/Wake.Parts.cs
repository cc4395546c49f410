using Microsoft.DirectX;

namespace ShipHo.Common {
	/// <summary>
	/// One patch of foam left behind the attached entity.
	/// </summary>
	public struct WakePart {
		public bool Initialized;
		public double CreateTime;
		public Vector3 Position;
		public Matrix RotationMatrix;
		public float Size;
		public float Opacity;
	}

	public partial class Wake {
		/// <summary>
		/// Ten parts, a new one every tenth of a second.
		/// </summary>
		public Wake()
			: base("wake.x") {
			parts = new WakePart[10];
			wakeTimeout = 0.1f;
			maxOpacity = 0.6f;
			modelDirection = new Vector3(1, 0, 0);
		}

		/// <summary>
		/// Puts a new part at the attached entity's position and heading into the given slot.
		/// </summary>
		protected void CreatePart(SceneInformation info, int index) {
			WakePart part;
			part.Initialized = true;
			part.CreateTime = info.ApplicationTime;
			part.Position = me.Position;
			part.RotationMatrix = GetRotationMatrix(me.CurrentDirection);
			part.Size = 1;
			part.Opacity = 0;
			parts[index] = part;
		}
	}
}
