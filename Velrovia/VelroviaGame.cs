using System;
using System.Collections.Generic;
using System.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Velrovia.Audio;
using Velrovia.Core;
using Velrovia.Diagnostics;
using Velrovia.Inputs;
using Velrovia.IO;

namespace Velrovia
{
	/// <summary>
	/// The game: holds the screens by name and runs the active ones. Each frame the active screens
	/// are updated from the top down while every screen above passes update, each given input only
	/// while every screen above passes input; they are drawn from the lowest screen that every screen
	/// above passes draw to, up to the top. Activation, deactivation and BringToFront take effect at
	/// ProcessAddRemoveInserts, at the start and end of each update. The top active screen that can
	/// take focus (handles input, doesn't pass focus) gets OnFocus when it becomes so. Input and
	/// Audio are updated once a frame, before the screens.
	/// </summary>
	public class VelroviaGame : Game
	{
		protected GraphicsDeviceManager graphics;

		public SpriteBatch SpriteBatch { get; private set; }

		public CommandLine CommandLine { get; private set; }

		/// <summary>
		/// Sound effects and songs, read through Content.
		/// </summary>
		public AudioManager Audio { get; private set; }

		/// <summary>
		/// The game's string table, where texts find their TranslationTag.
		/// </summary>
		public ResourceManager Resources;

		/// <summary>
		/// Content is read from the source files (png, wav, xml) beside the program rather than
		/// only from built .xnb files.
		/// </summary>
		public bool UseSourceAssets = true;

		/// <summary>
		/// Set when the game runs without showing its frames; the level's post-processing is then
		/// left out.
		/// </summary>
		public static bool IsNoAvi;

		/// <summary>
		/// Frames left before the garbage is collected; when it counts down to 0 the game
		/// collects.
		/// </summary>
		public int GarbageCollectCounter;

		/// <summary>
		/// Raised with the new width and height when the screen size changes.
		/// </summary>
		public event Action<int, int> OnScreenSizeChanged;

		readonly Dictionary<string, GameScreen> screensByName = new Dictionary<string, GameScreen>();
		readonly List<GameScreen> screens = new List<GameScreen>();

		/// <summary>
		/// The active screens, bottom first.
		/// </summary>
		public List<GameScreen> ActiveScreens = new List<GameScreen>();

		enum ScreenChange
		{
			ActiveChanged,
			ToFront
		}

		readonly List<KeyValuePair<ScreenChange, GameScreen>> screenChanges = new List<KeyValuePair<ScreenChange, GameScreen>>();
		readonly List<GameScreen> screensToUpdate = new List<GameScreen>();

		GameScreen focusedScreen;

		int lastScreenWidth;
		int lastScreenHeight;

		public VelroviaGame(string[] args)
		{
			CommandLine = new CommandLine(args);

			graphics = new GraphicsDeviceManager(this);

			Content = new ContentTracker(Services, UseSourceAssets);
			Content.RootDirectory = "Content";
		}

		public int ScreenWidth
		{
			get { return GraphicsDevice.Viewport.Width; }
		}

		public int ScreenHeight
		{
			get { return GraphicsDevice.Viewport.Height; }
		}

		public float ScreenAspectRatio
		{
			get { return GraphicsDevice.Viewport.AspectRatio; }
		}

		public bool IsFullscreen
		{
			get { return graphics.IsFullScreen; }
		}

		public void ToggleFullscreen()
		{
			SetScreenMode(!graphics.IsFullScreen, windowedWidth, windowedHeight);
		}

		int windowedWidth;
		int windowedHeight;

		/// <summary>
		/// Full screen takes the display's size (desktop full screen, no mode switch); windowed, the back buffer is the given size.
		/// </summary>
		public void SetScreenMode(bool fullscreen, int windowedWidth, int windowedHeight)
		{
			this.windowedWidth = windowedWidth;
			this.windowedHeight = windowedHeight;
			DisplayMode display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
			graphics.HardwareModeSwitch = false;
			graphics.PreferredBackBufferWidth = fullscreen ? display.Width : windowedWidth;
			graphics.PreferredBackBufferHeight = fullscreen ? display.Height : windowedHeight;
			if (fullscreen && !graphics.IsFullScreen)
			{
				// the window takes the display's size first: a desktop full screen leaves the window's size to the window manager
				graphics.ApplyChanges();
			}
			graphics.IsFullScreen = fullscreen;
			graphics.ApplyChanges();
		}

		public int BackBufferWidth
		{
			get { return GraphicsDevice.PresentationParameters.BackBufferWidth; }
		}

		public int BackBufferHeight
		{
			get { return GraphicsDevice.PresentationParameters.BackBufferHeight; }
		}

		protected override void Initialize()
		{
			Input.Initialize(Window);

			base.Initialize();
		}

		protected override void LoadContent()
		{
			base.LoadContent();

			SpriteBatch = new SpriteBatch(GraphicsDevice);
			Audio = new AudioManager(asset => Content.Load<SoundEffect>(asset), asset => Content.Load<Song>(asset));

			lastScreenWidth = ScreenWidth;
			lastScreenHeight = ScreenHeight;
		}

		/// <summary>
		/// Registers the screen under the name; it is initialized by the caller.
		/// </summary>
		public void AddScreen(string name, GameScreen screen)
		{
			screen.Name = name;
			screensByName[name] = screen;
			screens.Add(screen);
		}

