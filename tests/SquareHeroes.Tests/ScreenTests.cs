using System;
using System.IO;
using Velrovia;
using Velrovia.Entities;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// A screen's entities made from its layout file.
    /// </summary>
    [Collection("Game window")]
    public class ScreenTests
    {
        readonly GameWindow window;

        public ScreenTests(GameWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// Runs the test with the shared game's content read from the folder; the screen it
        /// returns is taken off the game after.
        /// </summary>
        void WithContentIn(string root, Func<VelroviaGame, GameScreen> test)
        {
            // The content manager is the shared game's, so its root is put back after.
            string contentRoot = window.Game.Content.RootDirectory;
            window.Game.Content.RootDirectory = root;
            GameScreen screen = null;
            try
            {
                screen = test(window.Game);
            }
            finally
            {
                window.Game.Content.RootDirectory = contentRoot;
                // null when the test threw before returning a screen.
                if (screen != null)
                {
                    screen.Deactivate();
                }
            }
        }

        /// <summary>
        /// Picked by xsi:type="CounterSettings" in the layout; Start is read from the XML.
        /// </summary>
        public class CounterSettings : EntitySettings
        {
            public int Start;
        }

        public class Counter : Entity
        {
            public int Value;

            public override void ApplySettings(EntitySettings settings)
            {
                base.ApplySettings(settings);
                // Runs at Initialize, so Value is 5 before the screen is activated.
                Value = CastSettings<CounterSettings>(settings).Start;
            }

            public override void Update(float dt)
            {
                base.Update(dt);
                // Value counts the updates an entity gets.
                Value++;
            }
        }

        [Fact]
        public void LayoutWithDerivedSettingsMakesEntitiesFoundByNameAndActivatedWithTheScreen()
        {
            string root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Qualified with the assembly so EntityClass finds this nested type.
            string entityClass = typeof(Counter).AssemblyQualifiedName;
            File.WriteAllText(Path.Combine(root, "layout.xml"),
                "<ArrayOfEntitySettings xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                "<EntitySettings xsi:type=\"CounterSettings\"><Name>shown</Name><EntityClass>" + entityClass + "</EntityClass><ActivateByDefault>true</ActivateByDefault><Start>5</Start></EntitySettings>" +
                "<EntitySettings xsi:type=\"CounterSettings\"><Name>hidden</Name><EntityClass>" + entityClass + "</EntityClass><Start>1</Start></EntitySettings>" +
                "</ArrayOfEntitySettings>");

            WithContentIn(root, game =>
            {
                GameScreen screen = new GameScreen { ObjectSettingsFile = "layout" };
                screen.Initialize(game);

                Counter shown = screen.GetEntity<Counter>("shown");
                Counter hidden = screen.GetEntity<Counter>("hidden");
                Assert.Equal(5, shown.Value);
                Assert.Null(screen.GetEntity<Counter>("missing"));
                // Made, but not active until the screen is.
                Assert.False(shown.IsActivated);

                screen.Activate();
                screen.Update(0.1f);

                Assert.True(shown.IsActivated);
                Assert.False(hidden.IsActivated);
                Assert.Equal(new Entity[] { shown }, screen.ActiveEntities);
                // 5 plus one update; hidden was never active, so it kept 1.
                Assert.Equal(6, shown.Value);
                Assert.Equal(1, hidden.Value);
                return screen;
            });
        }

        [Fact]
        public void ChildrenAreMadeWithTheirParentAndAGroupCommandActivatesThemAll()
        {
            string root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string entityClass = typeof(Counter).AssemblyQualifiedName;
            Func<string, string, string> counter = (name, children) =>
                "<EntitySettings xsi:type=\"CounterSettings\"><Name>" + name + "</Name><EntityClass>" + entityClass + "</EntityClass><Children>" + children + "</Children></EntitySettings>";
            File.WriteAllText(Path.Combine(root, "layout.xml"),
                "<ArrayOfEntitySettings xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                counter("aliens", counter("ship", counter("pilot", ""))) +
                "</ArrayOfEntitySettings>");

            WithContentIn(root, game =>
            {
                GameScreen screen = new GameScreen { ObjectSettingsFile = "layout" };
                screen.Initialize(game);
                screen.Activate();

                Counter group = screen.GetEntity<Counter>("aliens");
                Counter pilot = group.GetChildByName<Counter>("pilot", true);
                // pilot sits under ship, so only the deep search finds it.
                Assert.Null(group.GetChildByName<Counter>("pilot", false));
                Assert.Same(screen.GetEntity<Counter>("pilot"), pilot);
                // The first Counter child of aliens is ship, pilot's parent.
                Assert.Same(group.GetChildByType<Counter>(false), pilot.Parent);

                group.Activate();
                // Activating the group alone leaves its children inactive.
                Assert.False(pilot.IsActivated);

                screen.AddPendingCommand(EntityCommand.CreateFromCache(screen, "aliens", CommandType.AddGroup, 0));
                // Disabled, pilot is still activated by the command but not updated, so it stays
                // at 0; aliens, active since above, gets both updates: 2.
                pilot.IsEnabled = false;
                screen.Update(0.1f);
                screen.Update(0.1f);
                Assert.True(pilot.IsActivated);
                Assert.Equal(0, pilot.Value);
                Assert.Equal(2, group.Value);

                screen.AddPendingCommand(EntityCommand.CreateFromCache(screen, "aliens", CommandType.RemoveGroup, 0));
                screen.Update(0.1f);
                // The command takes off the whole group, descendants too.
                Assert.Empty(screen.ActiveEntities);

                screen.Deinitialize();
                Assert.Empty(screen.AllEntities);
                // Still returned so WithContentIn deactivates it.
                return screen;
            });
        }
    }
}
