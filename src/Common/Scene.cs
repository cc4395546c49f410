/*
 * Holds the scene's entities and runs their per-frame update and rendering. Additions and removals
 * are queued and applied only at the start of Update, so entities may add or remove others while
 * the list is being enumerated. Each Update centers the sky, water and bird area on the camera
 * target, updates every updateable entity and marks which ones lie in the view frustum. Rendering
 * draws opaque entities first, then the water unless this is the reflection pass, then
 * alpha-blended entities, with culling reversed for reflections.
 */
using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ShipHo.Gameplay;
using ShipHo.Util;

namespace ShipHo.Common
{
	/// <summary>
	/// Summary description for Scene.
	/// </summary>
	public class Scene : IUpdateable
	{
		private System.Collections.ArrayList entityList = new ArrayList();
		/// <summary>
		/// Queued adds and removes, applied in order and then cleared at the next Update.
		/// </summary>
		private System.Collections.ArrayList entityListAlterations = new ArrayList();
		private WaterPlane waterPlane = new WaterPlane();
		private Entity skyEntity = new Entity("sky.x");
		private bool hasBeenReset = false;
		/// <summary>
		/// Info from the most recent Update; the LocalPlayerShip setter takes the explosion time
		/// from it.
		/// </summary>
		private SceneInformation lastInfo;
		protected RandomBoundedController birdController = new RandomBoundedController();
		
		private Ship localPlayerShip = null;

		public System.Collections.ArrayList Entities
		{
			get	{	return entityList;	}
		}
		public bool HasBeenReset
		{
			get	{	return hasBeenReset;	}
		}
		public SceneInformation LastFrameInfo
		{
			get	{	return this.lastInfo;	}
		}
		public Ship LocalPlayerShip
		{
			get	{	return this.localPlayerShip;	}
			// Replacing a ship plays a hit sound, puts an explosion at the old ship's position and
			// sinks it, but does not remove it from the list; the new ship and its effects are
			// queued.
			set	
			{
				if (this.localPlayerShip != null)
				{
					SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Common.Ship.Hit", ResourceManager.DefaultManager.GetAudio("misc-hit.wav"), true, false);
					ParticleEngine.DefaultEngine.AddExplosion(this.localPlayerShip.Position, this.lastInfo.ApplicationTime, 2.0f);
					this.localPlayerShip.Sink();
				}
				this.AddShip(value);
				this.localPlayerShip = value;
			}
		}
		

		public Scene()
		{
			// The sky is drawn without fog or lighting and turned three eighths of a turn about
			// the up axis.
			this.skyEntity.Orientation = new Vector3(0, (float)(3 * Math.PI / 4), 0);
			this.skyEntity.FogEnabled = false;
			this.skyEntity.Lighting = false;
			// Queued like any other entity, so it appears in Entities only after the first Update.
			this.AddEntity(this.skyEntity);
		}

		/// <summary>
		/// Each ship gets a wake and a bow spray that reference it.
		/// </summary>
		private void AddShipEffects(Ship ship)
		{
			Wake w = new Wake();
			w.AttachedEntity = ship;
			this.AddEntity(w);

			Bowspray b = new Bowspray();
			b.AttachedShip = ship;
			this.AddEntity(b);
		}
		private void RemoveShipEffects(Ship ship)
		{
			// Enumerating entityList here works because RemoveEntity only queues; the removals
			// take effect at the next Update.
			foreach (Entity en in this.entityList)
			{
				if (en is Wake && ((Wake)en).AttachedEntity == ship)
					this.RemoveEntity(en);

				if (en is Bowspray && ((Bowspray)en).AttachedShip == ship)
					this.RemoveEntity(en);
			}
		}

		public void AddShip(Ship ship)
		{
			this.AddEntity(ship);
			this.AddShipEffects(ship);
		}
		public void RemoveShip(Ship ship)
		{
			this.RemoveEntity(ship);
			this.RemoveShipEffects(ship);
		}

