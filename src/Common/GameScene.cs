/*
 * A scene subclass whose starting-location lookup puts every ship type at the world origin.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Gameplay;
using ShipHo.Util;

namespace ShipHo.Common
{
	/// <summary>
	/// Summary description for GameScene.
	/// </summary>
	public class GameScene : Scene
	{
		public GameScene()
		{
		}

		public Vector3 GetStartingLocation(ShipType shipType)
		{
			return new Vector3(0, 0, 0);
		}
	}
}
