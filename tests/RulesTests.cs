using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.DirectX;
using ShipHo.Common;
using ShipHo.Gameplay;
using ShipHo.Util;
using Xunit;

namespace ShipHo.Tests
{
    public class RulesTests
    {
        public RulesTests()
        {
            GameHarness.Isolate();
        }

        private static Polygon Region(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            using (StreamReader reader = new StreamReader(file))
                return PolygonLoader.FromReader(reader);
        }

        private const string Square = "*GEOMOBJECT {\n*SHAPE_LINE 0 {\n\t*SHAPE_VERTEXCOUNT 4\n\t*SHAPE_VERTEX_KNOT\t0\t-10.0\t-10.4\t0.0\n\t*SHAPE_VERTEX_KNOT\t1\t10.0\t-10.0\t0.0\n\tbroken line\n\t*SHAPE_VERTEX_KNOT\t2\t10.0\t10.0\t0.0\n\t*SHAPE_VERTEX_KNOT\t3\t-10.0\t10.0\t0.0\n}\n*SHAPE_VERTEX_KNOT\t4\t99\t99\t0\n";

        // A region file gives a polygon of its first shape's points; the bounds span them and
        // Contains follows the even-odd rule.
        [Fact]
        public void PolygonLoaderReadsTheFirstShape()
        {
            Polygon p = Region(Square);
            Assert.Equal(new System.Drawing.Rectangle(-10, -10, 20, 20), p.GetBounds());
            Assert.True(p.Contains(0, 0));
            Assert.True(p.Contains(-10, 5));
            Assert.False(p.Contains(10, 5));
            Assert.False(p.Contains(0, 11));
            Assert.False(Region("no shape here\n").Contains(0, 0));
        }

        // Polygons intersect when a vertex of one lies in the other; IntersectsSphere needs a vertex
        // within the radius; a transformed polygon moves with its matrix, a scaled one keeps its
        // bounds up to date, and the copy of an empty one takes points.
        [Fact]
        public void PolygonsIntersectByTheirVertices()
        {
            Polygon square = Region(Square);
            Polygon moved = square.GetTranformed(Matrix.Translation(15, 0, 15));
            Assert.Equal(new System.Drawing.Rectangle(5, 5, 20, 20), moved.GetBounds());
            Assert.True(moved.Intersects(square));
            Assert.False(square.GetTranformed(Matrix.Translation(30, 0, 0)).Intersects(square));
            Assert.True(square.IntersectsSphere(12, 12, 3));
            Assert.False(square.IntersectsSphere(0, 0, 14));

            Assert.False(square.Contains(15, 15));
            square.Scale(2, 2);
            Assert.True(square.Contains(15, 15));
            Polygon empty = new Polygon().GetTranformed(Matrix.Identity);
            square.TransformInTarget(Matrix.Identity, empty);
            Assert.True(empty.Contains(15, 15));
        }

        // Only entities entirely behind a frustum plane are culled; the zoom stays between its
        // limits, the nearest past the attached entity's radius.
        [Fact]
        public void CameraCullsOutsideTheFrustumAndLimitsZoom()
        {
            GameCamera camera = new GameCamera();
            MobileEntity ship = new MobileEntity("ship.x");
            ship.Position = new Vector3(0, 0, 0);
            camera.AttachTo(ship);
            camera.Update(new SceneInformation(camera, 0.1f, 1));

            Entity ahead = new Entity("sky.x");
            ahead.Position = new Vector3(500, 0, 0);
            Entity behind = new Entity("sky.x");
            behind.Position = new Vector3(-1000, 0, 0);
            Assert.True(camera.EntityInFrustum(ship));
            Assert.True(camera.EntityInFrustum(ahead));
            Assert.False(camera.EntityInFrustum(behind));

            for (int i = 0; i < 30; i++)
                camera.ZoomOut();
            Assert.Equal(500f, camera.TargetDistance);
            for (int i = 0; i < 30; i++)
                camera.ZoomIn();
            Assert.Equal(20f + ship.ModelRadius, camera.TargetDistance);
        }

        // Typed values come back as stored, or the alternative when missing; a value of another
        // type cannot be read as an int.
        [Fact]
        public void ConfigurationKeepsTypedValues()
        {
            Configuration c = Configuration.Current;
            c.SetValue("Tests.Int", 3);
            c.SetValue("Tests.Int", 4);
            c.SetValue("Tests.Double", 0.5);
            Assert.Equal(4, c.GetInt("Tests.Int", 0));
            Assert.Equal(0.5, c.GetFloat("Tests.Double", 0));
            Assert.True(c.GetBool("Tests.Missing", true));
            Assert.Null(c.GetString("Tests.Int", "x"));
            Assert.Throws<InvalidCastException>(() => c.GetInt("Tests.Double", 0));
        }

        // The configuration file holds a line of key, type and value for each setting.
        [Fact]
        public void ConfigurationIsSavedAsTabSeparatedLines()
        {
            Configuration.Current.SetValue("Tests.Saved", 0.25);
            Configuration.Current.SetValue("Tests.Flag", true);
            Configuration.SaveCurrentConfiguration();
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarlaDex/ShipHo/config.stuff");
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("Tests.Saved\tdouble\t0.25", lines);
            Assert.Contains("Tests.Flag\tbool\tTrue", lines);
        }

