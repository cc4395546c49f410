using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX.AudioVideoPlayback;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common
{
	/// <summary>
	/// Anything that changes from frame to frame.
	/// </summary>
	public interface IUpdateable
	{
		void Update(SceneInformation info);
	}

	/// <summary>
	/// Steers a mobile entity: players, network players, AI and effects.
	/// </summary>
	public interface IController
	{
		void Control(MobileEntity me, SceneInformation info);
	}

	/// <summary>
	/// Lets a controller change the mouse cursor.
	/// </summary>
	public interface ICursorCallback
	{
		void SetCursor(Cursor cursor);
	}

	/// <summary>
	/// Loads the game's resources by name.
	/// </summary>
	public interface ResourceLoader
	{
		Mesh LoadMesh(Device device, string meshName, out ExtendedMaterial[] mtrl);
		Audio LoadAudio(string audioName);
		Texture LoadTexture(Device device, string textureName);
		Effect LoadEffect(Device device, string effectName, EffectPool effectPool);
		StreamReader LoadTextResource(string textName);
		ArrayList LoadTextResourceLines(string textName);
		bool ResourceExists(string name);
	}
}
