/*
 * Renders a water surface mesh that blends a projective reflection with two scrolling sea layers.
 * Reset creates the mesh and default-pool textures, and Dispose releases them. Each frame, Update
 * stores the camera and advances the wave timer. RenderReflection then draws the scene mirrored
 * into the reflection target and sets reflectViewMatrix. BlitSeaLayers copies wrapped, shifted
 * strips of the sea image into the two layers. Render reads all of these: it needs a camera from
 * Update and a reflection matrix from RenderReflection. Both reflection paths check the same
 * configuration key.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using ShipHo.Util;

namespace ShipHo.Common {
	public struct WaterVertex {
		public Vector3 Position;
		public Vector3 Normal;
		public float Tu;
		public float Tv;
		public float Tu2;
		public float Tv2;
		public float Tu3;
		public float Tv3;

		/// <summary>
		/// The flags match the struct layout: a position, a normal, and three 2D texture coordinate
		/// pairs.
		/// </summary>
		public static VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture3;
	}

	public partial class WaterPlane : IUpdateable {
		private VertexElement[] waterVertexElements;
		private WaterVertex[] vertices;
		private short[] indices;

		private Mesh waterMesh;
		private GameCamera camera;

		private Material waterMaterial;

		private Matrix reflectViewMatrix;
		private Matrix remapMatrix;

		private Plane reflectPlane;
		private int refWidth;
		private int refHeight;

		private RenderToSurface rts;
		private Texture reflectionTexture;
		private Texture noReflectionTexture;

		private Image seaImage;
		private Texture seaTexture;

		private Texture seaLayer1;
		private Texture seaLayer2;

		private float waveTimer;
		private float wavePeriod;

		private Random random;

		private float Random {
			get {
				return (float)random.NextDouble();
			}
		}

		private Vector3 position;

		public Vector3 Position {
			get {
				return position;
			}
			set {
				position = value;
			}
		}

		public WaterPlane()
			: this(new Vector3(-5000, 0, -5000), new Vector3(5000, 0, 5000), 15, 15) { }

		public WaterPlane(Vector3 minBounds, Vector3 maxBounds)
			: this(minBounds, maxBounds, 15, 15) { }

		public void Reset(Device device) {
			// The face count is the index count divided by 3, treating the indices as a triangle
			// list.
			waterMesh = new Mesh(indices.Length / 3, vertices.Length, MeshFlags.Managed, waterVertexElements, device);

			using(VertexBuffer vb = waterMesh.VertexBuffer) {
				GraphicsStream gs = vb.Lock(0, 0, 0);
				gs.Write(vertices);
				waterMesh.VertexBuffer.Unlock();
			}

			using(IndexBuffer ib = waterMesh.IndexBuffer) {
				ib.SetData(indices, 0, 0);
			}

			// Pool.Default resources are lost when the device resets, which is why Dispose
			// releases them and Reset rebuilds them.
			reflectionTexture = new Texture(device, refWidth, refHeight, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);

			rts = new RenderToSurface(device, refWidth, refHeight, Format.X8R8G8B8, true, DepthFormat.D24X8);

			seaTexture = new Texture(device, (Bitmap)seaImage, Usage.Dynamic, Pool.Default);
			// Both layers are 512 by 512 to match the fixed 512 rectangles used in BlitSeaLayers.
			seaLayer1 = new Texture(device, 512, 512, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
			seaLayer2 = new Texture(device, 512, 512, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);

			// This texture comes from the resource manager and is not released by Dispose.
			noReflectionTexture = ResourceManager.DefaultManager.GetTexture("skyblue.png");
		}

		public void Dispose() {
			if(waterMesh != null) {
				waterMesh.Dispose();
				waterMesh = null;
			}

			if(rts != null) {
				rts.Dispose();
				rts = null;
			}

			if(reflectionTexture != null) {
				reflectionTexture.Dispose();
				reflectionTexture = null;
			}

			if(seaTexture != null) {
				seaTexture.Dispose();
				seaTexture = null;
			}

			if(seaLayer1 != null) {
				seaLayer1.Dispose();
				seaLayer1 = null;
			}

			if(seaLayer2 != null) {
				seaLayer2.Dispose();
				seaLayer2 = null;
			}
		}

		public void Render(Device device) {
			// Stage 0 generates texture coordinates from camera-space positions and divides by the
			// third component, so the reflection is sampled in screen projection.
			device.TextureState[0].TextureCoordinateIndex = (int)TextureCoordinateIndex.CameraSpacePosition;
			device.TextureState[0].TextureTransform = TextureTransform.Count3 | TextureTransform.Projected;

			Matrix invertedView = camera.ViewMatrix;
			invertedView.Invert();

			// Camera space goes back to world space through the inverted view, then through the
			// mirrored view and the projection, and finally through remapMatrix into texture
			// space.
			device.Transform.Texture0 = invertedView * reflectViewMatrix * camera.ProjectionMatrix * remapMatrix;
			device.Transform.World = Matrix.Identity;

			device.TextureState[1].ColorArgument1 = TextureArgument.Current;
			device.TextureState[1].ColorArgument2 = TextureArgument.TextureColor;
			// Modulate2X multiplies the reflection by sea layer 1 and doubles the result, so
			// mid-grey sea pixels leave the reflection unchanged.
			device.TextureState[1].ColorOperation = TextureOperation.Modulate2X;

			device.TextureState[2].ColorArgument1 = TextureArgument.Current;
			device.TextureState[2].ColorArgument2 = TextureArgument.TextureColor;
			device.TextureState[2].ColorOperation = TextureOperation.Modulate;

			// This replaces the identity world matrix set above and moves the mesh by Position.
			device.Transform.World = Matrix.Translation(position);

			device.Material = waterMaterial;

			if(Configuration.Current.GetBool("ShipHo.Common.WaterPlane.RenderReflection", true)) {
				device.SetTexture(0, reflectionTexture);
			} else {
				device.SetTexture(0, noReflectionTexture);
			}

			device.SetTexture(1, seaLayer1);
			device.SetTexture(2, seaLayer2);

			waterMesh.DrawSubset(0);
			// Texture transforms, coordinate generation and bound textures are all reset so later
			// draws are not projected or tinted.
			device.Transform.Texture0 = Matrix.Identity;

			device.TextureState[0].TextureCoordinateIndex = 0;
			device.TextureState[0].TextureTransform = TextureTransform.Disable;

			device.SetTexture(0, null);
			device.SetTexture(1, null);
			device.SetTexture(2, null);
		}

		public void RenderReflection(Device device, Scene scene) {
			if(Configuration.Current.GetBool("ShipHo.Common.WaterPlane.RenderReflection", true)) {

				using(Surface refSurface = reflectionTexture.GetSurfaceLevel(0)) {
					Viewport vp = new Viewport();
					vp.Width = refWidth;
					vp.Height = refHeight;
					// MinZ stays at its default of 0, giving the full depth range.
					vp.MaxZ = 1;

					rts.BeginScene(refSurface, vp);

					device.Clear(ClearFlags.ZBuffer | ClearFlags.Target, 0xEFEFFF, 1.0f, 0);

					reflectViewMatrix = Matrix.Identity;
					// Mirroring the world across reflectPlane and then applying the camera view
					// renders the scene as seen from below the water.
					reflectViewMatrix.Reflect(reflectPlane);

					reflectViewMatrix *= camera.ViewMatrix;

					device.ClipPlanes[0].Enabled = true;
					// The clip plane cuts away geometry on one side of the water plane during the
					// mirrored pass.
					device.ClipPlanes[0].Plane = reflectPlane;
					device.RenderState.Clipping = true;

					RenderOptions options = new RenderOptions(RenderPass.Reflection);

					device.Transform.View = reflectViewMatrix;
					device.Transform.Projection = camera.ProjectionMatrix;

					scene.RenderScene(device, options);

					device.RenderState.Clipping = false;
					device.ClipPlanes[0].Enabled = false;
					// Clipping is switched off again and culling is set to counter-clockwise
					// before the main pass resumes.
					device.RenderState.CullMode = Cull.CounterClockwise;

					rts.EndScene(Filter.None);
				}
			}
		}

		public void Update(SceneInformation info) {
			camera = info.Camera;

			waveTimer += info.FrameTime;

			if(waveTimer > wavePeriod) {
				// Subtracting the period keeps the leftover time, so the scroll phase carries over
				// smoothly instead of snapping to zero.
				waveTimer -= wavePeriod;
			}
		}

		public void BlitSeaLayers(Device device) {
			using(Surface layer1Surface = seaLayer1.GetSurfaceLevel(0)) {
				using(Surface image1Surface = seaTexture.GetSurfaceLevel(0)) {
					try {
						// At half the period, yDifference is 256. Rows 256 to 511 of the sea image
						// go to the top of the layer and rows 0 to 255 to the bottom, giving a
						// wrapped vertical scroll. At 0, the layer keeps its previous content.
						int yDifference = (int)(waveTimer / wavePeriod * 512f);
						if(yDifference > 0) {
							Rectangle sourceRect = new Rectangle(0, yDifference, 512, 512 - yDifference);
							Rectangle destRect = new Rectangle(0, 0, 512, 512 - yDifference);
							device.StretchRectangle(image1Surface, sourceRect, layer1Surface, destRect, TextureFilter.None);

							Rectangle sourceRect2 = new Rectangle(0, 0, 512, yDifference);
							Rectangle destRect2 = new Rectangle(0, 512 - yDifference, 512, yDifference);
							device.StretchRectangle(image1Surface, sourceRect2, layer1Surface, destRect2, TextureFilter.None);
						}
					} catch(Exception) { }
				}
			}

			using(Surface layer2Surface = seaLayer2.GetSurfaceLevel(0)) {
				using(Surface image1Surface = seaTexture.GetSurfaceLevel(0)) {
					try {
						// This is the same wrap as above along X: columns from xDifference onward
						// move left, and the first xDifference columns fill the right edge.
						int xDifference = (int)(waveTimer / wavePeriod * 512f);
						if(xDifference > 0) {
							Rectangle sourceRect = new Rectangle(xDifference, 0, 512 - xDifference, 512);
							Rectangle destRect = new Rectangle(0, 0, 512 - xDifference, 512);
							device.StretchRectangle(image1Surface, sourceRect, layer2Surface, destRect, TextureFilter.None);

							Rectangle sourceRect2 = new Rectangle(0, 0, xDifference, 512);
							Rectangle destRect2 = new Rectangle(512 - xDifference, 0, xDifference, 512);
							device.StretchRectangle(image1Surface, sourceRect2, layer2Surface, destRect2, TextureFilter.None);
						}
					} catch(Exception) { }
				}
			}
		}
	}
}
