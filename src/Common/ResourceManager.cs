using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Util;
using Microsoft.DirectX.AudioVideoPlayback;

namespace ShipHo.Common
{
	/// <summary>
	/// Callers are passed instances of this structure when they request meshes and other
	/// important information.
	/// </summary>
	public struct MeshDescription
	{
		/// <summary>
		/// Create a new description of a mesh.
		/// </summary>
		public MeshDescription(string meshName, string[] textureNames, Material[] meshMaterials, bool hasAlphaTextures, Vector3 meshCenter, float meshRadius, bool hasHitRegion, Polygon hitRegion)
		{
			// subsets follows the number of materials and is 0 when there are none.
			this.meshName = meshName;
			this.textureNames = textureNames;
			this.meshMaterials = meshMaterials;
			this.subsets = meshMaterials != null ? meshMaterials.Length : 0;
			this.hasAlphaTextures = hasAlphaTextures;
			this.meshCenter = meshCenter;
			this.meshRadius = meshRadius;
			this.hasHitRegion = hasHitRegion;
			this.hitRegion = hitRegion;
		}

		/// <summary>
		/// The name of the Mesh object that was described.
		/// </summary>
		public string meshName;

		/// <summary>
		/// The texture names related to this object.
		/// </summary>
		public string[] textureNames;

		/// <summary>
		/// Material for each subset of this mesh.
		/// </summary>
		public Material[] meshMaterials;

		/// <summary>
		/// The number of subsets in this object.
		/// </summary>
		public int subsets;

		/// <summary>
		/// Whether or not the lazy texture-loader discovered any alpha textures in its search.
		/// </summary>
		public bool hasAlphaTextures;

		/// <summary>
		/// Center of object in object space.
		/// </summary>
		public Vector3 meshCenter;

		/// <summary>
		/// Radius of the object in object space.
		/// </summary>
		public float meshRadius;

		/// <summary>
		/// Set if this resource was packaged with a .region file.
		/// </summary>
		public bool hasHitRegion;

		/// <summary>
		/// The alternative region to the mesh's polygon, if it basically exists.
		/// </summary>
		public Polygon hitRegion;

		/// <summary>
		/// Describes no mesh: no subsets, no radius and no hit region.
		/// </summary>
		public static readonly MeshDescription EmptyDescription = new MeshDescription(null, null, null, false, Vector3.Empty, 0f, false, null);
	}
	
	/// <summary>
	/// This class makes sure we don't burn tons of memory for large meshes and resources.
	/// </summary>
	public class ResourceManager
	{
		/// <summary>
		/// The device associated with our current resource pool
		/// </summary>
		private Device currentDevice;

		public bool ResourcesPreloaded
		{
			get
			{
				// Also true for an empty list; this must be checked before calling
				// PreloadNextResource.
				return currentPreloadIndex >= preloadList.Count;
			}
		}

		public int CurrentPreloadIndex
		{
			get
			{
				return currentPreloadIndex;
			}
		}

		public int ResourcesToPreload
		{
			get
			{
				return preloadList.Count;
			}
		}

		/// <summary>
		/// Our resource loading method.
		/// </summary>
		private ResourceLoader resourceLoader = new FileResourceLoader(ShipHo.RootPath + "Media\\");

		/// <summary>
		/// Set to repool the textures when a mesh description is fetched.
		/// </summary>
		private bool poolWhenFetchingDescription = true;

		/// <summary>
		/// Should we reload resources when we reset devices?
		/// </summary>
		private bool reloadResourcesAfterReset = true;
		
		/// <summary>
		/// Holds a mash of Mesh descriptions.
		/// </summary>
		private Hashtable descriptionPool = new Hashtable();

		/// <summary>
		/// Contains a hash table of mesh names -> Mesh objects.
		/// </summary>
		private Hashtable meshPool = new Hashtable();

		/// <summary>
		/// Contains a hash table of texture names -> texture objects.
		/// </summary>
		private Hashtable texturePool = new Hashtable();

		/// <summary>
		/// Container a hash table of audio names -> sound objects.
		/// </summary>
		private Hashtable audioPool = new Hashtable();

