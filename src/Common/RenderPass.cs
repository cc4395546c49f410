namespace ShipHo.Common
{
	/// <summary>
	/// The pass a scene is rendered for.
	/// </summary>
	public enum RenderPass
	{
		Normal,
		Reflection
	}
}