		/// <summary>
		/// Unregisters the screen, which the caller has deactivated.
		/// </summary>
		public void RemoveScreen(GameScreen screen)
		{
			screensByName.Remove(screen.Name);
			screens.Remove(screen);
		}

		/// <summary>
		/// The first screen added of exactly that type, or null.
		/// </summary>
		public T GetScreen<T>() where T : GameScreen
		{
			foreach (GameScreen screen in screens)
			{
				if (screen.GetType() == typeof(T))
				{
					return (T)screen;
				}
			}
			return null;
		}

		/// <summary>
		/// The screen added under that name, or null.
		/// </summary>
		public T GetScreen<T>(string name) where T : GameScreen
		{
			GameScreen screen;
			screensByName.TryGetValue(name, out screen);
			return screen as T;
		}

		/// <summary>
		/// The first screen added of exactly that type that is not activated, or null.
		/// </summary>
		public T GetInactiveScreen<T>() where T : GameScreen
		{
			foreach (GameScreen screen in screens)
			{
				if (screen.GetType() == typeof(T) && !screen.IsActivated)
				{
					return (T)screen;
				}
			}
			return null;
		}

		/// <summary>
		/// The topmost active screen of exactly that type, or null.
		/// </summary>
		public T GetActiveScreen<T>() where T : GameScreen
		{
			for (int i = ActiveScreens.Count - 1; i >= 0; i--)
			{
				if (ActiveScreens[i].GetType() == typeof(T) && ActiveScreens[i].IsActivated)
				{
					return (T)ActiveScreens[i];
				}
			}
			return null;
		}

		public GameScreen GetTopScreen()
		{
			return ActiveScreens.Count > 0 ? ActiveScreens[ActiveScreens.Count - 1] : null;
		}

		public GameScreen GetTopScreenThatCanFocus()
		{
			for (int i = ActiveScreens.Count - 1; i >= 0; i--)
			{
				if (ActiveScreens[i].HandleInput && !ActiveScreens[i].PassFocus)
				{
					return ActiveScreens[i];
				}
			}
			return null;
		}

		internal void OnScreenActiveChanged(GameScreen screen)
		{
			screenChanges.Add(new KeyValuePair<ScreenChange, GameScreen>(ScreenChange.ActiveChanged, screen));
		}

		internal void BringScreenToFront(GameScreen screen)
		{
			screenChanges.Add(new KeyValuePair<ScreenChange, GameScreen>(ScreenChange.ToFront, screen));
		}

		/// <summary>
		/// Applies the screen activations (on top), deactivations and moves to the front asked for
		/// since the last call, in the order asked.
		/// </summary>
		public void ProcessAddRemoveInserts()
		{
			for (int i = 0; i < screenChanges.Count; i++)
			{
				GameScreen screen = screenChanges[i].Value;
				bool isListed = ActiveScreens.Contains(screen);

				if (screenChanges[i].Key == ScreenChange.ToFront)
				{
					if (isListed && screen.IsActivated)
					{
						ActiveScreens.Remove(screen);
						ActiveScreens.Add(screen);
					}
				}
				else if (screen.IsActivated && !isListed)
				{
					ActiveScreens.Add(screen);
				}
				else if (!screen.IsActivated && isListed)
				{
					ActiveScreens.Remove(screen);
				}
			}
			screenChanges.Clear();
		}

		void UpdateFocus()
		{
			GameScreen top = GetTopScreenThatCanFocus();
			if (top != focusedScreen)
			{
				focusedScreen = top;
				if (top != null)
				{
					top.GainFocus();
				}
			}
		}

		protected override void Update(GameTime gameTime)
		{
			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

			if (ScreenWidth != lastScreenWidth || ScreenHeight != lastScreenHeight)
			{
				lastScreenWidth = ScreenWidth;
				lastScreenHeight = ScreenHeight;
				if (OnScreenSizeChanged != null)
				{
					OnScreenSizeChanged(lastScreenWidth, lastScreenHeight);
				}
			}

			Input.Update(dt);
			Audio.Update(dt);

			ProcessAddRemoveInserts();
			UpdateFocus();

			screensToUpdate.Clear();
			screensToUpdate.AddRange(ActiveScreens);

			bool isUpdateAllowed = true;
			bool isInputAllowed = true;
			for (int i = screensToUpdate.Count - 1; i >= 0; i--)
			{
				GameScreen screen = screensToUpdate[i];
				screen.HasInput = isUpdateAllowed && isInputAllowed && screen.HandleInput;

				if (isUpdateAllowed && screen.IsActivated)
				{
					screen.Update(dt);
				}

				isUpdateAllowed &= screen.PassUpdate;
				isInputAllowed &= screen.PassInput;
			}

			ProcessAddRemoveInserts();
			UpdateFocus();

			if (GarbageCollectCounter > 0 && --GarbageCollectCounter == 0)
			{
				GC.Collect();
			}

			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			GraphicsDevice.Clear(Color.Black);

			int first = ActiveScreens.Count - 1;
			while (first > 0 && ActiveScreens[first].PassDraw)
			{
				first--;
			}

			for (int i = Math.Max(first, 0); i < ActiveScreens.Count; i++)
			{
				if (ActiveScreens[i].DrawEnabled)
				{
					ActiveScreens[i].Draw(SpriteBatch);
				}
			}

			VectorRenderer.Flush(GraphicsDevice);

			base.Draw(gameTime);
		}
	}
}
