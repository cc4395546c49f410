using System;
using System.Drawing;

namespace ShipHo.Util
{
	public partial class Polygon
	{
		/// <summary>
		/// Method <c>CalculateBounds</c> sets the bounding rectangle to span all points.
		/// </summary>
		private void CalculateBounds()
		{
			int minX = int.MaxValue, minY = int.MaxValue;
			int maxX = int.MinValue, maxY = int.MinValue;

			for(int i = 0;i < npoints;i++)
			{
				minX = Math.Min(minX, xpoints[i]);
				maxX = Math.Max(maxX, xpoints[i]);
				minY = Math.Min(minY, ypoints[i]);
				maxY = Math.Max(maxY, ypoints[i]);
			}

			bounds = new Rectangle(minX, minY, maxX - minX, maxY - minY);
		}
	}
}