        // Each step turns the heading part of the way to the target and moves along it.
        [Fact]
        public void MobileEntityTurnsTowardItsTargetAndMoves()
        {
            MobileEntity bird = new MobileEntity("bird.x");
            bird.TargetDirection = new Vector3(0, 0, 1);
            bird.Accelerate();
            Assert.True(bird.CurrentSpeed > 0);
            for (int i = 0; i < 120; i++)
                bird.Update(new SceneInformation(new GameCamera(), 1 / 60f, i / 60.0));
            Assert.True(bird.CurrentDirection.Z > 0.9f);
            Assert.True(bird.CurrentDirection.X < 0.1f);
            Assert.True(bird.Position.Z > 0);

            for (int i = 0; i < 100; i++)
                bird.Decelerate();
            Assert.Equal(bird.MinSpeed, bird.CurrentSpeed);

            // Turned right round, the model keeps its upper side up.
            Assert.True(Vector3.Transform(new Vector3(0, 1, 0), bird.GetRotationMatrix(new Vector3(-1, 0, 0))).Y > 0.99f);
        }

        /// <summary>Something to run into: a bounding sphere and no hit region.</summary>
        private sealed class Rock : Entity
        {
            public Rock(float radius) : base("island.x")
            {
                meshDescription = new MeshDescription("island.x", null, null, false, Vector3.Empty, radius, false, null);
                initialized = true;
                CanBeHit = true;
            }
        }

        // A ship sailing far from the origin leaves wake parts where it was, newest first; running
        // into a rock ahead, it bounces straight back.
        [Fact]
        public void ShipsLeaveAWakeAndBounceBackFromWhatTheyHit()
        {
            using (new GameHarness())
            {
                GameScene scene = new GameScene();
                PirateShip ship = new PirateShip { Controller = new RandomBoundedController { Enabled = false } };
                ship.SetMovementParameters(new Vector3(1000, 0, 1000), 50, new Vector3(1, 0, 0));
                Assert.NotNull(ship.Mesh);
                scene.AddShip(ship);
                double time = 0;
                for (int i = 0; i < 30; i++)
                    scene.Update(new SceneInformation(new GameCamera(), 1 / 60f, time += 1 / 60.0));
                Wake wake = scene.Entities.OfType<Wake>().Single();
                WakePart[] parts = GameHarness.Field<WakePart[]>(wake, "parts");
                int count = GameHarness.Field<int>(wake, "partCount");
                Assert.True(count >= 3);
                for (int i = 1; i < count; i++)
                    Assert.True(parts[i].Position.X < parts[i - 1].Position.X);

                scene.AddEntity(new Rock(30) { Position = ship.Position + new Vector3(60, 0, 0) });
                Vector3 before = ship.Position;
                scene.Update(new SceneInformation(new GameCamera(), 1 / 60f, time += 1 / 60.0));
                Assert.True(ship.Position.X < before.X);
                Assert.Equal(before.Z, ship.Position.Z, 2);
            }
        }

        // A projectile flies at full speed straight at its target until spent, then turns to fall;
        // a torpedo above the water runs flat.
        [Fact]
        public void ProjectilesFlyUntilSpentThenFall()
        {
            Torpedo torpedo = new Torpedo();
            torpedo.TargetDirection = new Vector3(1, 0.5f, 0);
            SceneInformation info = new SceneInformation(new GameCamera(), 1 / 60f, 0);
            ProjectileController.DefaultController.Control(torpedo, info);
            Assert.Equal(torpedo.MaxSpeed, torpedo.CurrentSpeed);
            Assert.Equal(new Vector3(1, 0, 0), torpedo.CurrentDirection);

            torpedo.Position = new Vector3(1600, 0, 0);
            ProjectileController.DefaultController.Control(torpedo, info);
            Assert.True(torpedo.Spent);
            Assert.Equal(new Vector3(0, -1, 0), torpedo.TargetDirection);
        }

        // A profile is saved and read back through its binder; a file holding another type is
        // refused and left out of the list.
        [Fact]
        public void ProfilesLoadOnlyTheirOwnTypes()
        {
            string name = GameHarness.NewProfileName();
            Profile saved = Profile.Create(name, ShipType.RobotSub);
            Assert.Null(Profile.Create(name, ShipType.PirateShip));
            saved.SessionStats = new PlayerStats(0, 1, 2, 0, 0, 3, 1);
            saved.Save();

            string other = GameHarness.ProfileFile(GameHarness.NewProfileName());
            using (FileStream fs = File.Create(other))
                new BinaryFormatter().Serialize(fs, new System.Collections.ArrayList());

            Profile loaded = null;
            foreach (Profile p in Profile.GetProfiles())
                if (p.Name == name)
                    loaded = p;
            Assert.Equal(ShipType.RobotSub, loaded.ShipType);
            Assert.Equal(5, loaded.ShipStats.MaxHitPoints);
            Assert.Equal(3, loaded.CarreerStats.ShotsFired);
            Assert.Equal(2, loaded.CarreerStats.HumanKills);
            Assert.Equal(Profile.GetProfiles().Count, Directory.GetFiles(Path.GetDirectoryName(other), "*.profile").Length - 1);
            File.Delete(other);
        }
    }
}
