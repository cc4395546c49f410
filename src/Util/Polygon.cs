using System;
using System.Drawing;

using Microsoft.DirectX;

namespace ShipHo.Util
{
	/// <summary>
	/// Class <c>Polygon</c> implements a multi-sided polygon shape.
	/// </summary>
	public partial class Polygon
	{
		/// <summary>
		/// Field <c>xpoints</c> contains all the x-coordinates of the points in this polygon.
		/// </summary>
		private int[] xpoints = new int[5];

		/// <summary>
		/// Field <c>ypoints</c> contains all the y-coordinates of the points in this polygon.
		/// </summary>
		private int[] ypoints = new int[5];

		/// <summary>
		/// Field <c>npoints</c> keeps track of how many points this polygon is defined by.
		/// </summary>
		private int npoints = 0;

		/// <summary>
		/// Field <c>bounds</c> keeps track of the preferred bounding rectangle of this polygon.
		/// </summary>
		private Rectangle bounds = Rectangle.Empty;

		/// <summary>
		/// Constructor <c>Polygon</c> initializes a new instance of the <c>Polygon</c> class.
		/// </summary>
		public Polygon()
		{
		}

		/// <summary>
		/// Constructor <c>Polygon</c> initializes a new instance of the <c>Polygon</c> class with a specified capacity.
		/// </summary>
		/// <param name="capacity">The initial capacity of this polygon.</param>
		public Polygon(int capacity)
		{
			xpoints = new int[capacity];
			ypoints = new int[capacity];
		}

		public void Scale(float xScale, float yScale)
		{
			for(int i = 0;i < npoints;i++)
			{
				xpoints[i] = (int)Math.Round(xpoints[i] * xScale);
				ypoints[i] = (int)Math.Round(ypoints[i] * yScale);
			}
			bounds = Rectangle.Empty;
		}

		/// <summary>
		/// Method <c>GetTranformed</c> returns a transformation of this polygon according to the given matrix.
		/// </summary>
		/// <param name="matrix">The matrix to use for transformation.</param>
		/// <returns>A transformed polygon.</returns>
		public Polygon GetTranformed(Matrix matrix)
		{
			Polygon newPolygon = new Polygon(npoints);

			TransformInTarget(matrix, newPolygon);

			return newPolygon;
		}

		/// <summary>
		/// Method <c>TransformInTarget</c> writes a transformation of this polygon according to the given matrix into the given target polygon.
		/// </summary>
		/// <param name="matrix">The matrix to use for transformation.</param>
		/// <param name="tp">The polygon that receives the transformed points.</param>
		public void TransformInTarget(Matrix matrix, Polygon tp)
		{
			// Clears the target's count and cached bounds so it can be reused; its arrays are kept
			// and grown by AddPoint as needed.
			tp.npoints = 0;
			tp.bounds = Rectangle.Empty;
			Vector3 v;
			Vector4 v2;
			for(int i = 0;i < npoints;i++)
			{
				// The polygon's y is the world Z with height 0, so the matrix acts on the
				// horizontal plane and the result is read back from X and Z.
				v = new Vector3(xpoints[i], 0, ypoints[i]);
				v2 = Vector3.Transform(v, matrix);
				tp.AddPoint ((int)Math.Round(v2.X), (int)Math.Round(v2.Z));
			}
		}

		/// <summary>
		/// Method <c>AddPoint</c> adds a new point to this polygon.
		/// </summary>
		/// <param name="x">The x-ordinate of the new point.</param>
		/// <param name="y">The y-ordinate of the new point.</param>
		public void AddPoint(int x, int y)
		{
			if(npoints == xpoints.Length)
			{
				// Doubles the capacity, e.g. 5, 10, 20; an empty one grows to 1.
				int[] newPoints = new int[Math.Max(npoints * 2, 1)];
				Array.Copy(xpoints, 0, newPoints, 0, xpoints.Length);
				xpoints = newPoints;

				newPoints = new int[Math.Max(npoints * 2, 1)];
				Array.Copy(ypoints, 0, newPoints, 0, ypoints.Length);
				ypoints = newPoints;
			}

			xpoints[npoints] = x;
			ypoints[npoints] = y;
			npoints++;

			// Empty means the bounds are not yet calculated; they are only kept up to date once
			// GetBounds has computed them.
			if(bounds != Rectangle.Empty)
			{
				UpdateBounds(x, y);
			}
		}

