/*
 * Runs one level of play as a game screen. It builds players from the instances in GameStatus and
 * keeps ActivePlayers and Enemies in step with the entity set through add and remove callbacks.
 * Each frame it steers the camera so the followed players and any visible points stay in frame,
 * and it applies explosion damage that falls off with distance. It also adds, replaces and kicks
 * bots; in network games those bot changes run only on the host. Initialize must run after the
 * constructor has registered the callbacks, and a saved LevelStatus is applied only if it was
 * handed over before Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

using Velrovia;
using Velrovia.Core;
using Velrovia.Entities;
using Velrovia.Graphics;
using Velrovia.IO;
using Velrovia.Inputs;
using Velrovia.Physics;
using Velrovia.Util;

using SquareHeroes.Entities;
using SquareHeroes.Hud;
using SquareHeroes.Menu;
using SquareHeroes.PostProcess;
using SquareHeroes.Profile;
using SquareHeroes.Utils;

namespace SquareHeroes
{
	public class LevelScreen : GameScreen
	{
		/// <summary>
		/// Reused every ControlCamera call: cleared, then refilled with the players the camera
		/// should frame.
		/// </summary>
		List<Player> followPlayers = new List<Player>( 4 );
		/// <summary>
		/// Points the camera tries to keep on screen until their RemoveTime passes; they are pruned
		/// at the end of each ControlCamera call.
		/// </summary>
		List<VisiblePoint> visiblePoints = new List<VisiblePoint>( 4 );
		/// <summary>
		/// Pool of explosion visuals: Initialize inserts ten, DoExplosion fetches one, and
		/// OnExplosionDeactivated returns it. If the pool is empty the visual is skipped but damage
		/// is still dealt.
		/// </summary>
		CacheQueue<Explosion> explosions = new CacheQueue<Explosion>();
		/// <summary>
		/// Factions waiting for players, keyed by network gamer id. An entry is consumed in team
		/// modes by CreatePlayerFromInstance when the instance arrives with Faction.None.
		/// </summary>
		internal Dictionary<ushort, Faction> pendingPlayerTeams = new Dictionary<ushort, Faction>();
		/// <summary>
		/// Number of accepted team switches per human player, read by OnSwitchTeamsRequested to
		/// limit repeat switches.
		/// </summary>
		internal Dictionary<Player, int> playerTeamChangeCount = new Dictionary<Player, int>();

		/// <summary>
		/// Camera depth used while the post-game camera follows the winner.
		/// </summary>
		private const float POST_GAME_ZOOM = 30;

		/// <summary>
		/// Mean position of the followed players. It keeps its previous value on frames when nobody
		/// is followed.
		/// </summary>
		Vector2 AveragePlayerPos;
		/// <summary>
		/// Every player created by CreatePlayerFromInstance; RemovePlayer takes players out.
		/// ActivePlayers, by contrast, is filled only by the entity add/remove callbacks.
		/// </summary>
		public List<Player> AllPlayers = new List<Player>();
		public List<Player> ActivePlayers = new List<Player>();
		public List<Enemy> Enemies = new List<Enemy>();
		/// <summary>
		/// Entities besides players, enemies and crates that explosions can hit. Changes go through
		/// the two pending lists below and are applied in Update.
		/// </summary>
		List<SquareHeroesEntity> explodableEntities = new List<SquareHeroesEntity>();
		List<SquareHeroesEntity> explodableEntitiesToAdd = new List<SquareHeroesEntity>();
		List<SquareHeroesEntity> explodableEntitiesToRemove = new List<SquareHeroesEntity>();
		/// <summary>
		/// Zoom-out state used for smoothing in ControlCamera, plus the TotalTime of its last
		/// change.
		/// </summary>
		bool isZoomedOut;
		double lastZoomOutChangeTime;
		/// <summary>
		/// World-space rectangle the camera framed on its last spread-based update, computed in
		/// ControlCamera.
		/// </summary>
		public Vector2 ScreenBoundsMin;
		public Vector2 ScreenBoundsMax;
		/// <summary>
		/// Directory of the level file; Initialize combines it with levelContentBase to form the
		/// content root.
		/// </summary>
		string levelContentPath;
		public string levelContentBase = "Content\\";
		Camera3D camera;
		SquareHeroesGame game;
		CrateManager crateManager;
		bool isPlayerInputDisabled = false;
		bool isHumanPlayerInputDisabled = false;
		/// <summary>
		/// Either handed in before Initialize by ApplyLevelStatusOnInitialize, or created lazily
		/// and then reused by GetLevelStatus.
		/// </summary>
		internal LevelStatus levelStatus;
		public PostProcessManager PostProcess;
		public FloatingTextManager TextManager;

		/// <summary>
		/// Disables input for all players. Players are notified only when the value actually
		/// changes.
		/// </summary>
		public bool IsPlayerInputDisabled
		{
			get { return isPlayerInputDisabled; }
			set
			{
				if ( value != isPlayerInputDisabled )
				{
					isPlayerInputDisabled = value;

					foreach ( Player p in ActivePlayers )
						p.OnPlayerInputDisabledChanged( value );
				}
				// Re-enabling all input also clears the human-only flag, so humans do not stay
				// locked after a global lock ends.
				if ( !value && IsHumanPlayerInputDisabled )
				{
					IsHumanPlayerInputDisabled = false;
				}
			}
		}
		public bool IsHumanPlayerInputDisabled
		{
			// Reports true if either the human-only flag or the global flag is set.
			get { return isHumanPlayerInputDisabled || isPlayerInputDisabled; }
			set
			{
				// Compares only against the human-only field and notifies only non-bot players;
				// bots keep their input.
				if ( value != isHumanPlayerInputDisabled )
				{
					isHumanPlayerInputDisabled = value;

					foreach ( Player p in ActivePlayers )
						if ( !p.IsBot )
							p.OnPlayerInputDisabledChanged( value );
				}
			}
		}

		public Action<Player> PlayerSpawned;
		public bool IsLevelPaused;
		public bool IsCameraControllerDisabled;

		/// <summary>
		/// Set only by the constructor for network games.
		/// </summary>
		public bool IsNetworkEnabled { get; private set; }

		public LevelController LevelController { get; private set; }
		public CrateManager CrateManager { get { return crateManager; } }

		/// <summary>
		/// Normalises the path for the platform and keeps its directory as the content subfolder.
		/// The callbacks are registered here so that they exist before Initialize adds any
		/// entities.
		/// </summary>
		public LevelScreen( string levelFilePath, bool isNetworkGame = false )
		{
			levelFilePath = FileUtils.GetCurrentPlatformPath( levelFilePath );
			levelContentPath = Path.GetDirectoryName( levelFilePath );
			ObjectSettingsFile = levelFilePath;

			if ( isNetworkGame )
			{
				IsNetworkEnabled = true;

				NetworkLevelManager.Reset();
			}

			SetupAddRemoveCallbacks();
		}

		/// <summary>
		/// removeTime is compared against the screen's total time, so it is an absolute time, not a
		/// duration.
		/// </summary>
		public void AddVisiblePoint( Vector2 pos, double removeTime )
		{
			var vp = new VisiblePoint();
			vp.Position = pos;
			vp.RemoveTime = removeTime;
			this.visiblePoints.Add( vp );
		}

		/// <summary>
		/// Lets a local human who is allowed to respawn do so by pressing ACTION or START. The
		/// match is made on the input device that was used last; if several local players share it,
		/// the last one in AllPlayers wins. Update calls this only while human input is enabled.
		/// </summary>
		void DetectPlayerDropInRespawn()
		{
			if ( !Input.ButtonJustDownMapped( InputCommand.ACTION ) && !Input.ButtonJustDownMapped( InputCommand.START ) ) return;
			if ( SquareHeroesGame.Instance.IsPaused ) return;
			if ( LevelController.LevelState != LevelState.InGame ) return;
			if ( LevelController.ActiveLoadoutScreenCount > 0 ) return;

			// find local player for last used input device
			Player player = null;
			for ( int i = 0; i < AllPlayers.Count; ++i )
			{
				if ( !AllPlayers[i].IsLocalHumanPlayer ) continue;

				if ( Input.LastNormalisedInputDevice == AllPlayers[i].PlayerInstanceSettings.InputDevice )
					player = AllPlayers[i];
			}

			// do respawn
			if ( player != null && player.CanManualRespawnNow )
				LevelController.RespawnPlayer( player );
		}

		/// <summary>
		/// Chooses whom to follow and builds a bounding box around each followed player and each
		/// nearby visible point, padding each one by arrowOffset. It then sets the camera target
		/// either on a single player or on the centre of the box, at a depth that fits the spread.
		/// </summary>
		public void ControlCamera( float dt )
		{
			int numPlayersNearArrow = 0;
			int numTotalVisiblePointsNearArrow = 0;
			float arrowOffset = 10;
			Camera3D cam = Camera3D;

			// get max viewable screen distance from player (where we start zooming out), for both X and Y axes
			float viewDistance = LevelController.Settings.ScreenDepthMax * (float)Math.Tan( cam.FieldOfView * 0.5f );

			// start as infinity or -infinity, so first point found will shrink the bounds
			Vector2 pmin = Vector2.One * float.PositiveInfinity;
			Vector2 pmax = Vector2.One * float.NegativeInfinity;

			// choose which players we are following - just the local ones
			followPlayers.Clear();

			// In post game only the first winner found in AllPlayers is followed.
			if ( LevelController.IsPostGame )
			{
				// in end of the match, match ends, follow winner with camera
				foreach ( Player p in AllPlayers )
				{
					if ( p.IsWinner )
					{
						followPlayers.Add( p );
						break;
					}
				}
			}
			else if ( GameStatus.Instance.IsAnyCoopMode )
			{
				// in co-op mode, follow all local players
				foreach ( Player p in ActivePlayers )
				{
					if ( !p.IsBot && p.IsReady && !p.IsAFK )
					{
						followPlayers.Add( p );
					}
				}

				// if no local players, follow remote players, unless we lost
				if ( followPlayers.Count == 0 )
				{
					// The fallback follows any ready, non-AFK active player except the alien king,
					// bots included.
					foreach ( Player p in ActivePlayers )
					{
						if ( !p.IsAlienKing && p.IsReady && !p.IsAFK )
						{
							followPlayers.Add( p );
						}
					}
				}
			}
			else
			{
				// in competitive mode, follow active local players
				foreach ( Player p in AllPlayers )
				{
					// A local human counts only if they are alive or still have lives to respawn
					// with.
					if ( p.IsLocalHumanPlayer && p.IsReady && !p.IsAFK )
					{
						if ( p.IsAlive || p.HasLivesLeft )
						{
							followPlayers.Add( p );
						}
					}
				}

				// if no local players, follow remote players
				if ( followPlayers.Count == 0 )
				{
					foreach ( Player p in ActivePlayers )
					{
						if ( p.IsReady && p.IsAlive )
						{
							followPlayers.Add( p );
						}
					}
				}
			}

			// One player gives a square 20 units wide. For example, a player at (5,3) gives pmin
			// (-5,-7) and pmax (15,13).
			if ( followPlayers.Count == 1 )
			{
				// in single player case, get bounds from player pos alone
				Vector2 p = followPlayers[0].Position;
				AveragePlayerPos = p;
				pmin.X = p.X - arrowOffset;
				pmin.Y = p.Y - arrowOffset;
				pmax.X = p.X + arrowOffset;
				pmax.Y = p.Y + arrowOffset;
			}
			else if ( followPlayers.Count > 0 )
			{
				// in multi player case, get pmin/pmax from all players
				AveragePlayerPos = Vector2.Zero;
				foreach ( Player p in followPlayers )
				{
					Vector2 pos = p.Position;
					AveragePlayerPos += pos;
					pmin.X = Math.Min( pmin.X, pos.X - arrowOffset );
					pmin.Y = Math.Min( pmin.Y, pos.Y - arrowOffset );
					pmax.X = Math.Max( pmax.X, pos.X + arrowOffset );
					pmax.Y = Math.Max( pmax.Y, pos.Y + arrowOffset );
				}
				AveragePlayerPos /= followPlayers.Count;
			}

			// enforce visible points being on screen
			for ( int i = 0; i < this.visiblePoints.Count; ++i )
			{
				// Points farther than viewDistance from the average player position are ignored,
				// so a distant point cannot drag the camera away.
				Vector2 p = this.visiblePoints[i].Position;

				// make sure player isn't too far away from point
				if ( Vector2.Distance( AveragePlayerPos, p ) > viewDistance )
					continue;

				++numTotalVisiblePointsNearArrow;
				pmin.X = Math.Min( pmin.X, p.X - arrowOffset );
				pmin.Y = Math.Min( pmin.Y, p.Y - arrowOffset );
				pmax.X = Math.Max( pmax.X, p.X + arrowOffset );
				pmax.Y = Math.Max( pmax.Y, p.Y + arrowOffset );
			}

			// Following a single player with no points to include: target that player directly at
			// the minimum depth, or at the post-game zoom.
			if ( followPlayers.Count == 1 && numPlayersNearArrow == 0 && numTotalVisiblePointsNearArrow == 0 )
			{
				// single player follow (no near arrow or points to follow instead)
				Camera3D.TargetPos = new Vector3( AveragePlayerPos, LevelController.IsPostGame ? POST_GAME_ZOOM : LevelController.Settings.ScreenDepthMin );
			}
			else if ( followPlayers.Count > 0 || numPlayersNearArrow > 0 || numTotalVisiblePointsNearArrow > 0 )
			{
				// multiple players following or near arrows or points to follow, adjust camera based on spread of points

				Vector2 spread = pmax - pmin;
				// The centre is the midpoint of the box. For example, pmin (-5,-7) and pmax
				// (15,13) give a spread of (20,20) and a centre of (5,3).
				Vector2 half = spread * 0.5f;
				Vector2 center = pmin + half;

				// calculate how far we need to be from target, so the distance on Y or X axis fits on screen
				float viewDistanceAtScreenBounds = 0.5f * LevelController.Settings.ScreenDepthMax * (float)Math.Tan( cam.FieldOfView * 0.5f );
				Vector2 viewDistanceAtScreenBoundsV = new Vector2( viewDistanceAtScreenBounds * cam.AspectRatio, viewDistanceAtScreenBounds );
				ScreenBoundsMin = center - viewDistanceAtScreenBoundsV;
				ScreenBoundsMax = center + viewDistanceAtScreenBoundsV;

				// In team modes, followed players are kept inside that rectangle so the shared
				// camera never loses one of them.
				if ( GameStatus.Instance.IsAnyTeamMode )
				{
					// in team mode, constrain players so that we don't have any losing accounts for positioning where a player can't reach
					foreach ( Player player in followPlayers )
						player.RestrictToRegion( ScreenBoundsMin, ScreenBoundsMax );
				}

				float depth = LevelController.Settings.ScreenDepthMin;
				if ( LevelController.IsPostGame && followPlayers.Count > 0 )
				{
					// in post game mode where win, zoom to winner
					depth = POST_GAME_ZOOM;
				}
				else
				{
					// depth to fit the spread of players on screen
					float yDepth = spread.Y / (float)Math.Tan( cam.FieldOfView * 0.5f );
					// Fits the wider of the X and Y spreads, then clamps to [ScreenDepthMin,
					// ScreenDepthMax]. For example, a spread of (20,20) with tan = 1 on both axes
					// gives 20; with limits of 15 and 40 that stays 20.
					depth = Math.Min( Math.Max( Math.Max( spread.X / (float)Math.Tan( cam.FieldOfView * 0.5f * cam.AspectRatio ), yDepth ), LevelController.Settings.ScreenDepthMin ), LevelController.Settings.ScreenDepthMax );
				}

				// for smoothing - zoom out or back in at most once every 2s
				bool isZoomedOut = ( numPlayersNearArrow > 0 || numTotalVisiblePointsNearArrow > 0 ) && depth > LevelController.Settings.ScreenDepthMin;
				// The stored state flips at most once every two seconds. On the frame it flips
				// back, depth snaps to the minimum; on other frames the computed depth is used as
				// it is.
				if ( isZoomedOut != this.isZoomedOut && TotalTime - this.lastZoomOutChangeTime > 2.0 )
				{
					this.isZoomedOut = isZoomedOut;
					this.lastZoomOutChangeTime = TotalTime;

					if ( !isZoomedOut )
						depth = LevelController.Settings.ScreenDepthMin;
				}
				cam.TargetPos = new Vector3( center, depth );
			}
			RemoveExpiredVisiblePoints();
		}

		/// <summary>
		/// Iterates backwards so that RemoveAt does not shift an unvisited element into the current
		/// index.
		/// </summary>
		void RemoveExpiredVisiblePoints()
		{
			for ( int i = visiblePoints.Count - 1; i >= 0; --i )
			{
				// expired?
				if ( totalTime > this.visiblePoints[i].RemoveTime )
				{
					// yes
					this.visiblePoints.RemoveAt( i );
				}
			}
		}

		/// <summary>
		/// Keeps Enemies and ActivePlayers in step with the entity set. The EnemyShip callbacks
		/// cast to Enemy, so that cast requires EnemyShip to be an Enemy.
		/// </summary>
		void SetupAddRemoveCallbacks()
		{
			EntityAddedCallbacks.Add( typeof( Enemy ),
				delegate( Entity e )
				{
					Enemies.Add( ( Enemy )e );
				} );

			EntityRemovedCallbacks.Add( typeof( Enemy ),
				( e ) =>
				{
					Enemies.Remove( ( Enemy )e );
				} );

			EntityAddedCallbacks.Add( typeof( EnemyShip ),
				delegate( Entity e )
				{
					Enemies.Add( ( Enemy )e );
				} );

			EntityRemovedCallbacks.Add( typeof( EnemyShip ),
				( e ) =>
				{
					Enemies.Remove( ( Enemy )e );
				} );

			EntityAddedCallbacks.Add( typeof( Player ),
				delegate( Entity e )
				{
					ActivePlayers.Add( ( Player )e );
				} );

			EntityRemovedCallbacks.Add( typeof( Player ),
				( e ) =>
				{
					ActivePlayers.Remove( ( Player )e );
				} );
		}

		/// <summary>
		/// Sets device state before each render group. World and foreground use non-premultiplied
		/// alpha blending; glow uses additive blending. All three read depth but do not write it.
		/// Any other group leaves the state as it is.
		/// </summary>
		void PreDrawGroupHandler( int groupId )
		{
			GraphicsDevice g = parentGame.GraphicsDevice;
			switch ( groupId )
			{
				default:
					break;

				case ( int )RenderGroup.World: // world
					g.RasterizerState = RasterizerState.CullCounterClockwise;
					g.BlendState = BlendState.NonPremultiplied;
					g.DepthStencilState = DepthStencilState.DepthRead;
					break;

				case ( int )RenderGroup.Glow: // glow pass
					g.RasterizerState = RasterizerState.CullCounterClockwise;
					g.BlendState = BlendState.Additive;
					g.DepthStencilState = DepthStencilState.DepthRead;
					break;

				case ( int )RenderGroup.Foreground: // foreground
					g.RasterizerState = RasterizerState.CullCounterClockwise;
					g.BlendState = BlendState.NonPremultiplied;
					g.DepthStencilState = DepthStencilState.DepthRead;
					break;
			}
		}

		/// <summary>
		/// Damages one target if it is active, alive, within distanceCutoff, and not shielded by
		/// terrain. Within 1.5 units the full damage applies. Beyond that, falloff runs linearly
		/// from 1 at 1.5 to 0 at the cutoff and is raised to the power damageFalloff. For example,
		/// a cutoff of 5.5 and a distance of 3.5 give 0.5; a power of 2 makes that 0.25, so 100
		/// damage becomes 25.
		/// </summary>
		void DoExplosionToEntity( SquareHeroesEntity source, SquareHeroesEntity aggressor, SquareHeroesEntity target, Vector2 position, float maxDamage, float damageFalloff, float distanceCutoff, Entity implement )
		{
			if ( !target.IsActivated || !target.IsAlive ) return;

			float distSquared = Vector2.DistanceSquared( target.Position, position );
			if ( distSquared < distanceCutoff * distanceCutoff )
			{
				// linecast to be sure
				Vector2 from = target.Position;
				// A terrain hit on the Cat1 ray between the blast and the target blocks all
				// damage.
				if ( !base.Physics.RayTerrainCollide( ref position, ref from, FarseerPhysics.Dynamics.Category.Cat1 ) )
				{
					float dist = ( float )Math.Sqrt( distSquared );
					float damage = maxDamage;
					float falloff = 1;

					if ( dist > 1.5f ) // no falloff for explosion that are < 1.5f from target
					{
						// If the cutoff is 1.5 or less, the range check means dist can never
						// exceed 1.5, so this division is never reached with a zero or negative
						// denominator.
						falloff = 1 - ( dist - 1.5f ) / ( distanceCutoff - 1.5f );
						falloff = ( float )Math.Pow( falloff, damageFalloff );
						damage *= falloff;
					}

					target.DoHit( damage, DamageType.Explosion, position, source, aggressor, implement );
				}
			}
		}

		/// <summary>
		/// Returns a finished explosion to the pool so DoExplosion can reuse it.
		/// </summary>
		void OnExplosionDeactivated( Entity obj )
		{
			explosions.Insert( ( Explosion )obj );
		}

		/// <summary>
		/// The Conditional attribute drops every call to this method unless the TWEAK_KEYS symbol
		/// is defined, so release builds run none of these debug keys.
		/// </summary>
		[Conditional("TWEAK_KEYS")]
		void HandleTweakKeys()
		{
			// Enable or disable console with scroll lock
			if ( Input.KeyJustDown( Keys.Scroll ) )
			{
				ConsoleScreen consoleScreen = parentGame.GetScreen<ConsoleScreen>();
				if ( consoleScreen != null )
				{
					consoleScreen.DrawEnabled = !consoleScreen.DrawEnabled;
					parentGame.GetScreen<InGameLeaderboard>().DrawEnabled = consoleScreen.DrawEnabled;
				}
			}

			// Show/hide 2D UI
			if ( Input.KeyJustDown( Keys.Home ) )
				draw2DEnabled = !draw2DEnabled;

			// Disable camera controller
			if ( Input.KeyJustDown( Keys.End ) )
				IsCameraControllerDisabled = !IsCameraControllerDisabled;

			// Enable physics debug rendering
			if ( Input.KeyJustDown( Keys.F1 ) )
				EnablePhysicsDebug3D = !EnablePhysicsDebug3D;

			// Spawns a coin pickup above the first active player, ten with shift held
			if ( Input.KeyJustDown( Keys.F7 ) && this.ActivePlayers.Count > 0 )
			{
				Vector2 spwanPos = new Vector2( this.ActivePlayers[ 0 ].Position.X, this.ActivePlayers[ 0 ].Position.Y - 3 );
				LevelController.SpawnPickup( PickupType.Coin, spwanPos );

				if ( Input.KeyDown( Keys.LeftShift ) || Input.KeyDown( Keys.RightShift ) )
				{
					for ( int i = 0; i < 9; ++i )
						LevelController.SpawnPickup( PickupType.Coin, spwanPos );
				}
			}

			// Gives 20 loot to everyone
			if ( Input.KeyJustDown( Keys.F4 ) || Input.KeyJustDown( Keys.F5 ) )
				foreach ( Player p in this.AllPlayers )
				{
					// F4 gives the bonus to everyone; F5 skips non-bots, so only bots get it.
					if ( Input.KeyJustDown( Keys.F5 ) && !p.PlayerInstanceSettings.IsBot ) continue;
					p.CurrentLoot += 20;
					p.UnlockWeapons();
					p.FillAmmo( 1 );
					p.FillHealth( 1 );
				}

			// Add bot player
			if ( Input.KeyJustDown( Keys.F6 ) )
				AddNewBotPlayer();

			// Give 5 frags to all human players
			if ( Input.KeyJustDown( Keys.F8 ) )
				foreach ( Player p in this.AllPlayers ) if ( !p.IsBot ) p.Profile.Stats.KillsPlayer += 5;

			// Kill the first alive bot, credited to the first human player
			if ( Input.KeyJustDown( Keys.F12 ) )
				foreach ( Player human in this.AllPlayers )
					if ( !human.IsBot )
					{
						foreach ( Player bot in this.ActivePlayers )
							if ( bot.IsBot && bot.IsAlive )
							{
								bot.LastDamageSource = null;
								// Setting LastAttacker before Kill credits the kill to the first
								// human found in AllPlayers.
								bot.LastAttacker = human;
								bot.Kill();
								break;
							}
						break;
					}
		}

		/// <summary>
		/// Starts at a random index and wraps with modulo, so each active player is checked once in
		/// rotated order. Faction.None accepts any faction. With no active players the loop does
		/// not run, and the method returns false with a zero position.
		/// </summary>
		internal bool TryGetRandomPlayerPos( Faction faction, out Vector2 pos )
		{
			int n = Rand.Next( this.ActivePlayers.Count );
			for ( int i = 0; i < this.ActivePlayers.Count; ++i )
			{
				Player player = this.ActivePlayers[( n + i ) % this.ActivePlayers.Count];
				if ( !player.IsAlive ) continue;
				if ( faction != Faction.None )
					if ( faction != player.Faction )
						continue;
				pos = player.Position;
				return true;
			}
			pos = Vector2.Zero;
			return false;
		}

		/// <summary>
		/// Returns the first player in AllPlayers whose Profile compares equal to the one given, or
		/// null and false if there is none.
		/// </summary>
		internal bool TryGetPlayerForProfile( PlayerProfile profile, out Player player )
		{
			foreach ( Player p in this.AllPlayers )
			{
				if ( p.Profile == profile )
				{
					player = p;
					return true;
				}
			}
			player = null;
			return false;
		}

		/// <summary>
		/// Compares squared distances against maxDist squared, which avoids square roots. The test
		/// is strict, so a player exactly at maxDist is not chosen, and in a tie the earlier player
		/// is kept. Passing Faction.None excludes no faction. Returns null if nobody qualifies.
		/// </summary>
		public Player GetClosestTargetPlayer( Vector2 toPos, Faction notOfFaction, float maxDist = 9999f, Player skipPlayer = null )
		{
			float closest = maxDist * maxDist;
			Player best = null;

			foreach ( Player player in ActivePlayers )
			{
				if ( player == skipPlayer ) continue;
				if ( !player.IsAlive ) continue;
				if ( notOfFaction != Faction.None &&
					player.Faction == notOfFaction ) continue;
				
				Vector2 diff = player.Position - toPos;
				float distSquared = diff.LengthSquared();
				if ( distSquared < closest )
				{
					best = player;
					closest = distSquared;
				}
			}
			return best;
		}

		/// <summary>
		/// Same search over Enemies, without a skip parameter and without a default range.
		/// </summary>
		public Enemy GetClosestTargetEnemy( Vector2 toPos, Faction notOfFaction, float maxDist )
		{
			float closest = maxDist * maxDist;
			Enemy best = null;
			foreach ( Enemy e in Enemies )
			{
				if ( !e.IsAlive ) continue;
				if ( notOfFaction != Faction.None
					&& e.Faction == notOfFaction ) continue;
				Vector2 diff = e.Position - toPos;
				float distSquared = diff.LengthSquared();
				if ( distSquared < closest )
				{
					best = e;
					closest = distSquared;
				}
			}
			return best;
		}

		/// <summary>
		/// Runs only offline or on the host. It keeps adding bots until there are five bots or the
		/// non-AFK player count reaches MaxPlayers.
		/// </summary>
		public void FillEmptySlotsWithBots()
		{
			if ( IsNetworkEnabled && !Network.IsHost ) return;

			while ( GameStatus.Instance.GetBotCount() < 5 && GetActivePlayerCount() < GameStatus.Instance.Scenario.MaxPlayers )
				AddNewBotPlayer();
		}

		/// <summary>
		/// Kicks every bot except the alien king, and only offline or on the host.
		/// </summary>
		public void KickAllBots()
		{
			if ( IsNetworkEnabled && !Network.IsHost ) return;
			for ( int i = 0; i < AllPlayers.Count; ++i )
			{
				Player p = AllPlayers[i];
				if ( p.IsBot && !p.IsAlienKing )
				{
					SquareHeroesGame.Instance.KickPlayer( p, false );
					// Stepping i back re-examines slot i, which matters once the kick has removed
					// the player from AllPlayers and shifted the next player down.
					--i;
				}
			}
		}

		/// <summary>
		/// Counts every non-AFK player in AllPlayers, bots included.
		/// </summary>
		public int GetActivePlayerCount()
		{
			int activePlayerCount = 0;
			foreach ( var player in this.AllPlayers )
			{
				if ( player.IsAFK )
					continue;
				activePlayerCount++;
			}
			return activePlayerCount;
		}

		/// <summary>
		/// Creates a bot instance, registers it in GameStatus, then builds and spawns the player.
		/// Returns null on a network client or when five bots already exist. A null faction means
		/// the game's default faction.
		/// </summary>
		public Player AddNewBotPlayer( Faction? faction = null )
		{
			// Shouldn't be called on a client, only the host
			if ( IsNetworkEnabled && !Network.IsHost ) return null;

			// Max of 5 bots
			if ( GameStatus.Instance.GetBotCount() >= 5 ) return null;

			BotInstance botInstance = new BotInstance {
				Name = RandomNames.GetRandomName(),
				Skill = GameStatus.Instance.Scenario.BotSkill,
				Faction = faction != null ? faction.Value : GameStatus.Instance.GetDefaultFaction(),
				Seed = Rand.Next(),
				Character = GetUnusedBotCharacter()
			};
			PlayerInstanceSettings newPlayerInstance = PlayerInstanceSettings.CreateBot( botInstance, true );
			GameStatus.Instance.Players.Add( newPlayerInstance );

			// Must come before the id is copied, because CreatePlayerFromInstance assigns
			// NetworkId in network games.
			var player = CreatePlayerFromInstance( newPlayerInstance );
			botInstance.NetworkId = player.NetworkId;
			GameStatus.Instance.Scenario.Bots.Add( botInstance );
			var pos = LevelController.GetSpawnPos( player );
			if ( IsNetworkEnabled )
			{
				// A bot added before play has started moves the level into its countdown.
				if ( LevelController.LevelState < LevelState.InGame )
					LevelController.TransitionToCountingDownToLevelStart();

				Network.SendBotAdded( player );
			}
			LevelController.StartSpawningPlayer( player, pos, 0.4f );
			return player;
		}

		/// <summary>
		/// Casts the values 1 to 5 to TournamentCharacter, starting at a random offset and
		/// wrapping. For example, j = 3 tries 4, 5, 1, 2 and 3 in that order. The first value that
		/// no existing bot uses is returned; if all five are taken, Robot is returned.
		/// </summary>
		TournamentCharacter GetUnusedBotCharacter()
		{
			// Find random character in enum that is not the Robot and doesn't already have a bot
			int j = Rand.Next( 5 );
			for ( int i = 0; i < 5; ++i )
			{
				TournamentCharacter character = ( TournamentCharacter )( 1 + ( ( j + i ) % 5 ) );

				bool characterTaken = false;
				foreach ( Player p in AllPlayers )
				{
					if ( p.IsBot && p.PlayerInstanceSettings.BotInstance.Character == character )
					{
						characterTaken = true;
						break;
					}
				}

				if ( !characterTaken )
					return character;
			}

			return TournamentCharacter.Robot;
		}

		/// <summary>
		/// Builds a Player from an instance: it applies the profile, loads the settings, resolves
		/// the faction, assigns network ids, and finally adds the player to AllPlayers before
		/// calling OnAddedToLevel.
		/// </summary>
		public Player CreatePlayerFromInstance( PlayerInstanceSettings playerInst )
		{
			if ( playerInst.Profile != null )
				playerInst.ApplyPlayerProfile( playerInst.Profile );

			var settings = base.ParentGame.Content.Load<PlayerSettings>( playerInst.SettingsFile );

			// Make bot default character a slightly stronger robot
			if ( playerInst.IsBot && playerInst.BotInstance.Character == TournamentCharacter.Robot )
			{
				// Changes the loaded settings object before the entity is created, so only the
				// created player's starting values reflect it.
				settings.HitPointsMax = 400;
				settings.MaximumAmmo = 150;
			}

			// Work out faction
			if ( GameStatus.Instance.IsAnyTeamMode )
			{
				// first check if joining update has an faction already (otherwise we get default of None)
				if ( playerInst.Faction == Faction.None )
				{
					// next, see if a pending player team that was either in GameStatus or through a message was found
					if ( pendingPlayerTeams.ContainsKey( playerInst.NetworkGamerId ) )
					{
						playerInst.Faction = pendingPlayerTeams[playerInst.NetworkGamerId];
						pendingPlayerTeams.Remove( playerInst.NetworkGamerId );
					}
					// otherwise set default to red
					else
					{
						playerInst.Faction = Faction.Red;
					}
				}
			}
			else if ( GameStatus.Instance.IsKingslayerMode )
			{
				// In Kingslayer, every human and every bot but the alien king is put on Red. The
				// alien king keeps the faction it came with.
				if ( !playerInst.IsBot || playerInst.BotInstance.Character != TournamentCharacter.AlienKing )
				{
					// in kingslayer mode, don't allow the alien king to be on red faction
					playerInst.Faction = Faction.Red;
				}
			}
			else
			{
				// In modes without teams, every player has Faction.None.
				playerInst.Faction = Faction.None;
			}

			var player = settings.CreateEntity() as Player;
			player.Name = playerInst.PlayerName;
			player.PlayerInstanceSettings = playerInst;
			player.Initialize( this );

			if ( IsNetworkEnabled )
			{
				if ( playerInst.IsBot )
				{
					// host is responsible for bot ids
					if ( Network.IsHost && playerInst.NetworkGamerId < 1 )
					{
						player.NetworkId = NetworkLevelManager.AddBotPlayer( player );
					}
					else
					{
						player.NetworkId = NetworkLevelManager.AddBotPlayer( player, playerInst.NetworkGamerId );
					}
				}
				else
				{
					NetworkGamer gamer = playerInst.NetworkGamer;

					// hook the remote player to the player instance
					gamer.Tag = player;
					player.NetworkGamer = gamer;
					player.NetworkId = NetworkLevelManager.AddHumanPlayer( player );
				}

				// Writing the id back keeps the instance and the player in agreement for later
				// lookups by id.
				playerInst.NetworkGamerId = player.NetworkId;
			}

			// bots are always ready
			if ( player.IsBot )
				player.IsReady = true;

			AllPlayers.Add( player );
			player.OnAddedToLevel();
			return player;
		}

		/// <summary>
		/// Returns the position it was given, unchanged.
		/// </summary>
		public Vector2 SpawnPlayer( Player player, Vector2 spawnPos )
		{
			player.DoSpawn( spawnPos );
			return spawnPos;
		}

		/// <summary>
		/// Deactivates the player if needed, then drops it from AllPlayers.
		/// </summary>
		public void RemovePlayer( Player player )
		{
			if ( player.IsActivated )
				player.Deactivate();
			
			AllPlayers.Remove( player );
		}

		/// <summary>
		/// Shows a pooled explosion with a random rotation, shakes the camera, plays a sound and a
		/// distortion ring, then applies DoExplosionToEntity to enemies, active players, explodable
		/// entities and crates (if a crate manager exists).
		/// </summary>
		public void DoExplosion( SquareHeroesEntity source, SquareHeroesEntity aggressor, Vector2 position, float visualScale, float maxDamage, float damageFalloff, float distanceCutoff, Entity implement )
		{
			// explosion anim
			var explosion = explosions.Fetch();
			if ( explosion != null )
			{
				explosion.Position = position;
				explosion.Scale = new Vector2( visualScale );
				explosion.Rotation = (float)Rand.NextDouble() * MathHelper.TwoPi;
				explosion.Activate();
			}

			// camera shake
			float num_ticks = Vector2.Distance( position, camera.Position.AsVec2() );
			if ( num_ticks < 50 )
			{
				// The shake fades quadratically out to 50 units. For example, at 25 units t = 0.5,
				// so the strength is 0.25 times visualScale.
				var t = (50 - num_ticks) / 50;
				camera.DoShake( visualScale * t * t, 0.6f );
			}

			// explosion sound
			parentGame.Audio.PlayPseudo3D( Rand.NextDouble() < 0.5 ? "Explosion1" : "Explosion2", source );
			this.PostProcess.ActivateDistortionSprite( position, 2f, 0.5f, DistortSpriteType.Ring );

			// Damage players and entities
			this.Enemies.ForEach( en => DoExplosionToEntity( source, aggressor, en, position, maxDamage, damageFalloff, distanceCutoff, implement ) );
			this.ActivePlayers.ForEach( en => DoExplosionToEntity( source, aggressor, en, position, maxDamage, damageFalloff, distanceCutoff, implement ) );
			this.explodableEntities.ForEach( en => DoExplosionToEntity( source, aggressor, en, position, maxDamage, damageFalloff, distanceCutoff, implement ) );
			if ( crateManager != null )
				foreach ( Crate en in crateManager.Crates )
					DoExplosionToEntity( source, aggressor, en, position, maxDamage, damageFalloff, distanceCutoff, implement );
		}

		/// <summary>
		/// Fills and returns the single cached LevelStatus, so later calls overwrite the object a
		/// caller already holds. Seconds means different things by state: time elapsed in the
		/// countdown, time left in the match, or time until the next level; it is 0 in other
		/// states.
		/// </summary>
		public LevelStatus GetLevelStatus()
		{
			// create new levelstatus if one doesn't already exist
			if ( this.levelStatus == null ) this.levelStatus = new LevelStatus();

			// fill it with current state of level, entities etc
			this.levelStatus.LevelState = LevelController.LevelState;
			switch ( LevelController.LevelState )
			{
				case LevelState.CountingDownToStartGame:
					levelStatus.Seconds = LevelController.SecondsEllapsedTillMatchStart;
					break;

				case LevelState.InGame:
					levelStatus.Seconds = LevelController.SecondsRemainingTillMatchEnd;
					break;

				case LevelState.PostGame:
					levelStatus.Seconds = LevelController.SecondsTillNextLevel;
					break;

				default:
					levelStatus.Seconds = 0;
					break;
			}
			levelStatus.Faction = GameStatus.Instance.GetDefaultFaction();
			levelStatus.PlayerStates = LevelController.GetPlayerStates();
			if ( GameStatus.Instance.IsAnyGnomeMode )
			{
				levelStatus.GnomeSpawnManagerStatus = LevelController.GnomeSpawnManager.GetStatus();
				levelStatus.GnomeStatus = LevelController.GnomeSpawnManager.Gnome.GetGnomeStatus();
			}
			if ( crateManager != null )
			{
				levelStatus.CrateManagerStatus = crateManager.GetCurrentStatus();
			}
			levelStatus.IsFirstKillDone = LevelController.IsFirstKillDone;
			if ( GameStatus.Instance.IsAnyTeamMode )
			{
				// The byte cast keeps only the low eight bits of each team score.
				levelStatus.RedScore = ( byte )LevelController.GetFactionScore( Faction.Red );
				levelStatus.BlueScore = ( byte )LevelController.GetFactionScore( Faction.Blue );
			}

			// return it
			return levelStatus;
		}

		/// <summary>
		/// Must be called before Initialize, which applies the status once all players have been
		/// created.
		/// </summary>
		public void ApplyLevelStatusOnInitialize( LevelStatus levelStatus )
		{
			// just save for later, ready to apply during initialize
			this.levelStatus = levelStatus;
		}

		/// <summary>
		/// Considers only activated players and uses a strict distance test.
		/// </summary>
		public bool GetIsActivePlayerNearPos( Vector2 pos, float radius )
		{
			foreach ( Player p in this.AllPlayers )
			{
				if ( !p.IsActivated ) continue;
				if ( Vector2.Distance( p.Position, pos ) < radius )
					return true;
			}
			return false;
		}

		public int GetAlivePlayersInFaction( Faction faction )
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( p.Faction != faction ) continue;
				if ( !p.IsAlive ) continue;
				++count;
			}
			return count;
		}

		/// <summary>
		/// Sets up content, physics, post-processing, the base screen, the camera, the explosion
		/// pool and the players, in the order the existing comments require. It then applies any
		/// saved status and places the camera on the average spawn position.
		/// </summary>
		public override void Initialize( VelroviaGame game )
		{
			PreDrawGroup = PreDrawGroupHandler;

			parentGame = game;
			this.game = game as SquareHeroesGame;

			// Level content is rooted at levelContentBase combined with the level file's
			// directory.
			content = new ContentTracker( game.Services, game.UseSourceAssets );
			content.RootDirectory = Path.Combine( levelContentBase, levelContentPath );

			// setup physics
			Physics = new PhysicsSystem( this, LevelConstants.GravitationalAcceleration );

			PostProcess = new PostProcessManager();
			PostProcess.Initialise( this );

			// call base after physics setup
			base.Initialize( game );

			// create before entities so they can be traced
			Camera3D = camera = new Camera3D( base.ParentGame.Services );

			// add the level controller which is in charge of the level state (starting, in progress, ending, level)
			LevelController = base.GetEntity<LevelController>();

			// explosions
			var expSettings = parentGame.Content.Load<ExplosionSettings>( "Weapons/Explosion" );
			for ( int i = 0; i < 10; ++i )
			{
				var e = expSettings.CreateEntity() as Explosion;
				e.Initialize( this );
				e.Deactivated += OnExplosionDeactivated;
				explosions.Insert( e );
			}

			TextManager = new FloatingTextManager( this );

			crateManager = base.GetEntity<CrateManager>();
			// This is called once before players are created and again at the end, so entities
			// added during setup are processed into the level's lists.
			ProcessAddRemoves();

			foreach ( PlayerInstanceSettings pi in GameStatus.Instance.Players )
			{
				CreatePlayerFromInstance( pi );
			}
			// The saved status is applied only after players exist. The crate status is applied
			// without a null check on crateManager.
			if ( levelStatus != null )
			{
				LevelController.ApplyLevelStatus( levelStatus );

				if ( levelStatus.CrateManagerStatus != null )
				{
					crateManager.ApplyStatus( levelStatus.CrateManagerStatus );
				}
			}

			Vector2 avgPos = LevelController.GetAveragePlayerSpawnPosition();
			// The camera keeps its current Z but aims at the controller's default depth, so it
			// starts moving toward that depth from the first update.
			camera.Position = new Vector3( avgPos, camera.Position.Z );
			camera.TargetPos = new Vector3( avgPos, LevelController.DefaultCameraZ );

			RespawnText.Create( this );

			// auto-activate console
			ConsoleScreen consoleScreen = parentGame.GetScreen<ConsoleScreen>();
			if ( consoleScreen != null )
				consoleScreen.Activate();

			ProcessAddRemoves();
		}

		/// <summary>
		/// The network level manager is reset here as well as in the constructor, so each level
		/// starts and ends with a clean id registry.
		/// </summary>
		public override void Deinitialize()
		{
			base.Deinitialize();
			NetworkLevelManager.Reset();
			PostProcess.Deinitialize();
		}

		public override void Update( float dt )
		{
			// While paused, only the camera is updated; gameplay, input and the explodable lists
			// wait.
			if ( IsLevelPaused )
			{
				camera.Update( dt );
				return;
			}

			HandleTweakKeys();

			base.Update( dt );

			if ( !IsHumanPlayerInputDisabled )
				DetectPlayerDropInRespawn();

			if ( !IsCameraControllerDisabled )
				ControlCamera( dt );

			// Replacement bots are considered only on the host or offline, in game, with auto-fill
			// and the replace option enabled, and never in tournament, co-op or stay-alive modes.
			if ( GameStatus.Instance.IsHostOrOffline && GameStatus.Instance.Scenario.AutoFillBots && GameStatus.Instance.Options.ReplaceInactivePlayersWithBots && !GameStatus.Instance.IsTournament && !GameStatus.Instance.IsAnyCoopMode && !GameStatus.Instance.IsAnyStayAliveMode && LevelController.IsInGame )
				AddReplacementBots();

			// Add or remove any explodable entties.. these are treated specially to avoid the explosion update iterating throug entitie lists while
			// elements are added/removed.
			if ( explodableEntitiesToAdd.Count > 0 )
			{
				// Adds are applied before removes, so an entity both added and removed in the same
				// frame ends up removed.
				foreach ( var e in explodableEntitiesToAdd )
					explodableEntities.Add( e );
				explodableEntitiesToAdd.Clear();
			}

			if ( explodableEntitiesToRemove.Count > 0 )
			{
				foreach ( var e in explodableEntitiesToRemove )
					explodableEntities.Remove( e );
				explodableEntitiesToRemove.Clear();
			}

			camera.Update( dt );
			PostProcess.Update( dt );
		}

		/// <summary>
		/// Queued and applied in the next Update, so an explosion in progress never sees the list
		/// change.
		/// </summary>
		public void AddExplodableEntity( SquareHeroesEntity e )
		{
			explodableEntitiesToAdd.Add( e );
		}

		public void RemoveExplodableEntity( SquareHeroesEntity e )
		{
			explodableEntitiesToRemove.Add( e );
		}

		/// <summary>
		/// Counts bots, active humans and AFK humans who have no replacement yet. If there is room,
		/// it adds one temporary bot in the faction of the first such AFK human. At most one bot is
		/// added per call. For example, with MaxPlayers 4, one bot, two active humans and one
		/// uncovered AFK human: 1 + 2 &lt; 4, so one bot is added.
		/// </summary>
		void AddReplacementBots()
		{
			int num = this.AllPlayers.Count;
			int bots = 0;
			int numAFKs = 0;
			int numActive = 0;
			for ( int j = 0 ; j < num ; ++j )
			{
				Player player = this.AllPlayers[ j ];
				if ( player.IsBot )
				{
					++bots;
					continue;
				}
				if ( !player.IsAFK )
				{
					numActive++;
					continue;
				}
				if ( player.ReplacementBot == null )
					++numAFKs;
			}
			// Stops when there are already five bots, when no AFK human lacks a replacement, or
			// when bots and active humans already fill MaxPlayers.
			if ( bots >= 5 || numAFKs <= 0 || ( bots + numActive ) >= GameStatus.Instance.Scenario.MaxPlayers )
				return;

			for ( int j = 0 ; j < num ; ++j )
			{
				Player player = this.AllPlayers[ j ];
				if ( !player.IsAFK || player.ReplacementBot != null )
					continue;

				Player replacementBot = AddNewBotPlayer( player.Faction );

				// AddNewBotPlayer returns null on clients or at the bot limit; in that case the
				// AFK player is left without a replacement.
				if ( replacementBot == null ) break;

				player.ReplacementBot = replacementBot;
				player.ReplacementBot.PlayerInstanceSettings.BotInstance.IsTemporary = true;
				break;
			}
		}

		/// <summary>
		/// Scans every entity and returns a new list on each call.
		/// </summary>
		internal List<LevelMarker> GetLevelMarkersOfType( LevelMarkerType levelMarkerType )
		{
			List<LevelMarker> found = new List<LevelMarker>();

			foreach ( Entity e in this.AllEntities )
			{
				LevelMarker lm = e as LevelMarker;
				if ( lm != null && lm.MarkerType == levelMarkerType )
				{
					found.Add( lm );
				}
			}

			return found;
		}

		internal int GetHumanPlayerCount()
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( p.IsBot ) continue;
				++count;
			}
			return count;
		}

		internal int GetLocalHumanPlayerCount()
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( !p.IsLocalHumanPlayer ) continue;
				++count;
			}
			return count;
		}

		/// <summary>
		/// Counts only remote, human, ready players.
		/// </summary>
		internal int GetRemoteHumanPlayerReadyCount()
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( !p.IsRemoteNetworkPlayer ) continue;
				if ( !p.IsHuman ) continue;
				if ( !p.IsReady ) continue;
				++count;
			}
			return count;
		}

		internal int GetHumanPlayerInFactionCount( Faction faction )
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( p.IsBot ) continue;
				if ( p.Faction != faction ) continue;
				++count;
			}
			return count;
		}

		internal int GetPlayersInFactionCount( Faction faction )
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( p.Faction != faction ) continue;
				++count;
			}
			return count;
		}

		internal int GetBotsExcludingKingCount()
		{
			int count = 0;
			foreach ( Player p in this.AllPlayers )
			{
				if ( !p.IsBot || p.IsAlienKing ) continue;
				++count;
			}
			return count;
		}

		/// <summary>
		/// Bots always switch. A human's first switch is always allowed. Later switches are refused
		/// if the target faction already has at least as many humans as faction.Next(). The counter
		/// grows only when a switch is accepted.
		/// </summary>
		internal void OnSwitchTeamsRequested( Player player, Faction faction )
		{
			if ( !player.IsBot )
			{
				int count = 0;
				playerTeamChangeCount.TryGetValue( player, out count );
				// For example, a second request to join a faction with 2 humans, when the next
				// faction has 1, is refused and leaves the count at 1.
				if ( count >= 1 && GetHumanPlayerInFactionCount( faction ) >= GetHumanPlayerInFactionCount( faction.Next() ) )
					return;
				playerTeamChangeCount[player] = ++count;
			}
			player.SwitchTeamsTo( faction, true );
		}

		/// <summary>
		/// Drawing is skipped until TotalTime reaches 0.05. After that, base drawing is wrapped in
		/// the post-process passes when post-processing is enabled.
		/// </summary>
		public override void Draw( SpriteBatch spriteBatch )
		{
			// 2-frames to fix stupid draw bug
			if ( TotalTime < 0.05f ) return;

			if ( PostProcess.IsEnabled )
				PostProcess.PreDraw();

			base.Draw( spriteBatch );

			if ( PostProcess.IsEnabled )
				PostProcess.PostDraw();
		}
	}
}
