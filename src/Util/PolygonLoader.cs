using System;
using System.Drawing;
using System.Globalization;
using System.IO;


namespace ShipHo.Util
{
	/// <summary>
	/// Class <c>PolygonLoader</c> converts 3DS Max files into Polygon classes.
	/// </summary>
	public class PolygonLoader
	{
		/// <summary>
		/// Method <c>FromReader</c> loads a polygon from a StreamReader.
		/// </summary>
		/// <param name="reader">The reader from which to read the polygon.</param>
		public static Polygon FromReader(StreamReader reader)
		{
			// Reads only the first shape line block and stops at its closing brace; without a
			// header the polygon returned is empty.
			string line;
			bool reading = false;
			Polygon p = new Polygon();
			while((line = reader.ReadLine()) != null)
			{
				line = line.Trim();

				if(reading)
				{
					if(line.Equals("}"))
					{
						reading = false;
						break;
					}

					try
					{
						// A line that fails to parse is skipped and the remaining points are kept.
						Point point = ParsePoint(line);
						p.AddPoint(point.X, point.Y);
					}
					catch(Exception ex)
					{
						//empty
					}
				}

				// Checked after the reading block, so the header itself is never parsed as a
				// point.
				if(line.Equals("*SHAPE_LINE 0 {"))
				{
					// Discards the line after the header so it is not read as a point.
					reader.ReadLine();
					reading = true;
				}
			}

			return p;
		}

		/// <summary>
		/// Method <c>ParsePoint</c> returns a point from a string line.
		/// </summary>
		/// <param name="line">The string line to parse.</param>
		/// <returns>A point.</returns>
		private static Point ParsePoint(string line)
		{
			// The third and fourth tab-separated fields become x and z, rounded to integers; fewer
			// fields throw.
			string[] parts = line.Split('\t');

			int x = (int)Math.Round(double.Parse(parts[2], CultureInfo.InvariantCulture));
			int z = (int)Math.Round(double.Parse(parts[3], CultureInfo.InvariantCulture));

			return new Point(x, z);
		}
	}
}