		/// <summary>
		/// The effect pool contains effects batched by how they're used in the engine.
		/// </summary>
		private EffectPool effectPool = new EffectPool();

		private ArrayList preloadList = new ArrayList();

		private int currentPreloadIndex = 0;

		/// <summary>
		/// Create a new instance of the manager.
		/// </summary>
		private ResourceManager()
		{
			// Each line is expected to read "type:name"; this runs when DefaultManager is first
			// accessed.
			preloadList = GetTextResourceLines("preload.stuff");

		}

		public void PrintResourceList()
		{
			foreach (string key in meshPool.Keys)
			{
			}
			
			foreach (string key in texturePool.Keys)
			{
			}
			
			foreach (string key in audioPool.Keys)
			{
			}
		}

		public void PreloadNextResource()
		{
			// Throws once the list is used up, so it is only called while ResourcesPreloaded is
			// false.
			string request = (string)preloadList[currentPreloadIndex];

			//the request format is type:resourcename
			int index = request.IndexOf(":");
			// A line without ':' makes IndexOf return -1, and Substring then throws. Unknown types
			// are skipped but still move the index forward.
			string reqType = request.Substring(0, index);
			string reqName = request.Substring(index+1);
		
			if (reqType == "mesh") GetMeshDescription(reqName);
			else if (reqType == "audio") GetAudio(reqName);
			else if (reqType == "texture") GetTexture(reqName); 

			currentPreloadIndex++;
		}
		
		/// <summary>
		/// A default global resource manager.
		/// </summary>
		public static ResourceManager DefaultManager
		{
			get
			{
				// Created lazily without a lock, so this is meant for a single thread.
				if (defaultManager == null)
				{
					defaultManager = new ResourceManager();
				}

				return defaultManager;
			}
		}

		/// <summary>
		/// Backs the default manager property.
		/// </summary>
		private static ResourceManager defaultManager = null;

