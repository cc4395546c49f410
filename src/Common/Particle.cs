using Microsoft.DirectX;

namespace ShipHo.Common
{
	/// <summary>
	/// One particle of the ParticleEngine: where and when it started, how it moves and fades.
	/// </summary>
	public struct Particle
	{
		public Vector3 InitialPosition;
		public Vector3 InitialVelocity;
		public Vector3 Acceleration;
		public Vector3 Position;
		public float Lifetime;
		public double CreateTime;
		public float AlphaDegradeStart;
		public float Opacity;
		public float Size;
		public float Rotation;
		public float RotationSpeed;
		public string TextureName;
	}
}
