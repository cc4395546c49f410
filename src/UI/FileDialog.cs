using Microsoft.DirectX.Direct3D;
using Microsoft.Samples.DirectX.UtilityToolkit;

namespace ShipHo.UI
{
	/// <summary>
	/// A modal dialog for picking a file; while visible it takes every message.
	/// </summary>
	public class FileDialog : Dialog
	{
		private bool visible = false;

		public bool Visible
		{
			get
			{
				return visible;
			}
		}

		public FileDialog(Framework framework) : base(framework)
		{
		}

		public void Reset()
		{
			RemoveAllControls();
			SetBackgroundColors(ColorValue.FromArgb(unchecked((int)0xAA000000)));
		}
	}
}
