/*
 * Resolves resource names against a folder path and loads meshes, audio, textures, effects and
 * text from disk through the DirectX and System.IO file loaders. Each loader builds its path by
 * plain string concatenation of ResourceFolder and the name. Effect loading and line loading turn
 * failures into null or an empty list; the other loaders let exceptions reach the caller.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Collections;
using System.IO;
using Microsoft.VisualC;
using Microsoft.DirectX.AudioVideoPlayback;

namespace ShipHo.Common {
	public class FileResourceLoader : ResourceLoader {
		/// <summary>
		/// No separator is inserted, so the folder needs its own trailing one: "media/" + "sub.x"
		/// gives "media/sub.x", but "media" + "sub.x" gives "mediasub.x".
		/// </summary>
		public string ResourceFolder {
			get {
				return resourceFolder;
			}
			set {
				resourceFolder = value;
			}
		}

		private string resourceFolder = "";

		public FileResourceLoader(string resourceFolder) {
			ResourceFolder = resourceFolder;
		}

		#region ResourceLoader Members

		public Mesh LoadMesh(Device device, string meshName, out ExtendedMaterial[] mtrl) {
			// MeshFlags.Managed puts the mesh in the managed pool, so it survives a device reset.
			return Mesh.FromFile(ResourceFolder + meshName, MeshFlags.Managed, device, out mtrl);
		}

		public Audio LoadAudio(string audioName) {
			// Passing false loads the clip without starting playback.
			return Audio.FromFile(ResourceFolder + audioName, false);
		}

		public Texture LoadTexture(Device device, string textureName) {
			return TextureLoader.FromFile(device, ResourceFolder + textureName);
		}

		public Effect LoadEffect(Device device, string effectName, EffectPool effectPool) {
			string errors = string.Empty;

			try {
				// Any compile or file error is caught and returns null, and the error text in
				// errors is dropped, so callers must test for null.
				return Effect.FromFile(device, ResourceFolder + effectName, new Macro[0], null, "", ShaderFlags.None, effectPool, out errors);
			} catch(Exception) {
				return null;
			}
		}

		public StreamReader LoadTextResource(string textName) {
			return File.OpenText(ResourceFolder + textName);
		}

		/// <summary>
		/// A missing file or read error yields an empty list, which looks the same as an empty
		/// file.
		/// </summary>
		public ArrayList LoadTextResourceLines(string textName) {
			try {
				ArrayList al = new ArrayList();

				StreamReader sr = LoadTextResource(textName);

				string line;

				while((line = sr.ReadLine()) != null) {
					al.Add(line);
				}

				sr.Close();

				return al;
			} catch {
				return new ArrayList();
			}
		}

		public bool ResourceExists(string name) {
			return File.Exists(ResourceFolder + name);
		}

		#endregion
	}
}
