namespace ShipHo.Common
{
	public enum EntityListAction
	{
		Add,
		Remove
	}

	/// <summary>
	/// A change to a scene's entity list, queued until the scene's next Update.
	/// </summary>
	public struct EntityListAlteration
	{
		public EntityListAction Action;
		public Entity Entity;
	}
}