		public void AddEntity(Entity entity)
		{
			EntityListAlteration a;
			a.Action = EntityListAction.Add;
			a.Entity = entity;
			this.entityListAlterations.Add(a);
		}
		public void RemoveEntity(Entity entity)
		{
			EntityListAlteration a;
			a.Action = EntityListAction.Remove;
			a.Entity = entity;
			this.entityListAlterations.Add(a);
		}
		public void TrackEntity(Entity entity)
		{
			
		}

		public void Update(SceneInformation info)
		{
			this.lastInfo = info;
			// Applying the queue first lets entities added since the last frame take part in this
			// one.
			this.HandleEntityListAlterations();
			this.waterPlane.Update(info);
			// Y stays at 0, so the sky and water follow the camera only horizontally.
			this.skyEntity.Position = new Vector3(info.Camera.Target.X, 0, info.Camera.Target.Z);
			this.waterPlane.Position = new Vector3(info.Camera.Target.X, 0, info.Camera.Target.Z);
			this.birdController.Center = new Vector3(info.Camera.Target.X, 110, info.Camera.Target.Z);
			
			foreach (Entity en in this.entityList)
			{
				IUpdateable u = en as IUpdateable;
				if (u != null)
				{
					u.Update(info);
				}
				// Visibility is recomputed for every entity, updateable or not.
				en.ShouldBeRendered = info.Camera.EntityInFrustum(en);
			}

			ParticleEngine.DefaultEngine.Update(info);
		}

		#region Private functions.

		/// <summary>
		/// Changes apply in queue order, so adding and then removing the same entity leaves it out.
		/// Removing an absent entity does nothing, and adding one twice lists it twice.
		/// </summary>
		private void HandleEntityListAlterations()
		{
			for (int i = 0; i < this.entityListAlterations.Count; i++)
			{
				EntityListAlteration a = (EntityListAlteration) this.entityListAlterations[i];
				switch ( a.Action )
				{
					case EntityListAction.Add:
						this.entityList.Add(a.Entity);
						// CurrentScene keeps its previous value until the queue is applied here.
						a.Entity.CurrentScene = this;
						break;
					case EntityListAction.Remove:
						this.entityList.Remove(a.Entity);
						a.Entity.CurrentScene = null;
						break;
				}
			}
			this.entityListAlterations.Clear();
		}
		
		#endregion
		#region Scene sub-ordinates.

		public void Reset(Device device)
		{
			this.waterPlane.Reset(device);
			this.hasBeenReset = true;
		}
		public void Dispose()
		{
			this.waterPlane.Dispose();
		}
		public void Prepare(Device device)
		{
			// Exceptions from the sea-layer and reflection passes are swallowed so the frame goes
			// on.
			try
			{
				this.waterPlane.BlitSeaLayers(device);
				this.waterPlane.RenderReflection(device, this);
			}
			catch (Exception) {}
		}
		public void Render(Device device)
		{
			RenderOptions options = new RenderOptions(RenderPass.Normal);
			this.RenderScene(device, options);
			ParticleEngine.DefaultEngine.Render(device);
		}
		#endregion
		#region Rendering functions.
		internal void RenderScene(Device device, RenderOptions options)
		{
			// Reflection renders flip the winding order, so culling is reversed for that pass.
			Cull mode = options.RenderPass == RenderPass.Reflection ? Cull.Clockwise : Cull.CounterClockwise;
			ArrayList alphaEntities = new ArrayList();
			foreach (Entity e in this.entityList)
			{
				if (e.AlphaBlending)
				{
					// Wakes go to the end of the alpha list and other alpha entities to its front,
					// so wakes draw last and the others draw in reverse list order.
					if (e is Wake)
					{
						alphaEntities.Add(e);
					}
					else
					{
						alphaEntities.Insert(0, e);
					}
				}
				else
				{
					e.Render(device, mode);
				}
			}
			if (options.RenderPass != RenderPass.Reflection)
				this.waterPlane.Render(device);
			foreach (Entity e in alphaEntities)
			{
				e.Render(device, mode);	
			}
		}
		#endregion
	}
}
