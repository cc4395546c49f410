using Microsoft.DirectX;

namespace ShipHo.Common
{
	public partial class GameCamera
	{
		/// <summary>
		/// Finds the eight corners of the view frustum in world space and its six planes (left,
		/// right, bottom, top, near, far) with their normals pointing inward, normalized so a
		/// plane equation gives the distance.
		/// </summary>
		private void UpdateViewFrustum()
		{
			Matrix m = this.viewMatrix * this.projectionMatrix;
			Matrix inverse = m;
			inverse.Invert();

			// Corners of the clip volume: x and y from -1 to 1, z from 0 (near) to 1 (far).
			int i = 0;
			for (int z = 0; z <= 1; z++)
				for (int y = -1; y <= 1; y += 2)
					for (int x = -1; x <= 1; x += 2)
					{
						Vector4 corner = Vector3.Transform(new Vector3(x, y, z), inverse);
						this.frustumPoints[i++] = new Vector3(corner.X / corner.W, corner.Y / corner.W, corner.Z / corner.W);
					}

			this.frustumPlanes[0] = FrustumPlane(m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41);
			this.frustumPlanes[1] = FrustumPlane(m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41);
			this.frustumPlanes[2] = FrustumPlane(m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42);
			this.frustumPlanes[3] = FrustumPlane(m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42);
			this.frustumPlanes[4] = FrustumPlane(m.M13, m.M23, m.M33, m.M43);
			this.frustumPlanes[5] = FrustumPlane(m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43);
		}

		private static Plane FrustumPlane(float a, float b, float c, float d)
		{
			float length = new Vector3(a, b, c).Length();
			Plane plane = new Plane();
			plane.A = a / length;
			plane.B = b / length;
			plane.C = c / length;
			plane.D = d / length;
			return plane;
		}
	}
}