		public Rectangle GetBounds()
		{
			if(npoints == 0)
			{
				return Rectangle.Empty;
			}

			if(bounds == Rectangle.Empty)
			{
				CalculateBounds();
			}

			return bounds;
		}

		/// <summary>
		/// Grows the rectangle to include the point, e.g. bounds (0, 0, 10, 10) with point (-5, 20)
		/// become X = -5, Width = 15, Height = 20.
		/// </summary>
		private void UpdateBounds(int x, int y)
		{
			if(x < bounds.X)
			{
				bounds.Width = bounds.Width + (bounds.X - x);
				bounds.X = x;
			}
			else
			{
				bounds.Width	= Math.Max(bounds.Width, x - bounds.X);
			}

			if(y < bounds.Y)
			{
				bounds.Height = bounds.Height + (bounds.Y - y);
				bounds.Y = y;
			}
			else
			{
				bounds.Height = Math.Max(bounds.Height, y - bounds.Y);
			}
		}

		/// <summary>
		/// Tests only whether a vertex of this polygon lies inside p, so a.Intersects(b) and
		/// b.Intersects(a) can differ.
		/// </summary>
		public bool Intersects(Polygon p)
		{
			for(int i = 0;i < npoints;i++)
			{
				if(p.Contains(xpoints[i], ypoints[i]))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Uses plain 2D distance from each vertex; a vertex exactly at radius does not count.
		/// </summary>
		public bool IntersectsSphere(int x, int y, int radius)
		{
			double r;
			for(int i = 0;i < npoints;i++)
			{
				r = Math.Sqrt(Math.Pow(xpoints[i] - x, 2) + Math.Pow(ypoints[i] - y, 2));
				if(r < radius)
				{
					return true;
				}
			}

			return false;
		}

		public bool Contains(int x, int y) 
		{
			// Fewer than three points enclose no area; the bounding box check is a quick reject.
			if ((npoints <= 2) || !GetBounds().Contains(x, y)) 
			{
				return false;
			}

			// Even-odd rule: counts edges crossed by a ray from (x, y) toward +x; an odd count
			// means inside.
			int hits = 0;
			int lastx = xpoints[npoints - 1];
			int lasty = ypoints[npoints - 1];
			int curx, cury;
			int leftx;

			// Walk the edges of the polygon
			for (int i = 0; i < npoints; lastx = curx, lasty = cury, i++) 
			{
				curx = xpoints[i];
				cury = ypoints[i];

				if (cury == lasty)
				{
					// Horizontal edges are irrelevant
					continue;
				}

				// A point at or right of the edge's rightmost x cannot send a +x ray across it.
				if (curx < lastx) 
				{
					if (x >= lastx)
					{
						continue;
					}
					leftx = curx;
				} 
				else 
				{
					if (x >= curx)
					{
						continue;
					}
					leftx = lastx;
				}
				double test1, test2;
				if (cury < lasty) 
				{
					// Half-open range so a vertex shared by two edges is counted only once.
					if (y < cury || y >= lasty)
					{
						continue;
					}
					// Left of both endpoints, so the ray crosses this edge for certain.
					if (x < leftx) 
					{
						hits++;
						continue;
					}
					test1 = x - curx;
					test2 = y - cury;
				} 
				else 
				{
					if (y < lasty || y >= cury)
					{
						continue;
					}
					if (x < leftx) 
					{
						hits++;
						continue;
					}
					test1 = x - lastx;
					test2 = y - lasty;
				}

				// Compares the point's x offset with the edge's x offset at height y; test2 is a
				// double so the division is not truncated.
				if (test1 < (test2 / (lasty - cury) * (lastx - curx))) 
				{
					hits++;
				}
			}

			return ((hits & 1) != 0);
		}
	}
}