		/// <summary>
		/// Test a format to see if it has an alpha channel.
		/// </summary>
		/// <param name="format">A format.</param>
		/// <returns>True if it's an alpha format (contains A).</returns>
		public static bool IsAlphaFormat(Format format)
		{
			// Only these two formats count as alpha; any other alpha format returns false.
			switch (format)
			{
				case Format.A8R8G8B8:
				case Format.A4R4G4B4:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Reset our local resources so they can be recreated on device reset.
		/// </summary>
		public void Reset(Device device)
		{
			currentDevice = device; //so we'd be able to delete a resource, if we so wish.

			//create a new effect pool
			effectPool = new EffectPool();

			//reload any meshes
			if (reloadResourcesAfterReset)
			{
				ExtendedMaterial[] mtrl;
				foreach (MeshDescription desc in descriptionPool.Values)
				{
					// Add throws if a mesh with the same name is already in the pool, so the pool
					// has to be emptied by Dispose before Reset.
					meshPool.Add(desc.meshName, LoadMesh(desc.meshName, out mtrl));

					//also load textures
					if (desc.textureNames != null)
					{
						foreach (string textureName in desc.textureNames)
						{
							if (textureName != null && !texturePool.ContainsKey(textureName))
							{
								// Reloaded as GetTexture loads them, with mip sublevels.
								GetTexture(textureName);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Release all of our local resources.
		/// </summary>
		public void Dispose()
		{
			foreach (Mesh mesh in meshPool.Values)
			{
				mesh.Dispose();
			}

			meshPool.Clear();

			foreach (Texture tex in texturePool.Values)
			{
				tex.Dispose();
			}

			texturePool.Clear();
			effectPool.Dispose();
		}

		/// <summary>
		/// Get information about a mesh.
		/// </summary>
		/// <param name="meshName">Name of the mesh being requested.</param>
		/// <returns>The description of this mesh.</returns>
		public MeshDescription GetMeshDescription(string meshName)
		{
			if (!descriptionPool.ContainsKey(meshName))
			{
				//get the mesh, load with nothing so it goes in the pool.
				MeshDescription description = LoadMeshDescription(meshName);
				// The description is cached for the life of the manager, and Reset rebuilds meshes
				// from these names.
				descriptionPool.Add(meshName, description);

				return description;
			}
			else
			{
				return (MeshDescription)descriptionPool[meshName];
			}
		}

		/// <summary>
		/// Just load stuff about the mesh, don't bother with re-looping over a resource that we
		/// may have already loaded into our resource manager.
		/// </summary>
		/// <param name="meshName"></param>
		/// <returns></returns>
		private MeshDescription LoadMeshDescription(string meshName)
		{
			//load the mesh
			ExtendedMaterial[] mtrl;
			// The mesh is loaded every time, even when it is already pooled; when it is not added
			// to the pool, this copy is only used for measuring and then released.
			Mesh mesh = LoadMesh(meshName, out mtrl);

			//needed this for now, could get rid of it with minor changes.
			if (poolWhenFetchingDescription && !meshPool.ContainsKey(meshName))
			{
				meshPool.Add(meshName, mesh);
			}

			//lock the vertex buffer
			GraphicsStream vertices = mesh.VertexBuffer.Lock(0, 0, 0);

			//calculate the center and radius of the mesh.
			Vector3 meshCenter;
			float meshRadius = Geometry.ComputeBoundingSphere(
				vertices,
				mesh.NumberVertices,
				mesh.VertexFormat,
				out meshCenter);

			mesh.VertexBuffer.Unlock();
			if (meshPool[meshName] != mesh)
				mesh.Dispose();

			//get information about texture names
			string[] textureNames = null;
			Material[] meshMaterials = null;
			bool hasAlphaTextures = false;

			if (mtrl != null && mtrl.Length > 0)
			{
				meshMaterials = new Material[mtrl.Length];
				textureNames = new string[mtrl.Length];

				for (int i = 0; i < mtrl.Length; i++)
				{
					meshMaterials[i] = mtrl[i].Material3D;

					//implied that texture filename is null or empty if it doesn't have one
					if (mtrl[i].TextureFilename != null && mtrl[i].TextureFilename != string.Empty)
					{
						//register the texture with the correct material
						textureNames[i] = mtrl[i].TextureFilename;

						//pool the texture, if we're supposed to...
						if (poolWhenFetchingDescription && !texturePool.ContainsKey(textureNames[i]))
						{
							texturePool.Add(mtrl[i].TextureFilename, LoadTexture(mtrl[i].TextureFilename));
						}

						// Alpha is detected for every pooled texture, loaded here or earlier.
						if (texturePool.ContainsKey(textureNames[i]) && IsAlphaFormat(((Texture)texturePool[textureNames[i]]).GetLevelDescription(0).Format))
						{
							hasAlphaTextures = true;
						}
					}
				}
			}

			// This needs a '.' in the name, and it cuts at the first dot, so "a.b.x" becomes
			// "a.region".
			string meshShortName = meshName.Substring(0, meshName.IndexOf("."));
			string regionName = meshShortName + ".region";
			bool hasHitRegion = ResourceExists(regionName);
			Polygon hitRegion = null;

			if (hasHitRegion)
			{
				hitRegion = PolygonLoader.FromReader(GetTextResource(regionName));
			}
			
			//return everything we got in a MeshDescription
			return new MeshDescription(
				meshName,
				textureNames,
				meshMaterials,
				hasAlphaTextures,
				meshCenter,
				meshRadius,
				hasHitRegion,
				hitRegion);
		}
		
		/// <summary>
		/// Get the mesh object, or load it if it hasn't been loaded yet.
		/// </summary>
		/// <param name="meshName">The name of the mesh to get.</param>
		/// <returns>A mesh that can currently be used by the graphics device.</returns>
		public Mesh GetMesh(string meshName)
		{
			// The first load wins; later calls return the same shared Mesh, so callers must not
			// dispose it.
			if (!meshPool.ContainsKey(meshName))
			{
				ExtendedMaterial[] mtrl;
				Mesh mesh = LoadMesh(meshName, out mtrl);

				meshPool.Add(meshName, mesh);

				return mesh;
			}
			else
			{
				return (Mesh)meshPool[meshName];
			}
		}

		/// <summary>
		/// Loads a mesh object from our list of default resource paths.
		/// </summary>
		/// <param name="meshName">The name of the mesh to load.</param>
		/// <param name="mtrl"></param>
		/// <returns></returns>
		private Mesh LoadMesh(string meshName, out ExtendedMaterial[] mtrl)
		{
			return resourceLoader.LoadMesh(currentDevice, meshName, out mtrl);
		}

		/// <summary>
		/// The long version of this method assumes we should generate mip sublevels.
		/// </summary>
		/// <param name="textureName">See long function.</param>
		/// <returns>See long function.</returns>
		public Texture GetTexture(string textureName)
		{
			return GetTexture(textureName, true);
		}

		/// <summary>
		/// Get the texture object, or load it if it hasn't been loaded yet.
		/// </summary>
		/// <param name="textureName">The name of the texture to get.</param>
		/// <returns>A texture that can be currently by the graphics device.</returns>
		public Texture GetTexture(string textureName, bool generateMipSublevels)
		{
			//the actual run-time system can deal w/no textures just fine.
			if (textureName == null)
			{
				// A null name gives a null texture, which SetTexture takes as "no texture".
				return null;
			}

			// The key is the exact name only, so the mip flag from the first request is the one
			// that sticks.
			if (!texturePool.ContainsKey(textureName))
			{
				//grab an imagesstuffies object
				Texture texture = LoadTexture(textureName);

				//mip maps...
				if (generateMipSublevels)
					texture.GenerateMipSubLevels();

				//register this texture in our pool
				texturePool.Add(textureName, texture);

				return texture;
			}
			else
			{
				return (Texture)texturePool[textureName];
			}
		}

		/// <summary>
		/// Actually load the texture, having done all of the checks we need in the wake of
		/// getting the texture.
		/// </summary>
		/// <param name="textureName">Sounds familiar.</param>
		/// <returns>The texture object.</returns>
		private Texture LoadTexture(string textureName)
		{
			return resourceLoader.LoadTexture(currentDevice, textureName);
		}

		/// <summary>
		/// Load an effect file.
		/// </summary>
		/// <param name="effectName">The name of our friggin' effect file thing.</param>
		/// <returns>The friggin' fx drum file.</returns>
		public Microsoft.DirectX.Direct3D.Effect LoadEffect(string effectName)
		{
			// Effects are not cached; every call loads a new Effect that shares the current pool.
			return resourceLoader.LoadEffect(currentDevice, effectName, effectPool);
		}

		/// <summary>
		/// Acquire an audio resource for playback.
		/// </summary>
		/// <param name="audioName">The name of the audio file.</param>
		/// <returns>The audio object of this resource.</returns>
		public Audio GetAudio(string audioName)
		{
			if (audioName == null)
			{
				return null;
			}

			if (!audioPool.ContainsKey(audioName))
			{
				//grab an imagesstuffies object
				Audio audio = LoadAudio(audioName);

				// Audio is not released in Dispose, and it survives device resets.
				audioPool.Add(audioName, audio);

				return audio;
			}
			else
			{
				return (Audio)audioPool[audioName];
			}
		}

		/// <summary>
		/// Actually load the audio resource from disk.
		/// </summary>
		/// <param name="audioName">The name of our audio rezzy.</param>
		/// <returns>Friggin' nice sound rezzy thingy.</returns>
		private Audio LoadAudio(string audioName)
		{
			return resourceLoader.LoadAudio(audioName);
		}
		
		/// <summary>
		/// Get a text resource from this manager.
		/// </summary>
		/// <param name="textName">The name of the text resource to get.</param>
		/// <returns>A stream reader pointing to the thing.</returns>
		public System.IO.StreamReader GetTextResource(string textName)
		{
			return resourceLoader.LoadTextResource(textName);
		}

		public ArrayList GetTextResourceLines(string textName)
		{
			return resourceLoader.LoadTextResourceLines(textName);
		}

		/// <summary>
		/// Return true or false based on existence.
		/// </summary>
		/// <param name="name">The name of the resource to check.</param>
		/// <returns>The given resource exists.</returns>
		public bool ResourceExists(string name)
		{
			return resourceLoader.ResourceExists(name);
		}
	}
}
