/*
 * Sets up the title backdrop in its constructor. It places three birds at one point heading off
 * diagonally, a pirate ship and submarine with random floating motion, an island with a palm, and
 * a floating mine. It then adds the birds, mine, island and palm to the scene.
 */
using Microsoft.DirectX;

namespace ShipHo.Common {
	public class TitleScene : Scene {
		private PirateShip shipEntity = new PirateShip();
		public RobotSub subEntity = new RobotSub();

		public MobileEntity birdEntity = new MobileEntity("bird.x");
		private MobileEntity birdEntity2 = new MobileEntity("bird.x");
		private MobileEntity birdEntity3 = new MobileEntity("bird.x");

		private Entity islandEntity = new Entity("island.x");
		private Entity palmEntity = new Entity("palm.x");

		private MobileEntity mineEntity = new MobileEntity("mine.x");

		public TitleScene() {
			// bird stuff
			birdEntity.Position = new Vector3(50, 50, 50);
			// The three birds start together at (50, 50, 50), and their heading vectors split them
			// into three diagonal directions.
			birdEntity.TargetDirection = new Vector3(0.5f, 0, 0.5f);
			
			birdEntity2.Position = new Vector3(50, 50, 50);
			birdEntity2.TargetDirection = new Vector3(0.5f, 0, -0.5f);
			
			birdEntity3.Position = new Vector3(50, 50, 50);
			birdEntity3.TargetDirection = new Vector3(-0.5f, 0, 0.5f);

			// All three birds share the single birdController instance.
			birdEntity.Controller = birdController;
			birdEntity2.Controller = birdController;
			birdEntity3.Controller = birdController;

			// pirate ship stuff
			shipEntity.Agility = new Vector3(2.5f, 2.5f, 2.5f);
			// The yaw is π/4 radians, 45 degrees.
			shipEntity.Orientation = new Vector3(0, 0.7853982f, 0);
			shipEntity.MaxSpeed = 100;
			shipEntity.SecondaryController = FloatController.RandomController;

			// sub stuff
			subEntity.Position = new Vector3(200, -3.25f, 100);
			subEntity.SecondaryController = FloatController.RandomController;
			subEntity.MaxSpeed = 200;

			// island/palm tree
			islandEntity.Position = new Vector3(-120, 0, -120);
			islandEntity.CanBeHit = true;

			// mine
			mineEntity.Position = new Vector3(100, 5, -100);
			mineEntity.Controller = FloatController.RandomController;
			mineEntity.ModelDirection = new Vector3(1, 0, 0);
			mineEntity.CanBeHit = true;

			// The palm sits 10 units in from the island's X and Z and 11 units up, so it stands on
			// the island.
			palmEntity.Position = new Vector3(-110, 11, -110);

			AddEntity(birdEntity);
			AddEntity(birdEntity2);
			AddEntity(birdEntity3);

			AddEntity(mineEntity);
			AddEntity(islandEntity);
			AddEntity(palmEntity);
		}
	}
}
