/*
 * Serves as the base for drawable scene objects. It holds position, rotation and scale, and
 * resolves its mesh name to a mesh description through ResourceManager lazily, on the first Render
 * or Mesh access. WorldTransform composes scale, rotation and translation, and HitRegion maps the
 * model's hit polygon through that transform. Render applies the fog and lighting flags and draws
 * every subset, using two passes when the mesh has alpha textures. It always ends with fog and
 * lighting switched on.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Util;


namespace ShipHo.Common
{
    public class Entity
    {
		#region Utility
        // It's very inefficent to allocate hit region sized areas on loop, so I go this... 
        // hackish way... Lol, someone pointed this out to me on an earlier project, I don't rememer
        // who or what it was, but it stuck.
        private bool canBeHit = false;
        private Polygon transformedPolygon = new Polygon();
		#endregion // Utility

		#region Basics
        private Entity owner = null;
		private Scene currentScene = null;
        private bool lighting = true;
        private bool fogEnbled = false;
        private bool alphaBlending = false;
        private bool zBufferWrite = true;
        #endregion // Basics
        
        #region World Matrix
		private Vector3 position = Vector3.Empty;
        protected Matrix rotationMatrix = Matrix.Identity;
		protected Vector3 scale = new Vector3(1f, 1f, 1f);
        #endregion // World Matrix
        
        #region Model
        protected string meshName = null;
        /// <summary>
        /// Holds EmptyDescription until Initialize runs, so ModelRadius, ModelCenter and
        /// HasHitRegion report its values before the first Render or Mesh access.
        /// </summary>
        protected MeshDescription meshDescription = MeshDescription.EmptyDescription;
        #endregion // Model

        #region Render state
        /// <summary>
        /// Starts false, so Render returns early until something sets ShouldBeRendered.
        /// </summary>
        private bool shouldBeRendered = false;
        protected bool initialized = false;
        #endregion // Render state

        public Entity(string meshName)
        {
            this.meshName = meshName;
        }

        #region Properties

        #region Hit region
        public virtual bool CanBeHit
        {
          get { return this.canBeHit; }
          set { this.canBeHit = value; }
        }

        public bool HasHitRegion
        {
            get { return this.meshDescription.hasHitRegion; }
        }

        /// <summary>
        /// Transforms the model's hit polygon by the current WorldTransform into the single shared
        /// polygon and returns it. It returns null when the description has no hit region.
        /// </summary>
        public Polygon HitRegion
        {
            get
            {
                if (HasHitRegion)
                {
                    // Should're change 'transformedPolygon' into a new temporary value in the next call.
                    // It should be safe to cal it once per frame. Well, hopefully. I hate this hack!
                    this.meshDescription.hitRegion.TransformInTarget(this.WorldTransform, this.transformedPolygon);
                    return this.transformedPolygon;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion // Hit region

        public Entity Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }

        #region Rendering properties

    	public Scene CurrentScene
		{
			get { return this.currentScene; }
			set { this.currentScene = value; }
		}

        public bool Lighting
        {
        	get { return this.lighting; }
			set { this.lighting = value; }
        }

        public bool FogEnabled
        {
            get { return this.fogEnbled; }
            set { this.fogEnbled = value; }
        }

        public bool AlphaBlending
        {
            get { return this.alphaBlending; }
            set { this.alphaBlending = value; }
        }

        public bool ZBufferWrite
        {
            get { return this.zBufferWrite; }
            set { this.zBufferWrite = value; }
        }
        #endregion // Rendering properties

        #region World Matrix properties
		public Vector3 Position
		{
			set { this.position = value; }
			get { return this.position; }
		}

		/// <summary>
		/// This property can only be set. It replaces the whole rotation matrix, taking Y as yaw, X
		/// as pitch and Z as roll.
		/// </summary>
		public Vector3 Orientation
		{
			set 
			{ 
				this.rotationMatrix = Matrix.RotationYawPitchRoll(value.Y, value.X, value.Z); 
			}
		}

		public Matrix RotationMatrix
		{
			get { return this.rotationMatrix; }
			set { this.rotationMatrix = value; }
		}

        public Vector3 Scale
        {
            set { this.scale = value; }
            get { return this.scale; }
        }
        #endregion // World Matrix properties

        #region Model properties
        /// <summary>
        /// Triggers Initialize if needed, so the mesh description is resolved before the lookup.
        /// </summary>
        public Microsoft.DirectX.Direct3D.Mesh Mesh
        {
            get 
            {
                if (!this.initialized)
                {
                    this.Initialize();
                }
                return ResourceManager.DefaultManager.GetMesh(this.meshDescription.meshName); 
            }
        }

        public float ModelRadius
        {
            get { return this.meshDescription.meshRadius; }
        }

        public Vector3 ModelCenter
        {
            get { return this.meshDescription.meshCenter; }
        }
        #endregion // Model properties
        
        #region Render state properties
        public bool ShouldBeRendered
        {
            get { return this.shouldBeRendered; }
            set { this.shouldBeRendered = value; }
        }
        #endregion // Render state properties

        #endregion // Properties
        
        #region Methods
        #region Internal
        /// <summary>
        /// Replaces any AlphaBlending value set earlier with the mesh's own hasAlphaTextures flag.
        /// </summary>
        protected void Initialize()
        {
            this.meshDescription = ResourceManager.DefaultManager.GetMeshDescription(this.meshName);
            this.initialized = true;
            this.alphaBlending = this.meshDescription.hasAlphaTextures;
        }
        #endregion // Internal

        #region Public
        public virtual Matrix WorldTransform
        {
            get 
            { 
                // Because of DirectX row-vector order, the model is scaled, then rotated, then
                // moved to position.
                return Matrix.Scaling(this.Scale.X, this.Scale.Y, this.scale.Z) * this.RotationMatrix * Matrix.Translation(position); 
        }
        }

        public virtual void Render(Device device, Cull cullMode)
        {
            if (!this.initialized)
            {
                this.Initialize();
            }

            if (!this.shouldBeRendered)
            {
                return;
            }

            device.RenderState.FogEnable = this.FogEnabled;
            device.RenderState.Lighting = this.Lighting;

            Microsoft.DirectX.Direct3D.Mesh mesh = ResourceManager.DefaultManager.GetMesh(this.meshDescription.meshName);

            device.Transform.World = this.WorldTransform;

            // The first pass draws the back faces, by flipping the cull mode, blended and without
            // depth writes. The second pass draws the front faces with depth writes on, so blended
            // back surfaces show through. Both passes draw every subset.
            if (this.AlphaBlending)
            {
                // Render transparent parts...
                device.RenderState.CullMode = (cullMode == Cull.CounterClockwise) ? Cull.Clockwise : Cull.CounterClockwise;
                device.RenderState.ZBufferWriteEnable = false;
                device.RenderState.AlphaBlendEnable = true;

                for (int i = 0; i < this.meshDescription.subsets; i++)
                {
                    device.Material = this.meshDescription.meshMaterials[i];
                    device.SetTexture(0, ResourceManager.DefaultManager.GetTexture(this.meshDescription.textureNames[i]));
                    mesh.DrawSubset(i);
                }

                // ...then the solid parts
                device.RenderState.CullMode = cullMode;
                device.RenderState.ZBufferWriteEnable = true;

                for (int i = 0; i < this.meshDescription.subsets; i++)
                {
                    device.Material = this.meshDescription.meshMaterials[i];
                    
                    string textureName = this.meshDescription.textureNames[i];
                    // For a Ship with UseCustomTag on, every subset that has a texture name is
                    // drawn with the profile's tag file instead.
                    if (this is Ship && this.meshDescription.textureNames[i] != null && Gameplay.Profile.UseCustomTag)
                    {
                        textureName = Gameplay.Profile.CurrentProfile.TagFile;
                    }

                    device.SetTexture(0, ResourceManager.DefaultManager.GetTexture(textureName));
                    mesh.DrawSubset(i);
                }

                // Only blending is turned off here. The ZBufferWrite property is not consulted
                // anywhere in this method.
                device.RenderState.AlphaBlendEnable = false;
            }
            else
            {
                device.RenderState.CullMode = cullMode;

                for (int i = 0; i < this.meshDescription.subsets; i++)
                {
                    device.Material = this.meshDescription.meshMaterials[i];

                    string textureName = this.meshDescription.textureNames[i];
                    if (this is Ship && this.meshDescription.textureNames[i] != null && Gameplay.Profile.UseCustomTag)
                    {
                        textureName = Gameplay.Profile.CurrentProfile.TagFile;
                    }

                    device.SetTexture(0, ResourceManager.DefaultManager.GetTexture(textureName));
                    mesh.DrawSubset(i);
                }
            }

            // Fog and lighting are forced on regardless of what they were before the call.
            device.RenderState.FogEnable = true;
            device.RenderState.Lighting = true;
        }
        #endregion // Public
        #endregion // Methods
    }
}
