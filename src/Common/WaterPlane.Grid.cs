using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ShipHo.Common {
	public partial class WaterPlane {
		/// <summary>
		/// Builds a flat grid of xSegments by zSegments cells between the bounds, at the height of
		/// minBounds, facing up. The first texture set spans the grid once, the sea layers repeat
		/// eight times.
		/// </summary>
		public WaterPlane(Vector3 minBounds, Vector3 maxBounds, int xSegments, int zSegments) {
			random = new Random();

			vertices = new WaterVertex[(xSegments + 1) * (zSegments + 1)];
			for(int z = 0; z <= zSegments; z++) {
				for(int x = 0; x <= xSegments; x++) {
					float u = (float)x / xSegments;
					float v = (float)z / zSegments;

					WaterVertex vertex;
					vertex.Position = new Vector3(minBounds.X + u * (maxBounds.X - minBounds.X), minBounds.Y, minBounds.Z + v * (maxBounds.Z - minBounds.Z));
					vertex.Normal = new Vector3(0, 1, 0);
					vertex.Tu = u;
					vertex.Tv = v;
					vertex.Tu2 = vertex.Tu3 = u * 8;
					vertex.Tv2 = vertex.Tv3 = v * 8;
					vertices[z * (xSegments + 1) + x] = vertex;
				}
			}

			// Two clockwise triangles per cell, seen from above.
			indices = new short[xSegments * zSegments * 6];
			int i = 0;
			for(int z = 0; z < zSegments; z++) {
				for(int x = 0; x < xSegments; x++) {
					short corner = (short)(z * (xSegments + 1) + x);
					short above = (short)(corner + xSegments + 1);
					indices[i++] = corner;
					indices[i++] = above;
					indices[i++] = (short)(corner + 1);
					indices[i++] = (short)(corner + 1);
					indices[i++] = above;
					indices[i++] = (short)(above + 1);
				}
			}

			waterVertexElements = new VertexElement[] {
				new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
				new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
				new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
				new VertexElement(0, 32, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
				new VertexElement(0, 40, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 2),
				VertexElement.VertexDeclarationEnd
			};

			waterMaterial = new Material();
			waterMaterial.Diffuse = Color.White;
			waterMaterial.Ambient = Color.White;

			// The water surface mirrors what is above it.
			reflectPlane = Plane.FromPointNormal(new Vector3(0, minBounds.Y, 0), new Vector3(0, 1, 0));
			refWidth = 512;
			refHeight = 512;

			// Takes projected clip coordinates (x, y, w) to texture coordinates (u, v, w):
			// u = (x/w + 1) / 2 and v = (1 - y/w) / 2 once divided by w.
			remapMatrix = Matrix.Identity;
			remapMatrix.M11 = 0.5f;
			remapMatrix.M22 = -0.5f;
			remapMatrix.M33 = 0;
			remapMatrix.M41 = 0.5f;
			remapMatrix.M42 = 0.5f;
			remapMatrix.M43 = 1;

			seaImage = CreateSeaImage();
			wavePeriod = 10f;
		}

		/// <summary>
		/// A 512 by 512 sea: blue with scattered light wave crests.
		/// </summary>
		private Image CreateSeaImage() {
			Bitmap sea = new Bitmap(512, 512);
			using(Graphics g = Graphics.FromImage(sea)) {
				g.Clear(Color.FromArgb(40, 90, 140));
				using(Pen crest = new Pen(Color.FromArgb(120, 170, 210))) {
					for(int i = 0; i < 200; i++) {
						g.DrawArc(crest, Random * 512, Random * 512, 10 + Random * 30, 4 + Random * 6, 200, 140);
					}
				}
			}
			return sea;
		}
	}
}
