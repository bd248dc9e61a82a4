/*
 * Runs the beatmap selection screen for both play and edit. The constructor loads beatmaps, builds
 * every sprite, subscribes to GameBase's static input events and makes an initial selection;
 * Dispose removes those subscriptions. Update lays out the beatmap tree every frame, tracks the
 * hovered row, runs the random roulette and auto-loads a difficulty hovered for over a second.
 * HoverLoad makes one row current: it expands groups, sets BeatmapManager.Current, starts the
 * audio preview and highlights the row. ShowScores then rebuilds the local or online scoreboard.
 * Most handlers share hoverIndex, the hoverLastLoaded indexes, searchMode and rouletteActive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Scoring;
using osu.Graphics.Sprites;
using osu.Graphics.UserInterface;
using osu.Managers;
using osu.Online;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using MenuItem = osu.GameplayElements.Beatmaps.MenuItem;

namespace osu.GameModes
{
	/// <summary>
	/// A DrawableGameComponent whose constructor does all the setup. If no usable beatmaps exist,
	/// the constructor sets Exiting, and Update, Draw and Initialize then do nothing.
	/// </summary>
	internal class SongSelectionMenu : DrawableGameComponent
	{
		/// <summary>
		/// Handles any click. hoverActualCount is -1 unless Update saw the mouse over a visible
		/// tree row this frame. Update returns before its row loop while the popup is open, so any
		/// click made then reaches the last branch and closes the popup. On a row, the first
		/// right-click loads the row if it is not yet the loaded one. A right-click on the already
		/// loaded row opens the popup.
		/// </summary>
		private void GameBase_OnClick(object sender, EventArgs e)
		{
			if (GameBase.mouseRight == ButtonState.Pressed && this.hoverActualCount >= 0)
			{
				if (this.popupMenuActive)
				{
					this.TogglePopup();
				}
				if (!this.hoverCurrent)
				{
					this.HoverLoad();
					return;
				}
				this.TogglePopup();
				return;
			}
			else if (this.popupMenuActive)
			{
				this.TogglePopup();
			}
		}

		/// <summary>
		/// Opens or closes the three-button context menu. While it is open, IgnoreHover stops other
		/// sprites from reacting. Update also freezes the tree until it closes.
		/// </summary>
		private void TogglePopup()
		{
			this.popupMenuActive = !this.popupMenuActive;
			Console.WriteLine("popup is " + this.popupMenuActive);
			if (this.popupMenuActive)
			{
				this.spriteManager.IgnoreHover = true;
				// The mouse position is divided by WindowRatio to get layout coordinates. The menu
				// is 80 wide and 60 tall, so it opens to the left or upward when the mouse is past
				// the window's centre. Example: ratio 1 in an 800x600 window, mouse at (600,400):
				// x 600 becomes 520 and y 400 becomes 340. The buttons then sit at y 340, 360 and
				// 380.
				int y = (int)(GameBase.MousePosition.Y / GameBase.WindowRatio);
				int x = (int)(GameBase.MousePosition.X / GameBase.WindowRatio);
				int spacing = 20;
				if (GameBase.MousePosition.X > GameBase.WindowWidth / 2)
				{
					x -= 80;
				}
				if (GameBase.MousePosition.Y > GameBase.WindowHeight / 2)
				{
					y -= 60;
				}
				// A single Transformation instance is shared by every sprite of all three buttons,
				// so they fade in together over 200 ms.
				Transformation fadeIn = new Transformation(TransformationType.Fade, 0f, 1f, GameBase.Time, GameBase.Time + 200);
				this.popupMenuButtons.Add(new pButton(this.spriteManager, "Add to FavA", new Vector2(x, y), new Vector2(80f, 20f), 0.9f, Color.DarkSlateBlue, new EventHandler(this.optionAddFavouriteA)));
				y += spacing;
				this.popupMenuButtons.Add(new pButton(this.spriteManager, "Add to FavB", new Vector2(x, y), new Vector2(80f, 20f), 0.9f, Color.DarkSlateBlue, new EventHandler(this.optionAddFavouriteB)));
				y += spacing;
				// In a favourites tab the third button only takes the map off that list, so it
				// reads "Remove". Elsewhere optionDeleteBeatmap deletes the folder from disk.
				this.popupMenuButtons.Add(new pButton(this.spriteManager, (BeatmapTreeManager.CurrentSortMode == TreeSortMode.FavouritesA || BeatmapTreeManager.CurrentSortMode == TreeSortMode.FavouritesB) ? "Remove" : "Delete", new Vector2(x, y), new Vector2(80f, 20f), 0.9f, Color.DarkSlateBlue, new EventHandler(this.optionDeleteBeatmap)));
				using (List<pButton>.Enumerator buttons = this.popupMenuButtons.GetEnumerator())
				{
					while (buttons.MoveNext())
					{
						using (List<pSprite>.Enumerator sprites = buttons.Current.sprites.GetEnumerator())
						{
							while (sprites.MoveNext())
							{
								sprites.Current.Transformations.Add(fadeIn);
							}
						}
					}
					return;
				}
			}
			// Closing fades every popup sprite out over 200 ms and lets hover work again. The list
			// is then emptied, so the next opening builds fresh buttons.
			this.spriteManager.IgnoreHover = false;
			Transformation fadeOut = new Transformation(TransformationType.Fade, 1f, 0f, GameBase.Time, GameBase.Time + 200);
			foreach (pButton current in this.popupMenuButtons)
			{
				using (List<pSprite>.Enumerator sprites = current.sprites.GetEnumerator())
				{
					while (sprites.MoveNext())
					{
						pSprite sprite = sprites.Current;
						sprite.Transformations.Add(fadeOut);
						sprite.AlwaysDraw = false;
					}
				}
			}
			this.popupMenuButtons.Clear();
		}

		/// <summary>
		/// Adds the checksum of every available beatmap in the current beatmap's folder, so all
		/// difficulties of the song join FavouritesA. Checksums already in the list are skipped, so
		/// repeat clicks add nothing. The popup and the options list share this handler.
		/// buttonOptions_OnClick is a toggle, so it is called only while the options list is
		/// showing, to hide it.
		/// </summary>
		private void optionAddFavouriteA(object sender, EventArgs e)
		{
			List<Beatmap> list = BeatmapManager.BeatmapAvailable.FindAll((Beatmap b) => b.ContainingFolder == BeatmapManager.Current.ContainingFolder);
			foreach (Beatmap current in list)
			{
				if (!GameBase.FavouritesA.Contains(current.BeatmapChecksum))
				{
					GameBase.FavouritesA.Add(current.BeatmapChecksum);
				}
			}
			GameBase.ShowMessage("Added " + BeatmapManager.Current.SortTitle + " to FavouritesA", Color.LimeGreen, 3000);
			if (this.buttonOptionsVisible)
			{
				this.buttonOptions_OnClick(null, null);
			}
		}

		/// <summary>
		/// Same as optionAddFavouriteA but for FavouritesB. Entries are keyed by checksum, and
		/// every difficulty in the current folder is added once.
		/// </summary>
		private void optionAddFavouriteB(object sender, EventArgs e)
		{
			List<Beatmap> list = BeatmapManager.BeatmapAvailable.FindAll((Beatmap b) => b.ContainingFolder == BeatmapManager.Current.ContainingFolder);
			foreach (Beatmap current in list)
			{
				if (!GameBase.FavouritesB.Contains(current.BeatmapChecksum))
				{
					GameBase.FavouritesB.Add(current.BeatmapChecksum);
				}
			}
			GameBase.ShowMessage("Added " + BeatmapManager.Current.SortTitle + " to FavouritesB", Color.LimeGreen, 3000);
			if (this.buttonOptionsVisible)
			{
				this.buttonOptions_OnClick(null, null);
			}
		}

		/// <summary>
		/// Has three outcomes. In the FavouritesA or FavouritesB tab, when the current map is in
		/// that list, all difficulties of the folder are removed from it and the tab is reloaded so
		/// their rows vanish. Otherwise the user is asked to confirm, and the whole folder is
		/// deleted from disk. Also bound to the Delete key and the options list.
		/// </summary>
		private void optionDeleteBeatmap(object sender, EventArgs e)
		{
			if (TreeSortMode.FavouritesA == BeatmapTreeManager.CurrentSortMode && GameBase.FavouritesA.Contains(BeatmapManager.Current.BeatmapChecksum))
			{
				List<Beatmap> list = BeatmapManager.BeatmapAvailable.FindAll((Beatmap b) => b.ContainingFolder == BeatmapManager.Current.ContainingFolder);
				foreach (Beatmap current in list)
				{
					if (GameBase.FavouritesA.Contains(current.BeatmapChecksum))
					{
						GameBase.FavouritesA.Remove(current.BeatmapChecksum);
					}
				}
				if (this.buttonOptionsVisible)
				{
					this.buttonOptions_OnClick(null, null);
				}
				GameBase.ShowMessage("Removed " + BeatmapManager.Current.SortTitle + " from FavouritesA", Color.OrangeRed, 3000);
				// The tree is rebuilt from the edited list. Row indexes from before this call are
				// no longer valid afterwards.
				this.LoadTree(TreeSortMode.FavouritesA);
				return;
			}
			else if (TreeSortMode.FavouritesB == BeatmapTreeManager.CurrentSortMode && GameBase.FavouritesB.Contains(BeatmapManager.Current.BeatmapChecksum))
			{
				List<Beatmap> list = BeatmapManager.BeatmapAvailable.FindAll((Beatmap b) => b.ContainingFolder == BeatmapManager.Current.ContainingFolder);
				foreach (Beatmap current in list)
				{
					if (GameBase.FavouritesB.Contains(current.BeatmapChecksum))
					{
						GameBase.FavouritesB.Remove(current.BeatmapChecksum);
					}
				}
				this.LoadTree(TreeSortMode.FavouritesB);
				GameBase.ShowMessage("Removed " + BeatmapManager.Current.SortTitle + " from FavouritesB", Color.OrangeRed, 3000);
				if (this.buttonOptionsVisible)
				{
					this.buttonOptions_OnClick(null, null);
				}
				return;
			}
			else
			{
				// Leaves fullscreen before showing the modal dialog, and the matching check below
				// re-enters it whatever the answer. The setting is read both times, so it must not
				// change in between.
				if (ConfigManager.sFullscreen)
				{
					GameBase.ToggleFullscreen();
				}
				if (DialogResult.Yes == MessageBox.Show("Are you sure you wish to delete this beatmap from disk?", "osu!", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
				{
					// The preview track is loaded from Current.AudioFilename, which lives in this
					// folder. It is released before the recursive Directory.Delete removes the
					// folder.
					AudioEngine.FreeMusic();
					Directory.Delete(BeatmapManager.Current.ContainingFolder, true);
					GameBase.ShowMessage("Deleted " + BeatmapManager.Current.DisplayTitle + " from disk!", Color.Red, 3000);
					// After the delete, Current points at the first entry of the old list. Refresh
					// then re-runs the constructor with forceRefresh set, so the beatmap list is
					// reprocessed without the deleted folder.
					BeatmapManager.Current = BeatmapManager.BeatmapAvailable[0];
					SongSelectionMenu.Refresh();
				}
				if (ConfigManager.sFullscreen)
				{
					GameBase.ToggleFullscreen();
					return;
				}
				return;
			}
		}

		/// <summary>
		/// Only reachable from the options list, which is open at that moment. The
		/// buttonOptions_OnClick toggle therefore hides it. Reloading the current tab redraws rows
		/// that depended on the unplayed list.
		/// </summary>
		private void optionClearUnplayed(object sender, EventArgs e)
		{
			GameBase.NewFiles.Clear();
			GameBase.ShowMessage("Cleared all songs from unplayed list.", Color.SkyBlue, 3000);
			this.buttonOptions_OnClick(null, null);
			this.LoadTree(BeatmapTreeManager.CurrentSortMode);
		}

		/// <summary>
		/// Toggles the four option buttons. Each button starts its animation 50 ms after the one
		/// before, so with four buttons they begin at t, t+50, t+100 and t+150, each lasting 300
		/// ms. Alpha and position start from the sprite's current values, so reversing the toggle
		/// mid-animation continues from where it is.
		/// </summary>
		private void buttonOptions_OnClick(object sender, EventArgs e)
		{
			this.buttonOptionsVisible = !this.buttonOptionsVisible;
			int time = GameBase.Time;
			bool first = true;
			if (this.buttonOptionsVisible)
			{
				using (List<pButton>.Enumerator buttons = this.optionButtons.GetEnumerator())
				{
					while (buttons.MoveNext())
					{
						using (List<pSprite>.Enumerator sprites = buttons.Current.sprites.GetEnumerator())
						{
							while (sprites.MoveNext())
							{
								pSprite sprite = sprites.Current;
								Transformation fadeIn = new Transformation
								{
									Type = TransformationType.Movement | TransformationType.Fade,
									StartAlpha = sprite.CurrentColour.A / 255f,
									EndAlpha = 1f,
									StartPosition = sprite.StartPosition + (first ? Vector2.Zero : new Vector2(0f, 12f)),
									EndPosition = sprite.StartPosition,
									Time1 = time,
									Time2 = time + 300,
									Easing = EasingTypes.In
								};
								sprite.Transformations.Add(fadeIn);
							}
						}
						first = false;
						time += 50;
					}
					return;
				}
			}
			foreach (pButton button in this.optionButtons)
			{
				foreach (pSprite sprite in button.sprites)
				{
					// Hiding slides each sprite 10 px right from wherever it is now while fading
					// to zero, with the same 50 ms stagger.
					Transformation fadeOut = new Transformation
					{
						Type = TransformationType.Movement | TransformationType.Fade,
						StartAlpha = sprite.CurrentColour.A / 255f,
						EndAlpha = 0f,
						StartPosition = sprite.CurrentPosition,
						EndPosition = sprite.CurrentPosition + new Vector2(10f, 0f),
						Time1 = time,
						Time2 = time + 300,
						Easing = EasingTypes.In
					};
					sprite.Transformations.Add(fadeOut);
				}
				time += 50;
			}
		}

		/// <summary>
		/// Whether modNoFail is visible decides if the panel counts as open. Opening fades in only
		/// the background; SetMods then fades each mod button to its on or off alpha.
		/// </summary>
		private void buttonMods_OnClick(object sender, EventArgs e)
		{
			if (this.modNoFail.IsVisible)
			{
				this.modBackground.FadeOut(100);
				this.modNoFail.FadeOut(100);
				this.modEasy.FadeOut(100);
				this.modHidden.FadeOut(100);
				this.modNoVideo.FadeOut(100);
				this.modHidden.FadeOut(100);
				this.modSuddenDeath.FadeOut(100);
				this.modHardRock.FadeOut(100);
				this.modDoubleTime.FadeOut(100);
				return;
			}
			this.modBackground.FadeIn(100);
			this.SetMods();
		}

		private void buttonRandom_OnClick(object sender, EventArgs e)
		{
			this.StartRoulette();
		}

		/// <summary>
		/// TagNumeric on the tab sprite holds the TreeSortMode value set in the constructor.
		/// Clicking the active tab does nothing. Any other tab stops the roulette, leaves search
		/// mode and forgets the tab that was open before the search.
		/// </summary>
		private void tab_OnClick(object sender, EventArgs e)
		{
			if (BeatmapTreeManager.CurrentSortMode == (TreeSortMode)((pSprite)sender).TagNumeric)
			{
				return;
			}
			this.rouletteActive = false;
			this.ResetSearch();
			this.beforeSearch = TreeSortMode.None;
			this.LoadTree((TreeSortMode)((pSprite)sender).TagNumeric);
		}

		/// <summary>
		/// Does nothing outside search mode. It puts back the placeholder text and slides the
		/// background up from y 54 to 46 while fading it to 0.4 alpha over 200 ms. The fade starts
		/// from the background's current alpha, so it blends with a ShowSearch still in progress.
		/// </summary>
		private void ResetSearch()
		{
			if (!this.searchMode)
			{
				return;
			}
			this.searchMode = false;
			this.searchQuery.Text = "type to begin!";
			Transformation transformation = new Transformation(TransformationType.Movement | TransformationType.Fade, this.searchBackground.CurrentColour.A / 255f, 0.4f, GameBase.Time, GameBase.Time + 200);
			transformation.StartPosition = new Vector2(626f, 54f);
			transformation.EndPosition = new Vector2(626f, 46f);
			transformation.Easing = EasingTypes.In;
			this.searchBackground.Transformations.Add(transformation);
			this.searchInfo.FadeOut(200);
		}

		/// <summary>
		/// The reverse of ResetSearch: slides the background down from y 46 to 54 and fades it to
		/// 0.95 alpha over 300 ms. The searchMode guard stops a repeat call from restarting the
		/// animation on every keystroke.
		/// </summary>
		private void ShowSearch()
		{
			if (this.searchMode)
			{
				return;
			}
			Transformation transformation = new Transformation(TransformationType.Movement | TransformationType.Fade, this.searchBackground.CurrentColour.A / 255f, 0.95f, GameBase.Time, GameBase.Time + 300);
			transformation.StartPosition = new Vector2(626f, 46f);
			transformation.EndPosition = new Vector2(626f, 54f);
			transformation.Easing = EasingTypes.In;
			this.searchInfo.FadeIn(300);
			this.searchBackground.Transformations.Add(transformation);
			this.searchMode = true;
		}

		/// <summary>
		/// Replaces the tree with a newly sorted one. Indexes into MenuItems refer to the old list,
		/// so the hover, loaded and open indexes are all reset here. Callers must select a row
		/// again afterwards.
		/// </summary>
		private void LoadTree(TreeSortMode sort)
		{
			if (sort == TreeSortMode.None)
			{
				sort = TreeSortMode.All;
			}
			this.firstMove = true;
			this.hoverIndex = -1;
			this.hoverLastLoaded1 = -1;
			this.hoverLastLoaded0 = -1;
			this.openLevel = 0;
			// Tab styling changes only when the mode differs from the last one loaded. The
			// selected tab turns pale with dark text and is raised 0.09 in depth. Every other tab
			// goes back to crimson, just beneath its own label.
			if (sort != this.loadedMode)
			{
				for (int i = 0; i < this.Tabs.Count; i++)
				{
					if (this.Tabs[i][0].TagNumeric == (int)sort)
					{
						this.Tabs[i][0].FadeColour(Color.AliceBlue, 100);
						this.Tabs[i][1].FadeColour(Color.Black, 100);
						this.Tabs[i][0].Depth += 0.09f;
					}
					else
					{
						this.Tabs[i][0].FadeColour(Color.Crimson, 400);
						this.Tabs[i][1].FadeColour(Color.White, 400);
						this.Tabs[i][0].Depth = this.Tabs[i][1].Depth - 0.1f;
					}
				}
			}
			this.loadedMode = sort;
			// Sprites of the previous tree fade out over 500 ms instead of being removed at once.
			if (BeatmapTreeManager.TreeSprites != null)
			{
				foreach (pSprite sprite in BeatmapTreeManager.TreeSprites)
				{
					sprite.FadeOut(500);
					sprite.AlwaysDraw = false;
				}
			}
			BeatmapTreeManager.SortTree(sort, !this.PlayMode);
			// Every new row sprite is wired to pb_OnClick and added to this screen's sprite
			// manager. firstMove makes the next Update place the rows directly instead of tweening
			// them from wherever they were.
			foreach (pSprite sprite in BeatmapTreeManager.TreeSprites)
			{
				sprite.OnClick += new EventHandler(this.pb_OnClick);
				sprite.IsClickable = true;
				this.spriteManager.Add(sprite);
			}
			this.firstMove = true;
		}

		/// <summary>
		/// Steps to the previous group. Starting just above openLevel, the index of the expanded
		/// root, it searches upward for a collapsed root (level 0) that has children and opens it
		/// with HoverLoad. Example: openLevel 10 with roots at 4 and 7 opens 7. Nothing happens if
		/// there is no such root.
		/// </summary>
		private void GameBase_OnMouseWheelUp(object sender, EventArgs e)
		{
			for (int i = this.openLevel - 1; i >= 0; i--)
			{
				MenuItem menuItem = BeatmapTreeManager.MenuItems[i];
				if (menuItem.Level == 0 && menuItem.ChildrenHidden && menuItem.Children.Count > 0)
				{
					this.hoverIndex = i;
					this.HoverLoad();
					break;
				}
			}
		}

		/// <summary>
		/// Mirrors the wheel-up handler and searches downward from the row after openLevel.
		/// Example: openLevel 10 with roots at 14 and 20 opens 14.
		/// </summary>
		private void GameBase_OnMouseWheelDown(object sender, EventArgs e)
		{
			for (int i = this.openLevel + 1; i < BeatmapTreeManager.MenuItems.Count; i++)
			{
				MenuItem menuItem = BeatmapTreeManager.MenuItems[i];
				if (menuItem.Level == 0 && menuItem.ChildrenHidden && menuItem.Children.Count > 0)
				{
					this.hoverIndex = i;
					this.HoverLoad();
					break;
				}
			}
		}

		private void rankRefresh_OnClick(object sender, EventArgs e)
		{
			this.RefreshScores();
		}

		private void rankNext_OnClick(object sender, EventArgs e)
		{
			this.NextPage();
		}

		private void rankPrev_OnClick(object sender, EventArgs e)
		{
			this.PrevPage();
		}

		/// <summary>
		/// The toggle's texture and tooltip show the mode a click would switch to, not the current
		/// one. Local scores are not paged, so switching to them resets the page to 0.
		/// </summary>
		private void rankModeToggle_OnClick(object sender, EventArgs e)
		{
			this.OnlineScoreDisplay = !this.OnlineScoreDisplay;
			this.rankModeToggle.Texture = (this.OnlineScoreDisplay ? this.s_RankOffline : this.s_RankOnline);
			this.rankModeToggle.ToolTip = (this.OnlineScoreDisplay ? "Switch to local scoreboard" : "Switch to online scoreboard");
			if (!this.OnlineScoreDisplay)
			{
				this.ScorePage = 0;
			}
			this.ShowScores();
		}

		/// <summary>
		/// Brings every mod button's alpha and scale into line with ModManager's flags. Called when
		/// the mod panel opens.
		/// </summary>
		private void SetMods()
		{
			SongSelectionMenu.modSet(this.modNoFail, ModManager.CheckActive(Mods.NoFail));
			SongSelectionMenu.modSet(this.modEasy, ModManager.CheckActive(Mods.EasyMode));
			SongSelectionMenu.modSet(this.modNoVideo, ModManager.CheckActive(Mods.NoVideo));
			SongSelectionMenu.modSet(this.modHidden, ModManager.CheckActive(Mods.Hidden));
			SongSelectionMenu.modSet(this.modSuddenDeath, ModManager.CheckActive(Mods.SuddenDeath));
			SongSelectionMenu.modSet(this.modDoubleTime, ModManager.CheckActive(Mods.DoubleTime));
			SongSelectionMenu.modSet(this.modHardRock, ModManager.CheckActive(Mods.HardRock));
		}

		/// <summary>
		/// Animates one mod button to its on or off look, starting from its current alpha and
		/// scale. On: alpha goes to 1 and scale grows to 1.16 over 120 ms. The hover effect is
		/// removed so hovering cannot pull it back. Off: alpha goes to 0.7, scale returns to 1, and
		/// a 0.6 to 0.8 hover fade is attached.
		/// </summary>
		private static void modSet(pSprite modButton, bool status)
		{
			Transformation transformation = new Transformation(TransformationType.Fade, modButton.CurrentColour.A / 255f, status ? 1f : 0.7f, GameBase.Time, GameBase.Time + 200);
			modButton.Transformations.Add(transformation);
			float currentScale = modButton.CurrentScale;
			if (status)
			{
				Transformation grow = new Transformation(TransformationType.Scale, currentScale, 1.16f, GameBase.Time, GameBase.Time + 120);
				grow.Easing = EasingTypes.In;
				modButton.Transformations.Add(grow);
				modButton.HoverEffect = null;
				return;
			}
			Transformation shrink = new Transformation(TransformationType.Scale, currentScale, 1f, GameBase.Time, GameBase.Time + 120);
			shrink.Easing = EasingTypes.Out;
			modButton.Transformations.Add(shrink);
			modButton.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 0.8f, 0, 80);
		}

		/// <summary>
		/// NoFail and SuddenDeath are kept apart: after NoFail is toggled, SuddenDeath is switched
		/// off if it was on. modSuddenDeath_OnClick does the reverse.
		/// </summary>
		private void modNoFail_OnClick(object sender, EventArgs e)
		{
			ModManager.ModNoFail = !ModManager.ModNoFail;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModNoFail);
			if (ModManager.ModSuddenDeath)
			{
				ModManager.ModSuddenDeath = !ModManager.ModSuddenDeath;
				SongSelectionMenu.modSet(this.modSuddenDeath, ModManager.ModSuddenDeath);
			}
		}

		/// <summary>
		/// EasyMode and HardRock are paired the same way: toggling Easy switches HardRock off if it
		/// was on.
		/// </summary>
		private void modEasyMode_OnClick(object sender, EventArgs e)
		{
			ModManager.ModEasyMode = !ModManager.ModEasyMode;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModEasyMode);
			if (ModManager.ModHardRock)
			{
				ModManager.ModHardRock = !ModManager.ModHardRock;
				SongSelectionMenu.modSet(this.modHardRock, ModManager.ModHardRock);
			}
		}

		/// <summary>
		/// Hidden, DoubleTime and NoVideo are plain static toggles with no partner mod.
		/// </summary>
		private static void modHidden_OnClick(object sender, EventArgs e)
		{
			ModManager.ModHidden = !ModManager.ModHidden;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModHidden);
		}

		private void modHardRock_OnClick(object sender, EventArgs e)
		{
			ModManager.ModHardRock = !ModManager.ModHardRock;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModHardRock);
			if (ModManager.ModEasyMode)
			{
				ModManager.ModEasyMode = !ModManager.ModEasyMode;
				SongSelectionMenu.modSet(this.modEasy, ModManager.ModEasyMode);
			}
		}

		private void modSuddenDeath_OnClick(object sender, EventArgs e)
		{
			ModManager.ModSuddenDeath = !ModManager.ModSuddenDeath;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModSuddenDeath);
			if (ModManager.ModNoFail)
			{
				ModManager.ModNoFail = !ModManager.ModNoFail;
				SongSelectionMenu.modSet(this.modNoFail, ModManager.ModNoFail);
			}
		}

		private static void modDoubleTime_OnClick(object sender, EventArgs e)
		{
			ModManager.ModDoubleTime = !ModManager.ModDoubleTime;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModDoubleTime);
		}

		private static void modNoVideo_OnClick(object sender, EventArgs e)
		{
			ModManager.ModNoVideo = !ModManager.ModNoVideo;
			SongSelectionMenu.modSet((pSprite)sender, ModManager.ModNoVideo);
		}

		/// <summary>
		/// Disables the clickable logo and moves both animated copies off-screen to (900,900)
		/// before asking Start to change mode.
		/// </summary>
		private void start_OnClick(object sender, EventArgs e)
		{
			this.s_Osu2.IsClickable = false;
			this.s_Osu.CurrentPosition = new Vector2(900f, 900f);
			this.s_Osu1.CurrentPosition = new Vector2(900f, 900f);
			this.Start();
		}

		/// <summary>
		/// continuePlayback is set before the mode change, so the menu is entered with the preview
		/// flag on.
		/// </summary>
		private static void back_OnClick(object sender, EventArgs e)
		{
			AudioEngine.continuePlayback = true;
			AudioEngine.PlaySample(AudioEngine.s_MenuBack);
			GameBase.Instance.ChangeMode(GameStates.Menu);
		}

		/// <summary>
		/// Called for each key press and for key repeats; first is true only on the initial press.
		/// Up and down wrap around the list. With 10 rows, up from 0 gives (10+0-1)%10 = 9, and
		/// down from 9 gives 0. keyCache = 600 makes HoverLoad skip the audio preview while keys
		/// are being pressed; Update counts it down and loads the preview once it reaches 0.
		/// </summary>
		private void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
		{
			if (k == Keys.Up && BeatmapTreeManager.MenuItems.Count > 0)
			{
				this.keyCache = 600;
				this.hoverIndex = (BeatmapTreeManager.MenuItems.Count + this.hoverIndex - 1) % BeatmapTreeManager.MenuItems.Count;
				this.HoverLoad();
			}
			else if (k == Keys.Down && BeatmapTreeManager.MenuItems.Count > 0)
			{
				this.keyCache = 600;
				this.hoverIndex = (this.hoverIndex + 1) % BeatmapTreeManager.MenuItems.Count;
				this.HoverLoad();
			}
			// In search mode, Escape empties the query and goes back to the tab that was open
			// before searching (All was never left). The empty query then reaches ResetSearch at
			// the end of this method. Outside search, Escape returns to the main menu.
			if (k == Keys.Escape && first)
			{
				if (this.searchMode)
				{
					this.searchQuery.Text = "";
					if (this.beforeSearch != TreeSortMode.All)
					{
						this.LoadTree(this.beforeSearch);
					}
					this.beforeSearch = TreeSortMode.None;
				}
				else
				{
					GameBase.Instance.ChangeMode(GameStates.Menu);
					return;
				}
			}
			else
			{
				if (k == Keys.Enter)
				{
					this.Start();
					return;
				}
				if (k == Keys.R && GameBase.keyboard.IsKeyDown(Keys.LeftControl))
				{
					this.StartRoulette();
					return;
				}
				if (k == Keys.Delete && first)
				{
					this.optionDeleteBeatmap(null, null);
					return;
				}
				if (k == Keys.F5 && first)
				{
					SongSelectionMenu.Refresh();
					return;
				}
				// Turns key names into characters. Digit keys are named D0 to D9, so a two-letter
				// name starting with D loses the D ("D5" becomes "5"). Letter keys are single
				// uppercase letters. Any other key with a longer name is ignored below.
				string text = k.ToString();
				if (text.Length == 2 && text.StartsWith("D"))
				{
					text = text.Remove(0, 1);
				}
				// The first typed character replaces the placeholder text instead of being
				// appended to it.
				if (!this.searchMode)
				{
					this.searchQuery.Text = "";
				}
				if (k == Keys.Back && this.searchQuery.Text.Length > 0)
				{
					this.searchQuery.Text = this.searchQuery.Text.Remove(this.searchQuery.Text.Length - 1);
				}
				else if (k == Keys.Space)
				{
					this.searchQuery.Text += " ";
				}
				else
				{
					// A key that is not a character leaves the query as it is. The placeholder
					// comes back if the query is now empty, and the method returns before any
					// filtering.
					if (text.Length > 1)
					{
						if (this.searchQuery.Text == "")
						{
							this.searchQuery.Text = "type to begin!";
						}
						return;
					}
					// Key names are uppercase, so the letter is kept only while Shift is held and
					// lowercased otherwise.
					if (GameBase.keyboard.IsKeyDown(Keys.LeftShift) || GameBase.keyboard.IsKeyDown(Keys.RightShift))
					{
						this.searchQuery.Text += text;
					}
					else
					{
						this.searchQuery.Text += text.ToLowerInvariant();
					}
				}
			}
			// A non-empty query starts search mode. The tab in use is remembered once per search,
			// and the tree switches to All, because filtering below runs only on the All tree.
			if (this.searchQuery.Text.Length > 0)
			{
				this.ShowSearch();
				if (this.beforeSearch == TreeSortMode.None)
				{
					this.beforeSearch = BeatmapTreeManager.CurrentSortMode;
				}
				if (BeatmapTreeManager.CurrentSortMode != TreeSortMode.All)
				{
					this.LoadTree(TreeSortMode.All);
				}
			}
			else
			{
				this.ResetSearch();
			}
			int matchCount = 0;
			List<string> titles = new List<string>();
			int firstMatch = -1;
			// Filters the All tree. Rows whose beatmap file is missing are skipped in play
			// selection. A row matches when the query is a case-insensitive substring of SortTitle
			// or Creator, or on every row when not searching. Matching rows become level 1 and are
			// shown. Other rows become level 2, are marked hidden and fade out over 50 ms.
			// scrollSpeed is reset so the list moves quickly to its new layout.
			if (BeatmapTreeManager.CurrentSortMode == TreeSortMode.All)
			{
				this.scrollSpeed = 200;
				foreach (MenuItem item in BeatmapTreeManager.MenuItems)
				{
					if (item.Beatmap != null && (item.Beatmap.BeatmapPresent || GameBase.GameState != GameStates.SelectPlay))
					{
						if (!this.searchMode || item.Beatmap.SortTitle.ToLower().Contains(this.searchQuery.Text.ToLower()) || item.Beatmap.Creator.ToLower().Contains(this.searchQuery.Text.ToLower()))
						{
							item.Level = 1;
							matchCount++;
							// Distinct title plus creator pairs are counted. When they all belong
							// to one song, the hover jumps to its first difficulty below.
							string title = item.Beatmap.SortTitle + item.Beatmap.Creator;
							if (!titles.Contains(title))
							{
								titles.Add(title);
							}
							if (firstMatch == -1)
							{
								firstMatch = BeatmapTreeManager.MenuItems.IndexOf(item);
							}
							item.Show();
						}
						else
						{
							item.Level = 2;
							item.Hidden = true;
							item.SpriteCollection.ForEach(delegate (pSprite p)
							{
								p.FadeOut(50);
							});
						}
					}
				}
			}
			if (this.searchMode)
			{
				if (matchCount > 0)
				{
					// Builds "1 match found!" or, for example, "3 matches found!"; the "es" is
					// added only when matchCount is above 1.
					this.searchInfo.Text = string.Concat(new object[]
					{
						matchCount,
						" match",
						(matchCount <= 1) ? "" : "es",
						" found!"
					});
				}
				else
				{
					this.searchInfo.Text = "No matches found. Hit 'esc' to reset.";
				}
			}
			// Example: searching a song's title that matches its 4 difficulties gives matchCount 4
			// but one entry in titles, so the hover moves to the first of those rows and HoverLoad
			// loads it.
			if (titles.Count == 1 && this.hoverIndex != firstMatch)
			{
				this.hoverIndex = firstMatch;
				this.HoverLoad();
			}
		}

		/// <summary>
		/// Needs at least one row the roulette can stop on: a root, or a present beatmap that is
		/// not hidden. Pressing it again while it runs resets rouletteSpeed to its starting value,
		/// so the slow-down begins again. The start logo stays unclickable until Update stops the
		/// roulette.
		/// </summary>
		private void StartRoulette()
		{
			if (!BeatmapTreeManager.MenuItems.Exists(m => m.Level == 0 || (m.Beatmap.BeatmapPresent && !m.Hidden)))
			{
				return;
			}
			if (this.rouletteActive)
			{
				this.rouletteSpeed = 0.0001f;
			}
			this.rouletteActive = true;
			this.s_Osu2.IsClickable = false;
			this.hoverIndex = GameBase.random.Next(0, BeatmapTreeManager.MenuItems.Count - 1);
		}

		/// <summary>
		/// Rebuilds the current screen. forceRefresh makes the next constructor reprocess all
		/// beatmaps. GameState is first set to Menu, so ChangeMode is asked to go from Menu back to
		/// the saved state.
		/// </summary>
		internal static void Refresh()
		{
			SongSelectionMenu.forceRefresh = true;
			GameStates gameState = GameBase.GameState;
			GameBase.GameState = GameStates.Menu;
			GameBase.Instance.ChangeMode(gameState);
		}

		/// <summary>
		/// Only raises a flag, so the scoreboard is rebuilt by the next Update instead of inside
		/// the callback. The handler removes itself, so each request triggers at most one rebuild.
		/// </summary>
		private void Current_OnGotOnlineScores(object sender)
		{
			this.OnlineScoresPending = true;
			BeatmapManager.Current.OnGotOnlineScores -= new GotOnlineScoresHandler(this.Current_OnGotOnlineScores);
		}

		/// <summary>
		/// GameBase's events are static, so without removing these handlers a disposed screen would
		/// keep receiving input and stay reachable. The chosen scoreboard mode is saved as the
		/// default for the next visit.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			GameBase.OnKeyRepeat -= new GameBase.RepeatKeyEventHandler(this.GameBase_OnKeyRepeat);
			GameBase.OnMouseWheelDown -= new EventHandler(this.GameBase_OnMouseWheelDown);
			GameBase.OnMouseWheelUp -= new EventHandler(this.GameBase_OnMouseWheelUp);
			GameBase.OnClick -= new EventHandler(this.GameBase_OnClick);
			ConfigManager.sOnlineDefault = this.OnlineScoreDisplay;
			this.content.Unload();
			if (this.spriteManager != null)
			{
				this.spriteManager.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Click on a tree row; hoverIndex is the row Update last saw under the mouse. A root row
		/// toggles its group. On a difficulty row the first click sets hoverTime to 3000, so the
		/// next Update passes its 1000 ms check and loads the row. Once that row is the loaded one,
		/// another click calls Start.
		/// </summary>
		private void pb_OnClick(object sender, EventArgs e)
		{
			if (this.hoverIndex < 0)
			{
				return;
			}
			if (BeatmapTreeManager.MenuItems[this.hoverIndex].Level == 0)
			{
				this.HoverLoad();
				return;
			}
			if ((this.hoverTime < 2000.0 && !this.hoverLoaded) || this.hoverIndex != this.hoverLastLoaded1)
			{
				this.hoverTime = 3000.0;
				return;
			}
			this.Start();
		}

		/// <summary>
		/// Does nothing while the roulette runs or when no beatmap is current. It plays the hit
		/// sample and enters play or the editor, depending on which selection state the game is in.
		/// </summary>
		private void Start()
		{
			if (BeatmapManager.Current == null || this.rouletteActive)
			{
				return;
			}
			AudioEngine.PlaySample(AudioEngine.s_MenuHit);
			switch (GameBase.GameState)
			{
			case GameStates.SelectPlay:
				GameBase.Instance.ChangeMode(GameStates.Play);
				return;
			case GameStates.SelectEdit:
				GameBase.Instance.ChangeMode(GameStates.Edit);
				return;
			default:
				return;
			}
		}

		public override void Update(GameTime gameTime)
		{
			if (this.Exiting)
			{
				return;
			}
			// While the audio is stopped and no fade is running, the preview is loaded again, and
			// the first beatmap is picked if none is current.
			if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped && BeatmapManager.BeatmapAvailable.Count > 0 && GameBase.FadeState == GameBase.FadeStates.Idle)
			{
				if (BeatmapManager.Current == null)
				{
					BeatmapManager.Current = BeatmapManager.BeatmapAvailable[0];
				}
				AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, true);
			}
			// Counts keyCache down by 16 per frame, so 600 needs 38 frames. At zero, HoverLoad
			// runs the preview that was skipped during key navigation, unless the row under
			// hoverIndex has no beatmap.
			if (this.keyCache > 0)
			{
				this.keyCache = Math.Max(0, this.keyCache - 16);
				if (this.keyCache == 0 && (this.hoverIndex < 0 || BeatmapTreeManager.MenuItems[this.hoverIndex].Beatmap != null))
				{
					this.HoverLoad();
				}
			}
			// Keeps this screen's avatar sprite in step with ScoreManager's. The old sprite is
			// removed and the new one is placed at (300,419).
			if (this.avatar != ScoreManager.AvatarSprite)
			{
				this.spriteManager.Remove(this.avatar);
				this.avatar = ScoreManager.AvatarSprite;
				if (this.avatar != null)
				{
					this.avatar.CurrentPosition = new Vector2(300f, 419f);
					this.avatar.Depth = 0.99f;
					this.spriteManager.Add(this.avatar);
				}
			}
			// Roulette: each step waits rouletteSpeed frames, then advances one row and multiplies
			// the wait by 1.4. Starting at 0.0001, the wait goes past 20 after about 37 steps;
			// from then it stops once a random 20 to 49 falls below the wait, and it always stops
			// by about 50. While no row can end a step (a search that matches nothing), it waits.
			if (this.rouletteActive && this.rouletteCurrent++ > this.rouletteSpeed && BeatmapTreeManager.MenuItems.Exists(m => m.Level == 0 || (m.Beatmap.BeatmapPresent && !m.Hidden)))
			{
				// Moves to the next row that can be stopped on, skipping rows whose beatmap is
				// missing or hidden. The Exists check in the condition above means this loop
				// always finds one.
				do
				{
					this.hoverIndex = (this.hoverIndex + 1) % BeatmapTreeManager.MenuItems.Count;
				}
				while (BeatmapTreeManager.MenuItems[this.hoverIndex].Level != 0 && (!BeatmapTreeManager.MenuItems[this.hoverIndex].Beatmap.BeatmapPresent || BeatmapTreeManager.MenuItems[this.hoverIndex].Hidden));
				if (AudioEngine.Time != AudioEngine.TimeLastFrame)
				{
					// The tick gets louder as the wait grows: Math.Min(50, rouletteSpeed + 20) /
					// 50 of the effect volume. At the start (0.0001) it plays at 40%; from a wait
					// of 30 upward it plays at full volume. It plays only when the audio clock has
					// moved since the last frame.
					AudioEngine.PlaySample(AudioEngine.s_MenuClick, (int)(Math.Min(50f, this.rouletteSpeed + 20f) / 50f * AudioEngine.VolumeEffect), 0);
				}
				this.rouletteCurrent = 0;
				this.rouletteSpeed *= 1.4f;
				this.scrollSpeed = 200;
				if (GameBase.random.Next(20, 50) < this.rouletteSpeed)
				{
					this.rouletteActive = false;
					this.s_Osu2.IsClickable = true;
					this.rouletteSpeed = 0.0001f;
				}
				this.HoverLoad();
				// If the roulette stopped on a group header, it moves one more row and loads that
				// too, so the selection does not end on the header.
				if (!this.rouletteActive && this.currentLevel == 0)
				{
					this.hoverIndex = (this.hoverIndex + 1) % BeatmapTreeManager.MenuItems.Count;
					this.HoverLoad();
				}
			}
			if (this.OnlineScoresPending)
			{
				this.ShowScores();
			}
			// The multiplier label is shown only while the active mods change the score multiplier
			// from 1.00x.
			if (this.PlayMode)
			{
				if (ModManager.ScoreMultiplier() != 1.0)
				{
					this.modMultiplier.FadeIn(100);
				}
				else
				{
					this.modMultiplier.FadeOut(100);
				}
				this.modMultiplier.Text = string.Format("Multiplier: {0:0.00}x", ModManager.ScoreMultiplier());
			}
			string currentGroup = "";
			if (BeatmapManager.Current != null)
			{
				currentGroup = BeatmapManager.Current.GroupTitle;
			}
			// Each visible row takes 40 px, so listHeight is the full height of the list. progress
			// (0 to 1) says how much of it is scrolled.
			int visibleCount = BeatmapTreeManager.VisibleCount;
			int listHeight = 40 * visibleCount;
			bool inSelectionArea = this.selectionValidArea.Contains(new Point((int)(GameBase.MousePoint.X / GameBase.WindowRatio), (int)(GameBase.MousePoint.Y / GameBase.WindowRatio)));
			// Inside the list area, with the logo not hovered and no roulette running, the mouse
			// scrolls the list. With WindowRatio 1 and height 480, Y 70 gives 0, Y 400 gives 1,
			// and Y 235 gives 165/330 = 0.5. Otherwise the list follows hoverProgress, keeping the
			// selected group in view.
			if (inSelectionArea && !this.s_Osu2.Hovering && !this.rouletteActive)
			{
				this.progress = MathHelper.Clamp(GameBase.MousePosition.Y - 70f * GameBase.WindowRatio, 0f, GameBase.WindowHeight - 150f * GameBase.WindowRatio) / (GameBase.WindowHeight - 150f * GameBase.WindowRatio);
			}
			else
			{
				this.progress = this.hoverProgress;
			}
			bool hoverFound = false;
			int visibleIndex = 0;
			string lastGroup = "";
			int groupOffset = 0;
			bool childrenHidden = false;
			int selectedIndex = 0;
			// scrollSpeed is the tween duration in ms. Outside the list it grows by 1/0.98 per
			// frame toward 800 (200 becomes 204, then 208), so rows drift slowly. Inside it
			// shrinks by 0.98 per frame back toward 200, so rows follow the mouse quickly.
			if (!inSelectionArea)
			{
				if (this.scrollSpeed < 800)
				{
					this.scrollSpeed = (int)(this.scrollSpeed / 0.98);
				}
			}
			else if (this.scrollSpeed > 200)
			{
				this.scrollSpeed = (int)(this.scrollSpeed * 0.98);
			}
			// While the popup is open, the layout and hover tracking are frozen and
			// hoverActualCount stays -1.
			this.hoverActualCount = -1;
			if (this.popupMenuActive)
			{
				return;
			}
			// Walks every row in order, keeping per-pass state. visibleIndex counts rows not
			// hidden so far, which sets each row's slot. childrenHidden holds the state of the
			// last root seen. lastGroup and groupOffset track runs of difficulties that share a
			// GroupTitle.
			for (int i = 0; i < BeatmapTreeManager.MenuItems.Count; i++)
			{
				if (BeatmapTreeManager.MenuItems[i].SpriteCollection.Count != 0)
				{
					MenuItem menuItem = BeatmapTreeManager.MenuItems[i];
					List<pSprite> spriteCollection = BeatmapTreeManager.MenuItems[i].SpriteCollection;
					pSprite firstSprite = BeatmapTreeManager.MenuItems[i].SpriteCollection[0];
					if (menuItem.Level == 0)
					{
						childrenHidden = menuItem.ChildrenHidden;
					}
					int yOffset = 0;
					int xOffset = 0;
					// Rows after the hovered one are pushed 80 px down, and the hovered row 40 px,
					// which opens a 40 px gap above and below it.
					if (hoverFound)
					{
						yOffset = 80;
					}
					if (!menuItem.Hidden)
					{
						visibleIndex++;
					}
					// selectedIndex records the visible slot of the expanded root, or of the first
					// row of the current beatmap's group. It is later divided by the visible count
					// to give hoverProgress.
					if (menuItem.Level == 0 && !menuItem.ChildrenHidden)
					{
						selectedIndex = visibleIndex;
					}
					// Difficulties of the current beatmap's group are shifted 40 px left and all
					// shown, with the first titled DisplayTitleNoArtist. In other groups only the
					// first row stays visible, titled SortTitle, and the later rows are hidden.
					// groupOffset is 0 on a group's first row and grows by 3 on each row after it;
					// in the current group it resets, so the rows sit at 0, 3, 3 and so on.
					if (menuItem.Beatmap != null && !childrenHidden && menuItem.Level == 1)
					{
						bool isCurrentGroup = menuItem.Beatmap.GroupTitle == currentGroup;
						if (isCurrentGroup)
						{
							xOffset -= 40;
							groupOffset = 0;
						}
						bool isNewGroup = menuItem.Beatmap.GroupTitle != lastGroup;
						if (isNewGroup && isCurrentGroup)
						{
							selectedIndex = visibleIndex;
						}
						if (isNewGroup)
						{
							lastGroup = menuItem.Beatmap.GroupTitle;
							groupOffset = 0;
							menuItem.Hidden = false;
						}
						else
						{
							groupOffset += 3;
						}
						if (isNewGroup && !isCurrentGroup && i < BeatmapTreeManager.MenuItems.Count - 1 && BeatmapTreeManager.MenuItems[i + 1].Beatmap != null && BeatmapTreeManager.MenuItems[i + 1].Beatmap.GroupTitle == lastGroup)
						{
							spriteCollection[1].Text = menuItem.Beatmap.SortTitle;
						}
						else if (isCurrentGroup)
						{
							spriteCollection[1].Text = menuItem.Beatmap.DisplayTitleNoArtist;
						}
						else
						{
							spriteCollection[1].Text = menuItem.Beatmap.SortTitle;
						}
						// A later row of another group is hidden, instantly on the first layout
						// pass and over 400 ms after that. A group's first row that was hidden is
						// shown again, with sprites from index 3 on faded out.
						if (!isCurrentGroup)
						{
							if (groupOffset > 0 && !menuItem.Hidden)
							{
								menuItem.Hidden = true;
								for (int j = 0; j < spriteCollection.Count; j++)
								{
									spriteCollection[j].FadeOut(this.firstMove ? 0 : 400);
								}
							}
							else if (isNewGroup && i < BeatmapTreeManager.MenuItems.Count - 1 && BeatmapTreeManager.MenuItems[i + 1].Beatmap != null && BeatmapTreeManager.MenuItems[i + 1].Beatmap.GroupTitle == lastGroup && menuItem.Hidden)
							{
								menuItem.Hidden = false;
								for (int k = 3; k < spriteCollection.Count; k++)
								{
									spriteCollection[k].FadeOut(this.firstMove ? 0 : 400);
								}
								spriteCollection[1].Text = menuItem.Beatmap.SortTitle;
							}
						}
						else if (menuItem.Hidden)
						{
							menuItem.Hidden = false;
							for (int l = 0; l < spriteCollection.Count; l++)
							{
								spriteCollection[l].FadeIn(400);
							}
							spriteCollection[1].Text = menuItem.Beatmap.DisplayTitle;
						}
					}
					// The hovered row must stay under the mouse for 7 consecutive frames
					// (hoverChangeDelay counts to 6) before hoverIndex moves to it. This stops
					// rows flickering while the list scrolls under a still mouse. hoverTime adds
					// up only while the hovered row is already hoverIndex, and resets to 0
					// otherwise.
					if (firstSprite.Hovering && !menuItem.Hidden && !this.rouletteActive)
					{
						this.hoverActualCount = visibleIndex;
						if (this.hoverIndex == i)
						{
							this.hoverTime += gameTime.ElapsedGameTime.TotalMilliseconds;
						}
						else
						{
							this.hoverTime = 0.0;
						}
						if (this.hoverIndex != i)
						{
							if (this.hoverChangeDelay++ > 5)
							{
								this.hoverIndex = i;
								this.hoverChangeDelay = 0;
								if (GameBase.ActualIsActive)
								{
									AudioEngine.PlaySample(AudioEngine.s_MenuClick);
								}
							}
						}
						else
						{
							this.hoverChangeDelay = 0;
						}
						hoverFound = true;
						yOffset = 40;
						xOffset -= 100;
					}
					// Each sprite is sized relative to the row's first sprite. A TagNumeric of 20
					// makes it 1.2 times that scale; 0 keeps it the same.
					BeatmapTreeManager.MenuItems[i].SpriteCollection.ForEach(delegate (pSprite px)
					{
						px.CurrentScale = firstSprite.CurrentScale * (100 + px.TagNumeric) / 100f;
					});
					// Slot position. Example: visibleIndex 5, no hover, listHeight 2000, progress
					// 0.1 gives y = 200 + 200 - 200 = 200. x bends the list into a curve: |y/480 -
					// 0.5| * 100 is 0 at y 240, 25 at y 120 and 50 at the edges. Rows also step 50
					// px right per tree level.
					float y = (200 + yOffset + visibleIndex * 40) - listHeight * this.progress;
					float x = (300 + xOffset + groupOffset + menuItem.Level * 50) + MathHelper.Clamp(Math.Abs(y / 480f - 0.5f) * 100f, 0f, 200f);
					Vector2 target = new Vector2(x, y);
					foreach (pSprite sprite in spriteCollection)
					{
						// On the first layout pass, visible rows jump straight to their slot and
						// fade in over 200 ms, while hidden rows become transparent. After that,
						// rows tween toward the slot over scrollSpeed ms.
						if (!(target == sprite.CurrentPosition))
						{
							if (this.firstMove)
							{
								if (menuItem.Hidden)
								{
									sprite.CurrentColour = Color.TransparentWhite;
								}
								else
								{
									sprite.CurrentPosition = target;
									sprite.FadeInFromZero(200);
								}
							}
							else
							{
								sprite.CurrentPosition = this.spriteManager.tweenValues(sprite.CurrentPosition, target, (int)gameTime.ElapsedGameTime.TotalMilliseconds / 2, 0, this.scrollSpeed, EasingTypes.In);
							}
						}
					}
					// Each frame the audio clock moves, the current beatmap's row spawns a star at
					// x 650, within 20 px of the row's height. Over one second it flies 140 to 999
					// px left, doubles in size, fades out and turns between two random angles in
					// the range -2 to 2 radians.
					if (menuItem.Beatmap != null && menuItem.Beatmap == BeatmapManager.Current && AudioEngine.Time != AudioEngine.TimeLastFrame && (BeatmapTreeManager.CurrentSortMode != TreeSortMode.All || !menuItem.Hidden))
					{
						pSprite star = new pSprite(SkinManager.Load("star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.05f, false, Color.White);
						star.CurrentScale = 0.8f;
						Transformation starTransformation = new Transformation(TransformationType.Scale, 1f, 2f, GameBase.Time, GameBase.Time + 1000);
						starTransformation.Type |= (TransformationType.Movement | TransformationType.Fade | TransformationType.Rotation);
						starTransformation.StartPosition = new Vector2(650f, spriteCollection[0].CurrentPosition.Y + GameBase.random.Next(-20, 20));
						starTransformation.EndPosition = starTransformation.StartPosition - new Vector2(GameBase.random.Next(140, 1000), 0f);
						starTransformation.StartAlpha = 1f;
						starTransformation.EndAlpha = 0f;
						starTransformation.StartRotation = (float)(GameBase.random.NextDouble() * 4.0 - 2.0);
						starTransformation.EndRotation = (float)(GameBase.random.NextDouble() * 4.0 - 2.0);
						starTransformation.Easing = EasingTypes.In;
						star.Transformations.Add(starTransformation);
						this.spriteManager.Add(star);
					}
				}
			}
			// Example: the expanded group in slot 15 of 60 visible rows gives 0.25. With no
			// visible rows it is 0, which avoids a division by zero.
			if (visibleIndex > 0)
			{
				this.hoverProgress = (float)selectedIndex / visibleIndex;
			}
			else
			{
				this.hoverProgress = 0f;
			}
			// Hovering a difficulty row for over a second, while the window is active, loads it
			// once; hoverLoaded blocks repeats. Leaving the condition clears hoverLoaded, so the
			// same row can load again later.
			if (this.hoverTime > 1000.0 && this.hoverIndex != this.hoverLastLoaded1 && BeatmapTreeManager.MenuItems[this.hoverIndex].Level == 1 && GameBase.ActualIsActive)
			{
				if (!this.hoverLoaded)
				{
					this.HoverLoad();
				}
			}
			else
			{
				this.hoverLoaded = false;
			}
			// Tells GameBase_OnClick whether the row under hoverIndex is the loaded one; a
			// right-click opens the popup only in that case.
			this.hoverCurrent = (this.hoverIndex == this.hoverLastLoaded1);
			this.firstMove = false;
			base.Update(gameTime);
		}

		/// <summary>
		/// Makes the row at hoverIndex current. Root rows expand or collapse their group and
		/// return, and rows without a beatmap do nothing. A difficulty row becomes
		/// BeatmapManager.Current, fills the detail texts, starts the preview and scoreboard and
		/// moves the highlight. With hoverIndex below 0 it only refreshes the display for the
		/// existing Current.
		/// </summary>
		internal void HoverLoad()
		{
			if (this.hoverIndex >= 0)
			{
				this.currentLevel = BeatmapTreeManager.MenuItems[this.hoverIndex].Level;
				// A difficulty inside a collapsed group first loads its parent root. LastIndexOf
				// finds the parent row and the recursive call expands it; the original index is
				// then put back so this row loads next.
				if (this.currentLevel > 0 && BeatmapTreeManager.MenuItems[this.hoverIndex].Parent != null && BeatmapTreeManager.MenuItems[this.hoverIndex].Parent.ChildrenHidden)
				{
					int previousIndex = this.hoverIndex;
					this.hoverIndex = BeatmapTreeManager.MenuItems.LastIndexOf(BeatmapTreeManager.MenuItems[this.hoverIndex].Parent);
					this.HoverLoad();
					this.hoverIndex = previousIndex;
				}
				// Root rows toggle. Collapsing hides the children and gives the previously
				// expanded root (hoverLastLoaded0) its inactive colours again. Expanding colours
				// this root, collapses every group, opens this one and records it in openLevel for
				// wheel navigation. Neither branch changes Current.
				if (BeatmapTreeManager.MenuItems[this.hoverIndex].Children.Count > 0)
				{
					if (!BeatmapTreeManager.MenuItems[this.hoverIndex].ChildrenHidden)
					{
						BeatmapTreeManager.MenuItems[this.hoverIndex].HideChildren();
						BeatmapTreeManager.MenuItems[this.hoverLastLoaded0].SpriteCollection[0].FadeColour(MenuItem.colourRootInactive, 200);
						BeatmapTreeManager.MenuItems[this.hoverLastLoaded0].SpriteCollection[1].StartColour = Color.White;
						this.hoverLastLoaded0 = -1;
					}
					else
					{
						BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[0].FadeColour(MenuItem.colourRootActive, 200);
						BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[1].StartColour = Color.Black;
						if (this.hoverLastLoaded0 >= 0)
						{
							BeatmapTreeManager.MenuItems[this.hoverLastLoaded0].SpriteCollection[0].FadeColour(MenuItem.colourRootInactive, 200);
							BeatmapTreeManager.MenuItems[this.hoverLastLoaded0].SpriteCollection[1].StartColour = Color.White;
						}
						this.hoverLastLoaded0 = this.hoverIndex;
						foreach (MenuItem current in BeatmapTreeManager.MenuItems)
						{
							current.HideChildren();
						}
						BeatmapTreeManager.MenuItems[this.hoverIndex].ShowChildren();
						this.openLevel = this.hoverIndex;
					}
					return;
				}
				if (BeatmapTreeManager.MenuItems[this.hoverIndex].Beatmap == null)
				{
					return;
				}
				this.hoverLoaded = true;
			}
			// The page resets for the new map. Online score requests still running for the old map
			// are cancelled before Current changes.
			this.ScorePage = 0;
			if (BeatmapManager.Current != null)
			{
				BeatmapManager.Current.CancelRequests();
			}
			if (this.hoverIndex >= 0)
			{
				BeatmapManager.Current = BeatmapTreeManager.MenuItems[this.hoverIndex].Beatmap;
			}
			// TotalLength is in milliseconds. Example: 185000 gives 185000 / 60000 = 3 minutes and
			// 185000 % 60000 / 1000 = 5 seconds, shown as "03:05".
			int minutes = BeatmapManager.Current.TotalLength / 60000;
			int seconds = BeatmapManager.Current.TotalLength % 60000 / 1000;
			this.details.Text = BeatmapManager.Current.DisplayTitle;
			this.details3.Text = string.Format("Length: {0:00}:{1:00}  BPM: {2:0} Hits: {3}", new object[]
			{
				minutes,
				seconds,
				BeatmapManager.Current.BeatsPerMinute,
				BeatmapManager.Current.ObjectCount
			});
			if (BeatmapManager.Current.Creator.Length > 0)
			{
				this.details2.Text = string.Format("Beatmap by {0}", BeatmapManager.Current.Creator);
			}
			else
			{
				this.details2.Text = "";
			}
			// The preview, the detail fade-in, the scoreboard and the 500 ms white flash are
			// skipped during the roulette or key navigation. This keeps fast stepping from
			// reloading audio on every row; Update calls HoverLoad again when these end.
			// continuePlayback is set when the new map uses the audio file already loaded, except
			// on this screen's first selection.
			if (!this.rouletteActive && this.keyCache == 0)
			{
				if (BeatmapManager.Current.AudioFilename == AudioEngine.audioFilename && !this.FirstSelection)
				{
					AudioEngine.continuePlayback = true;
				}
				this.FirstSelection = false;
				AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, true);
				this.details.FadeInFromZero(400);
				this.details2.FadeInFromZero(400);
				this.details3.FadeInFromZero(400);
				this.ShowScores();
				pSprite flash = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1f, false, new Color(255, 255, 255, 120));
				flash.UseVectorScale = true;
				flash.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight);
				flash.FadeOut(500);
				this.spriteManager.Add(flash);
			}
			// Moves the highlight only when the row changes. The row's resting colour is saved
			// first: if a colour fade is still running, its end colour is used, so restoring later
			// never freezes a mid-fade colour. The previous row gets its saved colour back and
			// white text.
			if (this.hoverLastLoaded1 != this.hoverIndex)
			{
				Transformation colourTransformation = BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[0].Transformations.Find((Transformation t) => (t.Type & TransformationType.Colour) > 0);
				Color startColour = BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[0].StartColour;
				if (colourTransformation != null)
				{
					startColour = colourTransformation.EndColour;
				}
				// During the roulette the highlight is set instantly, because rows change too
				// often for a 200 ms fade.
				if (this.rouletteActive)
				{
					BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[0].StartColour = new Color(245, 245, 245, 200);
				}
				else
				{
					BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[0].FadeColour(new Color(245, 245, 245, 200), 200);
				}
				BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[1].StartColour = Color.Black;
				BeatmapTreeManager.MenuItems[this.hoverIndex].SpriteCollection[2].StartColour = Color.Black;
				if (this.hoverLastLoaded1 >= 0)
				{
					BeatmapTreeManager.MenuItems[this.hoverLastLoaded1].SpriteCollection[0].FadeColour(this.hoverLastColour1, 200);
					BeatmapTreeManager.MenuItems[this.hoverLastLoaded1].SpriteCollection[1].StartColour = Color.White;
					BeatmapTreeManager.MenuItems[this.hoverLastLoaded1].SpriteCollection[2].StartColour = Color.White;
				}
				this.hoverLastLoaded1 = this.hoverIndex;
				this.hoverLastColour1 = startColour;
			}
		}

		/// <summary>
		/// Starts an online fetch only in online mode and when none is pending. The subscribed
		/// callback sets OnlineScoresPending, and Update then calls ShowScores.
		/// </summary>
		private void RefreshScores()
		{
			if (!this.OnlineScoresPending && this.OnlineScoreDisplay)
			{
				this.rankingDetails.Text = "Loading..";
				BeatmapManager.Current.GetOnlineScores();
				BeatmapManager.Current.OnGotOnlineScores += new GotOnlineScoresHandler(this.Current_OnGotOnlineScores);
			}
		}

		private void PrevPage()
		{
			if (this.ScorePage > 0)
			{
				this.ScorePage--;
				this.ShowScores();
			}
		}

		/// <summary>
		/// Pages hold 6 scores. With 14 scores: page 0 moves on (6 &lt; 14), page 1 moves on (12
		/// &lt; 14), and page 2 stops (18 is not below 14). That gives the three pages from
		/// Math.Ceiling(14 / 6.0).
		/// </summary>
		private void NextPage()
		{
			if ((this.ScorePage + 1) * 6.0 < BeatmapManager.Current.OnlineScores.Count)
			{
				this.ScorePage++;
				this.ShowScores();
			}
		}

		/// <summary>
		/// Rebuilds the scoreboard; it does nothing outside play selection or without a current
		/// map. The old entries are faded out first. In online mode with no scores yet and no
		/// pending request, it starts a fetch and returns, and the callback brings it back here.
		/// </summary>
		private void ShowScores()
		{
			if (BeatmapManager.Current == null || !this.PlayMode)
			{
				return;
			}
			this.ClearScores();
			string text = "";
			List<Score> list;
			if (this.OnlineScoreDisplay)
			{
				this.rankingModeButton.Text = "Online Ranking";
				if (Math.Ceiling(BeatmapManager.Current.OnlineScores.Count / 6.0) > 0.0)
				{
					text = string.Format("Page {0}/{1}", this.ScorePage + 1, Math.Ceiling(BeatmapManager.Current.OnlineScores.Count / 6.0));
				}
				if (!this.OnlineScoresPending && BeatmapManager.Current.OnlineScores.Count == 0)
				{
					this.RefreshScores();
					return;
				}
				// The fetched list is used now, so the callback is removed and the pending flag
				// cleared. This stops the next Update from rebuilding the board again.
				list = BeatmapManager.Current.OnlineScores;
				BeatmapManager.Current.OnGotOnlineScores -= new GotOnlineScoresHandler(this.Current_OnGotOnlineScores);
				this.OnlineScoresPending = false;
			}
			else
			{
				this.rankingModeButton.Text = "Local Ranking";
				text = "Click the globe icon to go online!";
				list = BeatmapManager.Current.Scores;
				this.OnlineScoresPending = false;
			}
			// The page buttons and the refresh button become clickable only in online mode, fading
			// to 0.6 alpha. Otherwise they fade out. Previous needs a page above 0, and Next needs
			// a page below the last.
			if (this.ScorePage > 0 && this.OnlineScoreDisplay)
			{
				this.rankPrev.IsClickable = true;
				this.rankPrev.Transformations.Clear();
				this.rankPrev.Transformations.Add(new Transformation(TransformationType.Fade, this.rankPrev.CurrentColour.A / 255f, 0.6f, GameBase.Time, GameBase.Time + 300));
			}
			else
			{
				this.rankPrev.IsClickable = false;
				this.rankPrev.Transformations.Clear();
				this.rankPrev.FadeOut(300);
			}
			if (this.ScorePage < Math.Ceiling(BeatmapManager.Current.OnlineScores.Count / 6.0) - 1.0 && this.OnlineScoreDisplay)
			{
				this.rankNext.IsClickable = true;
				this.rankNext.Transformations.Clear();
				this.rankNext.Transformations.Add(new Transformation(TransformationType.Fade, this.rankNext.CurrentColour.A / 255f, 0.6f, GameBase.Time, GameBase.Time + 300));
			}
			else
			{
				this.rankNext.IsClickable = false;
				this.rankNext.FadeOut(300);
			}
			if (this.OnlineScoreDisplay)
			{
				this.rankRefresh.IsClickable = true;
				this.rankRefresh.Transformations.Clear();
				this.rankRefresh.Transformations.Add(new Transformation(TransformationType.Fade, this.rankRefresh.CurrentColour.A / 255f, 0.6f, GameBase.Time, GameBase.Time + 300));
			}
			else
			{
				this.rankRefresh.IsClickable = false;
				this.rankRefresh.FadeOut(300);
			}
			int rank = 1;
			int y = 110;
			if (list != null && list.Count > 0)
			{
				Vector2 slideOffset = new Vector2(200f, 0f);
				// Shows up to 6 entries from ScorePage * 6. Example: page 1 shows list items 6 to
				// 11 labelled #7 to #12. Each entry starts 50 ms after the one before, slides in
				// from 200 px to the left over 230 ms, fades in over 200 ms and sits 45 px below
				// the previous one, from y 110.
				for (int i = this.ScorePage * 6; i < Math.Min(this.ScorePage * 6 + 6, list.Count); i++)
				{
					int startTime = rank * 50 + GameBase.Time;
					Score score = list[i];
					Transformation fade = new Transformation(TransformationType.Fade, 0f, 1f, startTime, startTime + 200);
					string title = string.Format("#{0} {1}", this.ScorePage * 6 + rank++, score.playerName);
					string scoreText = string.Format("Score: {0:00000000} Combo: {1}", score.totalScore, score.maxCombo);
					pSprite sprite = new pSprite(GameBase.NormalFont, title, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(30f, y), 0.4f, true, Color.White);
					Transformation slide = new Transformation(sprite.StartPosition - slideOffset, sprite.StartPosition, startTime, startTime + 230);
					slide.Easing = EasingTypes.In;
					sprite.Transformations.Add(slide);
					sprite.CurrentScale = 1.6f;
					sprite.Transformations.Add(fade);
					this.scoreList.Add(sprite);
					sprite = new pSprite(GameBase.NormalFont, scoreText, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(30f, 20 + y), 0.4f, true, Color.White);
					slide = new Transformation(sprite.StartPosition - slideOffset, sprite.StartPosition, startTime, startTime + 230);
					slide.Easing = EasingTypes.In;
					sprite.Transformations.Add(slide);
					sprite.CurrentScale = 1.6f;
					sprite.Transformations.Add(fade);
					this.scoreList.Add(sprite);
					try
					{
						// X and XH rankings use the S and SH badge textures, drawn twice 4 px
						// apart at x 13 and 17. Other rankings load "ranking-" plus the enum name.
						// If loading a badge throws, the entry is shown without one.
						if (score.ranking == Rankings.X || score.ranking == Rankings.XH)
						{
							string assetName = "ranking-" + ((score.ranking == Rankings.X) ? "S" : "SH");
							sprite = new pSprite(this.content.Load<Texture2D>(assetName), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(13f, 25 + y), 0.3f, true, Color.White);
							sprite.CurrentScale = 0.1f;
							slide = new Transformation(sprite.StartPosition - slideOffset, sprite.StartPosition, startTime, startTime + 230);
							slide.Easing = EasingTypes.In;
							sprite.Transformations.Add(slide);
							sprite.Transformations.Add(fade);
							this.scoreList.Add(sprite);
							sprite = new pSprite(this.content.Load<Texture2D>(assetName), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(17f, 25 + y), 0.31f, true, Color.White);
							slide = new Transformation(sprite.StartPosition - slideOffset, sprite.StartPosition, startTime, startTime + 230);
							slide.Easing = EasingTypes.In;
							sprite.Transformations.Add(slide);
							sprite.CurrentScale = 0.1f;
							sprite.Transformations.Add(fade);
							this.scoreList.Add(sprite);
						}
						else
						{
							sprite = new pSprite(this.content.Load<Texture2D>("ranking-" + score.ranking), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(15f, 25 + y), 0.3f, true, Color.White);
							slide = new Transformation(sprite.StartPosition - slideOffset, sprite.StartPosition, startTime, startTime + 230);
							slide.Easing = EasingTypes.In;
							sprite.Transformations.Add(slide);
							sprite.CurrentScale = 0.1f;
							sprite.Transformations.Add(fade);
							this.scoreList.Add(sprite);
						}
					}
					catch (Exception)
					{
					}
					// The background sprite carries the Score, which score_OnClick reads back from
					// Tag to start the replay. Its tooltip lists the date, hit counts, accuracy in
					// percent and mods.
					sprite = new pSprite(SkinManager.Load("menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, new Vector2(-15f, 25 + y), 0.1f, true, new Color(0, 0, 0, 25), score);
					sprite.ToolTip = string.Format("Achieved on {0}\n300:{1} 100:{2} 50:{3} Miss:{4}\nAccuracy:{5:0.00}%\nMods:{6}", new object[]
					{
						score.date,
						score.count300,
						score.count100,
						score.count50,
						score.countMiss,
						score.accuracy * 100f,
						ModManager.Format(score.enabledMods)
					});
					slide = new Transformation(sprite.StartPosition - slideOffset, sprite.StartPosition, startTime, startTime + 230);
					slide.Easing = EasingTypes.In;
					sprite.Transformations.Add(slide);
					sprite.OnClick += new EventHandler(SongSelectionMenu.score_OnClick);
					sprite.CurrentScale = 0.75f;
					sprite.IsClickable = true;
					sprite.HoverEffect = new Transformation(TransformationType.Fade, 0.1f, 1f, 0, 200);
					this.scoreList.Add(sprite);
					y += 45;
				}
			}
			else
			{
				// With no scores, a placeholder badge drops 30 px while fading in. In online mode
				// its texture follows the map's submission status. When an update is available,
				// the badge becomes a button, and a copy in Tag pulses in a loop: invisible for
				// 400 ms, then scaling from 1 to 2 and fading out over 1000 ms.
				this.checkButton = new pSprite(this.content.Load<Texture2D>("selection-norecords"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(118f, y + 60), 0.1f, true, Color.TransparentWhite);
				this.checkButton.FadeIn(400);
				this.checkButton.MoveTo(this.checkButton.CurrentPosition + new Vector2(0f, 30f), 400, EasingTypes.In);
				if (this.OnlineScoreDisplay)
				{
					switch (BeatmapManager.Current.submissionStatus)
					{
					case SubmissionStatus.NotSubmitted:
						this.checkButton.Texture = this.content.Load<Texture2D>("selection-notsubmitted");
						break;
					case SubmissionStatus.Pending:
						this.checkButton.Texture = this.content.Load<Texture2D>("selection-notranked");
						break;
					case SubmissionStatus.UpdateAvailable:
					{
						this.checkButton.Texture = this.content.Load<Texture2D>("selection-update");
						this.checkButton.OnClick += new EventHandler(this.checkBeatmapUpdates_OnClick);
						this.checkButton.HoverEffect = new Transformation(Color.White, Color.LimeGreen, 0, 200);
						this.checkButton.IsClickable = true;
						pSprite pulse = new pSprite(this.content.Load<Texture2D>("selection-update"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(118f, y + 90), 0.11f, true, Color.TransparentWhite);
						pulse.Transformations.Add(new Transformation(TransformationType.Fade, 0f, 0f, GameBase.Time, GameBase.Time + 400));
						Transformation pulseTransformation = new Transformation(TransformationType.Fade | TransformationType.Scale, 1f, 2f, GameBase.Time + 400, GameBase.Time + 1400);
						this.checkButton.Tag = pulse;
						pulseTransformation.StartAlpha = 1f;
						pulseTransformation.EndAlpha = 0f;
						pulseTransformation.Loop = true;
						pulseTransformation.Easing = EasingTypes.In;
						this.scoreList.Add(pulse);
						pulse.Transformations.Add(pulseTransformation);
						break;
					}
					case SubmissionStatus.Ranked:
						this.checkButton.Texture = this.content.Load<Texture2D>("selection-norecords");
						break;
					}
				}
				this.scoreList.Add(this.checkButton);
			}
			this.rankingDetails.Text = text;
			this.spriteManager.Add(this.scoreList.ToArray());
		}

		/// <summary>
		/// Old entries are not removed at once. They stop reacting, drop 0.01 in depth so new
		/// entries draw above them, and fade out over 300 ms.
		/// </summary>
		private void ClearScores()
		{
			foreach (pSprite sprite in this.scoreList)
			{
				sprite.IsClickable = false;
				sprite.HoverEffect = null;
				sprite.AlwaysDraw = false;
				sprite.Depth -= 0.01f;
				sprite.FadeOut(300);
			}
			this.scoreList.Clear();
		}

		/// <summary>
		/// Asks for confirmation only when the current map's creator is the logged-in user; other
		/// maps update straight away. The button dims and stops reacting. The pulse's first
		/// transformation is reversed, and failure reverses it again. The file downloads to the
		/// beatmap path plus "_".
		/// </summary>
		private void checkBeatmapUpdates_OnClick(object sender, EventArgs e)
		{
			if (BeatmapManager.Current.Creator != ConfigManager.sUsername || DialogResult.OK == MessageBox.Show("Retrieving the latest version will destroy ALL local changes to this beatmap.  Are you sure you want to do this?", "osu!", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
			{
				pSprite button = (pSprite)sender;
				button.Transformations.Add(new Transformation(TransformationType.Fade, 1f, 0.2f, GameBase.Time, GameBase.Time + 400));
				if (button.Tag != null)
				{
					((pSprite)button.Tag).Transformations[0] = ((pSprite)button.Tag).Transformations[0].CloneReverse();
				}
				button.IsClickable = false;
				try
				{
					this.newBeatmapName = BeatmapManager.Current.Filename + "_";
					// The map is kept separately because Current may change before the download
					// finishes.
					this.updateBeatmap = BeatmapManager.Current;
					FileNetRequest fileNetRequest = new FileNetRequest(BeatmapManager.Current.Filename + "_", "http://updates.example/web/maps/" + Path.GetFileName(BeatmapManager.Current.Filename));
					fileNetRequest.onFinish += new FileNetRequest.RequestCompleteHandler(this.c_DownloadFileCompleted);
					NetManager.AddRequest(fileNetRequest);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// On success, the original file is replaced by the download, at the path obtained by
		/// trimming '_' from the temporary name. ProcessHeaders re-reads the map, which can change
		/// its checksum. Favourites are keyed by checksum, so the old key is swapped for the new
		/// one, and scores are refreshed. On failure, the button comes back, the pulse is reversed
		/// again and any partial download is deleted.
		/// </summary>
		private void c_DownloadFileCompleted(string _location, Exception e)
		{
			if (e == null)
			{
				File.Delete(this.newBeatmapName.Trim(new char[]
				{
					'_'
				}));
				File.Move(this.newBeatmapName, this.newBeatmapName.Trim(new char[]
				{
					'_'
				}));
				string beatmapChecksum = this.updateBeatmap.BeatmapChecksum;
				bool inFavouritesA = GameBase.FavouritesA.Contains(this.updateBeatmap.BeatmapChecksum);
				bool inFavouritesB = GameBase.FavouritesB.Contains(this.updateBeatmap.BeatmapChecksum);
				BeatmapManager.ProcessHeaders(this.updateBeatmap);
				if (inFavouritesA)
				{
					GameBase.FavouritesA.Remove(beatmapChecksum);
					GameBase.FavouritesA.Add(this.updateBeatmap.BeatmapChecksum);
				}
				if (inFavouritesB)
				{
					GameBase.FavouritesB.Remove(beatmapChecksum);
					GameBase.FavouritesB.Add(this.updateBeatmap.BeatmapChecksum);
				}
				this.RefreshScores();
				return;
			}
			this.checkButton.IsClickable = true;
			this.checkButton.FadeIn(100);
			GameBase.ShowMessage("An update could not be downloaded at this time.");
			if (this.checkButton.Tag != null)
			{
				((pSprite)this.checkButton.Tag).Transformations[0] = ((pSprite)this.checkButton.Tag).Transformations[0].CloneReverse();
			}
			if (File.Exists(this.newBeatmapName))
			{
				File.Delete(this.newBeatmapName);
			}
		}

		/// <summary>
		/// The Score stored in the clicked entry's Tag is played back as a replay on the rank
		/// screen.
		/// </summary>
		private static void score_OnClick(object sender, EventArgs e)
		{
			AudioEngine.PlaySample(AudioEngine.s_MenuHit);
			GameBase.ReplayScore = (Score)((pSprite)sender).Tag;
			GameBase.ReplayMode = true;
			GameBase.Instance.ChangeMode(GameStates.Rank);
		}

		/// <summary>
		/// Pulses the logo sprites. Without beat sync, position runs through a 1000 ms cycle taken
		/// from the game clock. With beat sync, it is the time since the beat offset modulo the
		/// beat length. Example: beatLength 500 and 1250 ms past the offset give position 250 in a
		/// 500 ms cycle. Scale and alpha for s_Osu and s_Osu1 are recomputed from position on every
		/// draw.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			if (this.Exiting)
			{
				return;
			}
			int position = gameTime.TotalGameTime.Milliseconds % 1000;
			int length = 1000;
			if (BeatmapManager.Current != null && AudioEngine.beatSync && AudioEngine.Time - AudioEngine.beatOffset > 0.0)
			{
				position = (int)Math.Floor((AudioEngine.Time - AudioEngine.beatOffset) % AudioEngine.beatLength);
				length = (int)AudioEngine.beatLength;
			}
			this.s_Osu.CurrentScale = osu.Graphics.Sprites.SpriteManager.easeInVal(position, 0.45f, 0.4f, length);
			this.s_Osu1.CurrentColour = new Color(0, 0, 0, (byte)(255f * osu.Graphics.Sprites.SpriteManager.easeInVal(position, 0.7f, 0f, length)));
			this.s_Osu1.CurrentScale = osu.Graphics.Sprites.SpriteManager.easeInVal(position, 0.45f, 0.49f, length);
			base.Draw(gameTime);
			this.spriteManager.Draw();
		}

		/// <summary>
		/// Signals that loading has finished, unless the constructor already did so while bailing
		/// out.
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();
			if (!this.Exiting)
			{
				GameBase.LoadComplete();
			}
		}

		/// <summary>
		/// Builds the whole screen. Mods, option buttons and scoreboard controls exist only in play
		/// selection (PlayMode), and the edit path shows an import hint instead. Every screen gets
		/// the logo, back button, ranking texts, tabs and search field. It then loads the tree and
		/// selects a starting row.
		/// </summary>
		internal SongSelectionMenu(Game game)
			: base(game)
		{
			this.content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);
			this.OnlineScoreDisplay = ConfigManager.sOnlineDefault;
			this.PlayMode = (GameBase.GameState == GameStates.SelectPlay);
			// Beatmaps are reprocessed only when new files were found, a refresh was forced, or
			// nothing is loaded. forceRefresh is cleared afterwards, so one Refresh causes one
			// reprocess.
			this.newFiles = BeatmapManager.CheckNewFiles();
			if (this.newFiles || SongSelectionMenu.forceRefresh || BeatmapManager.BeatmapAvailable.Count == 0)
			{
				BeatmapManager.ProcessBeatmaps();
			}
			ScoreManager.InitializeScoreManager();
			SongSelectionMenu.forceRefresh = false;
			// Cached online scores are dropped, so the board fetches them again on each visit.
			foreach (Beatmap current in BeatmapManager.BeatmapAvailable)
			{
				current.OnlineScores.Clear();
			}
			GameBase.ReplayMode = false;
			GameBase.ReplayStreaming = false;
			this.scrollSpeed = 200;
			// With no beatmaps, or in play selection with only audio-only entries, it shows a
			// message and returns to the menu. Exiting then makes Update, Draw and Initialize do
			// nothing.
			if (BeatmapManager.BeatmapAvailable.Count == 0 || (this.PlayMode && BeatmapManager.BeatmapAvailable.Count - BeatmapManager.TotalAudioOnly == 0))
			{
				MessageBox.Show("You have no beatmaps!  Please place at least one beatmap or audio file in the songs directory before starting.", "osu!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				GameBase.LoadComplete();
				GameBase.Instance.ChangeMode(GameStates.Menu);
				this.Exiting = true;
				return;
			}
			// In play selection, a current map without its beatmap or audio file is replaced by
			// the first map whose beatmap is present.
			if (BeatmapManager.Current != null && (!BeatmapManager.Current.BeatmapPresent || !BeatmapManager.Current.AudioPresent) && GameBase.GameState == GameStates.SelectPlay)
			{
				BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find((Beatmap b) => b.BeatmapPresent);
			}
			GameBase.OnKeyRepeat += new GameBase.RepeatKeyEventHandler(this.GameBase_OnKeyRepeat);
			GameBase.OnMouseWheelDown += new EventHandler(this.GameBase_OnMouseWheelDown);
			GameBase.OnMouseWheelUp += new EventHandler(this.GameBase_OnMouseWheelUp);
			GameBase.OnClick += new EventHandler(this.GameBase_OnClick);
			this.spriteManager = new osu.Graphics.Sprites.SpriteManager();
			this.details = new pSprite(GameBase.JapaneseFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10f, -2f), 0.79f, true, Color.White);
			this.details.CurrentScale = 1.4f;
			this.spriteManager.Add(this.details);
			this.details2 = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10f, 18f), 0.79f, true, Color.White);
			this.details2.CurrentScale = 1f;
			this.spriteManager.Add(this.details2);
			this.details3 = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10f, 33f), 0.79f, true, Color.White);
			this.details3.CurrentScale = 1f;
			this.spriteManager.Add(this.details3);
			if (this.PlayMode)
			{
				// The mod buttons start fully transparent. They appear only when
				// buttonMods_OnClick opens the panel and SetMods fades each to its on or off
				// alpha.
				this.modNoFail = new pSprite(this.content.Load<Texture2D>("selection-mod-nofail"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168f, 390f), 0.95f, true, Color.TransparentWhite);
				this.modNoFail.OnClick += new EventHandler(this.modNoFail_OnClick);
				this.modNoFail.IsClickable = true;
				this.modNoFail.ToolTip = "You can't fail.  No matter what.";
				this.modNoFail.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modNoFail);
				this.modEasy = new pSprite(this.content.Load<Texture2D>("selection-mod-easy"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168f, 340f), 0.95f, true, Color.TransparentWhite);
				this.modEasy.OnClick += new EventHandler(this.modEasyMode_OnClick);
				this.modEasy.ToolTip = "Reduces overall difficulty - larger circles, more forgiving\nHP drain, less accuracy required.";
				this.modEasy.IsClickable = true;
				this.modEasy.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modEasy);
				this.modNoVideo = new pSprite(this.content.Load<Texture2D>("selection-mod-novideo"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168f, 240f), 0.95f, true, Color.TransparentWhite);
				this.modNoVideo.OnClick += new EventHandler(SongSelectionMenu.modNoVideo_OnClick);
				this.modNoVideo.ToolTip = "A handy mod to disable video temporarily when required.";
				this.modNoVideo.IsClickable = true;
				this.modNoVideo.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modNoVideo);
				this.modSuddenDeath = new pSprite(this.content.Load<Texture2D>("selection-mod-suddendeath"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(218f, 390f), 0.95f, true, Color.TransparentWhite);
				this.modSuddenDeath.OnClick += new EventHandler(this.modSuddenDeath_OnClick);
				this.modSuddenDeath.ToolTip = "Miss a note and fail.";
				this.modSuddenDeath.IsClickable = true;
				this.modSuddenDeath.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modSuddenDeath);
				this.modHidden = new pSprite(this.content.Load<Texture2D>("selection-mod-hidden"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168f, 290f), 0.95f, true, Color.TransparentWhite);
				this.modHidden.OnClick += new EventHandler(SongSelectionMenu.modHidden_OnClick);
				this.modHidden.ToolTip = "Play with no approach circles and fading notes for a slight\nscore advantage.";
				this.modHidden.IsClickable = true;
				this.modHidden.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modHidden);
				this.modHardRock = new pSprite(this.content.Load<Texture2D>("selection-mod-hardrock"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(218f, 340f), 0.95f, true, Color.TransparentWhite);
				this.modHardRock.OnClick += new EventHandler(this.modHardRock_OnClick);
				this.modHardRock.ToolTip = "Everything just got a bit harder..";
				this.modHardRock.IsClickable = true;
				this.modHardRock.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modHardRock);
				this.modDoubleTime = new pSprite(this.content.Load<Texture2D>("selection-mod-doubletime"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(218f, 290f), 0.95f, true, Color.TransparentWhite);
				this.modDoubleTime.OnClick += new EventHandler(SongSelectionMenu.modDoubleTime_OnClick);
				this.modDoubleTime.ToolTip = "Zoooooooooom";
				this.modDoubleTime.IsClickable = true;
				this.modDoubleTime.HoverEffect = new Transformation(TransformationType.Scale, 1f, 1.2f, 0, 120);
				this.spriteManager.Add(this.modDoubleTime);
				this.modBackground = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(139f, 216f), 0.5f, true, new Color(0, 0, 0, 190));
				this.modBackground.CurrentColour = Color.TransparentBlack;
				this.modBackground.UseVectorScale = true;
				this.modBackground.VectorScale = new Vector2(170f, 325f);
				this.modBackground.HoverEffect = new Transformation();
				this.modBackground.IsClickable = true;
				this.spriteManager.Add(this.modBackground);
				// Each bottom button is two sprites. A base image sits at depth 0.95, and over it
				// a near-invisible overlay (alpha 1 of 255) at 0.96 takes the clicks and fades in
				// on hover. The field ends up holding the overlay.
				this.buttonMods = new pSprite(this.content.Load<Texture2D>("selection-mods"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140f, 419f), 0.95f, true, Color.White);
				this.spriteManager.Add(this.buttonMods);
				this.buttonMods = new pSprite(this.content.Load<Texture2D>("selection-mods-over"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140f, 419f), 0.96f, true, new Color(255, 255, 255, 1));
				this.buttonMods.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1f, 0, 150);
				this.buttonMods.IsClickable = true;
				this.buttonMods.OnClick += new EventHandler(this.buttonMods_OnClick);
				this.spriteManager.Add(this.buttonMods);
				this.buttonRandom = new pSprite(this.content.Load<Texture2D>("selection-random"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(188f, 419f), 0.95f, true, Color.White);
				this.spriteManager.Add(this.buttonRandom);
				this.buttonRandom = new pSprite(this.content.Load<Texture2D>("selection-random-over"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(188f, 419f), 0.96f, true, new Color(255, 255, 255, 1));
				this.buttonRandom.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1f, 0, 150);
				this.buttonRandom.IsClickable = true;
				this.buttonRandom.OnClick += new EventHandler(this.buttonRandom_OnClick);
				this.spriteManager.Add(this.buttonRandom);
				this.buttonOptions = new pSprite(this.content.Load<Texture2D>("selection-options"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(236f, 419f), 0.95f, true, Color.White);
				this.spriteManager.Add(this.buttonOptions);
				this.buttonOptions = new pSprite(this.content.Load<Texture2D>("selection-options-over"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(236f, 419f), 0.96f, true, new Color(255, 255, 255, 1));
				this.buttonOptions.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1f, 0, 150);
				this.buttonOptions.IsClickable = true;
				this.buttonOptions.OnClick += new EventHandler(this.buttonOptions_OnClick);
				this.spriteManager.Add(this.buttonOptions);
				// The option buttons stack upward from y 398 in steps of 21: 398, 377, 356 and
				// 335. They start transparent until the options toggle shows them.
				int optionY = 398;
				int optionSpacing = 21;
				this.optionButtons.Add(new pButton(this.spriteManager, "Clear Unplayed List", new Vector2(236f, optionY), new Vector2(160f, 20f), 0.9f, Color.Crimson, new EventHandler(this.optionClearUnplayed)));
				optionY -= optionSpacing;
				this.optionButtons.Add(new pButton(this.spriteManager, "Remove Selected Beatmap", new Vector2(236f, optionY), new Vector2(160f, 20f), 0.9f, Color.Crimson, new EventHandler(this.optionDeleteBeatmap)));
				optionY -= optionSpacing;
				this.optionButtons.Add(new pButton(this.spriteManager, "Add to FavouritesB", new Vector2(236f, optionY), new Vector2(160f, 20f), 0.9f, Color.Crimson, new EventHandler(this.optionAddFavouriteB)));
				optionY -= optionSpacing;
				this.optionButtons.Add(new pButton(this.spriteManager, "Add to FavouritesA", new Vector2(236f, optionY), new Vector2(160f, 20f), 0.9f, Color.Crimson, new EventHandler(this.optionAddFavouriteA)));
				foreach (pButton button in this.optionButtons)
				{
					foreach (pSprite sprite in button.sprites)
					{
						sprite.CurrentColour = Color.TransparentWhite;
					}
				}
				this.modMultiplier = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140f, 408f), 1f, true, Color.White);
				this.modMultiplier.CurrentScale = 0.8f;
				this.spriteManager.Add(this.modMultiplier);
				this.userStats = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(370f, 420f), 0.94f, true, Color.White);
				this.userStats.CurrentScale = 0.8f;
				this.spriteManager.Add(this.userStats);
				if (ConfigManager.sUsername.Length > 0)
				{
					ScoreManager.ShowStats(this.userStats, true);
				}
				else
				{
					this.userStats.Text = "Not logged in!";
				}
				this.s_RankOffline = this.content.Load<Texture2D>("rank-offline");
				this.s_RankOnline = this.content.Load<Texture2D>("rank-online");
				// The ranking controls sit at x 130, 157, 184 and 211 on y 66. Previous, Next and
				// Refresh start at alpha 0, and ShowScores decides when they appear.
				int rankX = 130;
				int rankSpacing = 27;
				this.rankModeToggle = new pSprite(ConfigManager.sOnlineDefault ? this.s_RankOffline : this.s_RankOnline, FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(rankX, 66f), 0.95f, true, new Color(255, 255, 255, 150));
				this.rankModeToggle.OnClick += new EventHandler(this.rankModeToggle_OnClick);
				this.rankModeToggle.IsClickable = true;
				this.rankModeToggle.ToolTip = (ConfigManager.sOnlineDefault ? "Switch to local scoreboard" : "Switch to online scoreboard");
				this.rankModeToggle.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 0, 100);
				this.spriteManager.Add(this.rankModeToggle);
				rankX += rankSpacing;
				this.rankPrev = new pSprite(this.content.Load<Texture2D>("rank-prev"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(rankX, 66f), 0.95f, true, new Color(255, 255, 255, 0));
				this.rankPrev.OnClick += new EventHandler(this.rankPrev_OnClick);
				this.rankPrev.IsClickable = true;
				this.rankPrev.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 0, 100);
				this.rankPrev.ToolTip = "Previous Page";
				this.spriteManager.Add(this.rankPrev);
				rankX += rankSpacing;
				this.rankNext = new pSprite(this.content.Load<Texture2D>("rank-next"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(rankX, 66f), 0.95f, true, new Color(255, 255, 255, 0));
				this.rankNext.OnClick += new EventHandler(this.rankNext_OnClick);
				this.rankNext.IsClickable = true;
				this.rankNext.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 0, 100);
				this.rankNext.ToolTip = "Next Page";
				this.spriteManager.Add(this.rankNext);
				rankX += rankSpacing;
				this.rankRefresh = new pSprite(this.content.Load<Texture2D>("rank-refresh"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(rankX, 66f), 0.95f, true, new Color(255, 255, 255, 0));
				this.rankRefresh.OnClick += new EventHandler(this.rankRefresh_OnClick);
				this.rankRefresh.IsClickable = true;
				this.rankRefresh.ToolTip = "Refresh Scores";
				this.rankRefresh.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 0, 100);
				this.spriteManager.Add(this.rankRefresh);
				pSprite background = new pSprite(this.content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(20f, 76f), 0.7f, true, Color.Black);
				this.spriteManager.Add(background);
			}
			else
			{
				// No mods are kept in the editor.
				ModManager.ModStatus = Mods.None;
				pSprite hint = new pSprite(this.content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(50f, 160f), 0.5f, true, Color.Black);
				this.spriteManager.Add(hint);
				hint = new pSprite(GameBase.NormalFont, "Drop an mp3/ogg file here\nto import it!", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(110f, 160f), 0.51f, true, Color.GreenYellow);
				hint.CurrentScale = 1.2f;
				this.spriteManager.Add(hint);
			}
			// The logo is three stacked copies. s_Osu and s_Osu1 are the pulsing layers set in
			// Draw. s_Osu2 is the near-invisible circular hit area, radius 125, that starts play;
			// clicking it spawns a burst growing from scale 0.8 to 4 while fading out over 800 ms.
			this.s_Osu = new pSprite(this.content.Load<Texture2D>("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600f, 450f), 0.95f, true, Color.White);
			this.s_Osu.CurrentScale = 0.4f;
			this.spriteManager.Add(this.s_Osu);
			this.s_Osu1 = new pSprite(this.content.Load<Texture2D>("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600f, 450f), 0.95f, true, Color.White);
			this.s_Osu1.CurrentScale = 0.4f;
			this.spriteManager.Add(this.s_Osu1);
			this.s_Osu2 = new pSprite(this.content.Load<Texture2D>("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600f, 450f), 1f, true, new Color(255, 255, 255, 1));
			this.s_Osu2.OnClick += new EventHandler(this.start_OnClick);
			this.s_Osu2.IsClickable = true;
			this.s_Osu2.CurrentScale = 0.55f;
			this.s_Osu2.Circular = true;
			this.s_Osu2.Radius = 125;
			this.s_Osu2.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1f, 0, 100);
			Transformation clickEffect = new Transformation(TransformationType.Fade | TransformationType.Scale, 0.8f, 4f, 0, 800)
			{
				StartAlpha = 1f,
				EndAlpha = 0f,
				Easing = EasingTypes.In
			};
			this.s_Osu2.ClickEffect = clickEffect;
			this.spriteManager.Add(this.s_Osu2);
			pSprite back = new pSprite(SkinManager.Load("menu-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0f, 480f), 0.9f, true, new Color(255, 255, 255, 153));
			back.OriginPosition = new Vector2(0f, 146f);
			back.OnClick += new EventHandler(SongSelectionMenu.back_OnClick);
			back.IsClickable = true;
			back.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 0, 300);
			this.spriteManager.Add(back);
			this.rankingModeButton = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5f, 55f), 1f, true, Color.GreenYellow);
			this.rankingModeButton.CurrentScale = 1.3f;
			this.spriteManager.Add(this.rankingModeButton);
			this.rankingDetails = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5f, 78f), 1f, true, Color.White);
			this.rankingDetails.CurrentScale = 1.2f;
			this.spriteManager.Add(this.rankingDetails);
			pSprite playfield = new pSprite(SkinManager.Load("playfield"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0f, true, new Color(85, 143, 208));
			this.spriteManager.Add(playfield);
			this.scoreList = new List<pSprite>();
			this.Tabs = new List<pSprite[]>();
			int tabX = 280;
			float depth = 0.86f;
			// One tab per TreeSortMode name, except None and Search. The first five form a row at
			// y 44, at x 280, 354, 428, 502 and 576. Before the sixth, a dark shadow tab is placed
			// at x 650 and depth drops 0.12. Later tabs sit on a back row at tabX - 350 and y 30,
			// so the sixth lands at x 300. Underscores in names become spaces, and TagNumeric
			// stores the enum value.
			foreach (string name in Enum.GetNames(typeof(TreeSortMode)))
			{
				if (!(name == "None") && !(name == "Search"))
				{
					if (this.Tabs.Count == 5)
					{
						pSprite tabShadow = new pSprite(this.content.Load<Texture2D>("selection-tab"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(tabX, 44f), depth, true, new Color(160, 8, 42));
						tabShadow.OriginPosition = new Vector2(70f, 12f);
						this.spriteManager.Add(tabShadow);
						depth -= 0.12f;
					}
					Vector2 startPosition;
					if (this.Tabs.Count < 5)
					{
						startPosition = new Vector2(tabX, 44f);
					}
					else
					{
						startPosition = new Vector2(tabX - 350, 30f);
					}
					pSprite[] tabSprites = new pSprite[2];
					pSprite tab = new pSprite(this.content.Load<Texture2D>("selection-tab"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, startPosition, depth, true, Color.Crimson);
					tab.IsClickable = true;
					tab.OnClick += new EventHandler(this.tab_OnClick);
					tab.OriginPosition = new Vector2(70f, 12f);
					tab.TagNumeric = (int)Enum.Parse(typeof(TreeSortMode), name);
					tabSprites[0] = tab;
					pSprite label = new pSprite(GameBase.SmallFont, name.Replace('_', ' '), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, startPosition, depth + 0.1f, true, Color.White);
					label.CurrentScale = 0.85f;
					label.OriginPosition = label.Font.MeasureString(name) * 0.5f - new Vector2(0f, 4f);
					tabSprites[1] = label;
					this.spriteManager.Add(label);
					this.spriteManager.Add(tab);
					depth -= 0.0001f;
					tabX += 74;
					this.Tabs.Add(tabSprites);
				}
			}
			this.searchText = new pSprite(GameBase.NormalFont, "Search:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(420f, 54f), 0.81f, true, Color.GreenYellow);
			this.spriteManager.Add(this.searchText);
			this.searchQuery = new pSprite(GameBase.NormalFont, "type to begin!", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(466f, 54f), 0.81f, true, Color.White);
			this.spriteManager.Add(this.searchQuery);
			this.searchInfo = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(420f, 66f), 0.81f, true, Color.White);
			this.searchInfo.CurrentScale = 0.8f;
			this.spriteManager.Add(this.searchInfo);
			this.searchBackground = new pSprite(this.content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(626f, 46f), 0.7f, true, new Color(0, 0, 0, 102));
			this.spriteManager.Add(this.searchBackground);
			// Picks the starting row. The editor with new files takes the last row. Play selection
			// with new files takes the last row holding the newest file's checksum. Otherwise it
			// takes the last row showing the current map.
			this.LoadTree(BeatmapTreeManager.CurrentSortMode);
			if (this.newFiles && !this.PlayMode)
			{
				this.hoverIndex = BeatmapTreeManager.MenuItems.Count - 1;
			}
			else if (this.newFiles && GameBase.NewFiles.Count > 0)
			{
				this.hoverIndex = BeatmapTreeManager.MenuItems.FindLastIndex((MenuItem m) => m.Beatmap != null && m.Beatmap.BeatmapChecksum == GameBase.NewFiles[GameBase.NewFiles.Count - 1]);
			}
			else
			{
				this.hoverIndex = BeatmapTreeManager.MenuItems.FindLastIndex((MenuItem m) => m.Beatmap == BeatmapManager.Current);
			}
			// The nearest root above the row is loaded first so its group is expanded, then the
			// row itself is loaded. The loop stops at index 1, so a row whose only root above is
			// row 0 is loaded without that step. With no row found, either the prompt appears or
			// HoverLoad refreshes the details for Current.
			if (this.hoverIndex >= 0)
			{
				int previous = this.hoverIndex;
				for (int j = previous; j > 0; j--)
				{
					if (BeatmapTreeManager.MenuItems[j].Level == 0)
					{
						this.hoverIndex = j;
						this.HoverLoad();
						break;
					}
				}
				this.hoverIndex = previous;
				this.HoverLoad();
			}
			else if (BeatmapManager.Current == null || (!BeatmapManager.Current.BeatmapPresent && this.PlayMode))
			{
				pSprite selectSong = new pSprite(GameBase.SmallFont, "Please select a song!", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10f, 110f), 0.9f, true, Color.White);
				selectSong.CurrentScale = 1.4f;
				this.spriteManager.Add(selectSong);
				this.scoreList.Add(selectSong);
			}
			else
			{
				this.HoverLoad();
			}
			pSprite border = new pSprite(this.content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, new Vector2(-150f, -1f), 0.7f, true, Color.Black);
			border.HoverEffect = new Transformation();
			border.CurrentScale = 2f;
			border.IsClickable = true;
			this.spriteManager.Add(border);
			border = new pSprite(this.content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, new Vector2(-150f, 480f), 0.7f, true, Color.Black);
			border.HoverEffect = new Transformation();
			border.IsClickable = true;
			border.CurrentScale = 2f;
			this.spriteManager.Add(border);
		}

		/// <summary>
		/// Tracks whether the option buttons are showing. buttonOptions_OnClick flips it, and the
		/// other option handlers call that toggle only while it is true.
		/// </summary>
		private bool buttonOptionsVisible;

		private readonly pSprite buttonMods;

		private readonly pSprite buttonOptions;

		private readonly pSprite buttonRandom;

		/// <summary>
		/// The no-records or update badge built by the latest ShowScores; c_DownloadFileCompleted
		/// brings it back after a failed update.
		/// </summary>
		private pSprite checkButton;

		private readonly ContentManager content;

		private readonly pSprite details;

		private readonly pSprite details2;

		private readonly pSprite details3;

		/// <summary>
		/// Set only when the constructor finds no usable beatmaps.
		/// </summary>
		private readonly bool Exiting;

		private readonly pSprite rankingDetails;

		private readonly pSprite rankingModeButton;

		private readonly pSprite rankModeToggle;

		private readonly pSprite rankNext;

		private readonly pSprite rankPrev;

		private readonly pSprite rankRefresh;

		private pSprite avatar;

		/// <summary>
		/// Static so it survives to the next instance: Refresh sets it, and the next constructor
		/// reprocesses beatmaps and clears it.
		/// </summary>
		private static bool forceRefresh;

		/// <summary>
		/// Tree level of the last row HoverLoad handled; 0 means a group root.
		/// </summary>
		private int currentLevel;

		/// <summary>
		/// Visible slot of the row under the mouse this frame, or -1 if there is none.
		/// </summary>
		private int hoverActualCount;

		/// <summary>
		/// Frames the mouse has rested on a different row. The hover moves once it passes 5.
		/// </summary>
		internal int hoverChangeDelay;

		private bool hoverCurrent;

		/// <summary>
		/// Resting colour of the highlighted row, put back when the highlight moves away.
		/// </summary>
		private Color hoverLastColour1;

		/// <summary>
		/// Set by HoverLoad when a difficulty loads. It blocks repeat auto-loads until the hover
		/// moves on.
		/// </summary>
		private bool hoverLoaded;

		/// <summary>
		/// Scroll fraction that keeps the selected group in view when the mouse is outside the
		/// list.
		/// </summary>
		private float hoverProgress;

		/// <summary>
		/// Milliseconds the mouse has stayed on hoverIndex's row. Over 1000 auto-loads the row;
		/// pb_OnClick jumps it to 3000.
		/// </summary>
		private double hoverTime;

		/// <summary>
		/// Countdown in milliseconds, 16 per frame, that holds back the audio preview during key
		/// navigation.
		/// </summary>
		private int keyCache;

		private pSprite modBackground;

		private pSprite modDoubleTime;

		private pSprite modEasy;

		private pSprite modHardRock;

		private pSprite modHidden;

		private pSprite modMultiplier;

		private pSprite modNoFail;

		private pSprite modNoVideo;

		private pSprite modSuddenDeath;

		private string newBeatmapName;

		private bool newFiles;

		private bool OnlineScoreDisplay;

		/// <summary>
		/// True once online scores have arrived and are waiting for Update to display them.
		/// </summary>
		private bool OnlineScoresPending;

		/// <summary>
		/// Index of the expanded root row, where mouse-wheel group navigation starts.
		/// </summary>
		private int openLevel;

		private bool PlayMode;

		private bool popupMenuActive;

		/// <summary>
		/// Fraction of listHeight scrolled off the top in the current frame.
		/// </summary>
		private float progress;

		private bool rouletteActive;

		/// <summary>
		/// Frames counted since the last roulette step.
		/// </summary>
		private int rouletteCurrent;

		private pSprite s_Osu;

		private pSprite s_Osu1;

		private pSprite s_Osu2;

		private Texture2D s_RankOffline;

		private Texture2D s_RankOnline;

		private List<pSprite> scoreList;

		/// <summary>
		/// Zero-based scoreboard page of 6 entries; only used online.
		/// </summary>
		private int ScorePage;

		/// <summary>
		/// Row tween duration in milliseconds, between about 200 and 800.
		/// </summary>
		private int scrollSpeed;

		private pSprite searchBackground;

		private pSprite searchInfo;

		private bool searchMode;

		private pSprite searchQuery;

		private pSprite searchText;

		private osu.Graphics.Sprites.SpriteManager spriteManager;

		private List<pSprite[]> Tabs;

		private Beatmap updateBeatmap;

		private pSprite userStats;

		/// <summary>
		/// Tab to go back to when a search is cancelled. None means no search has started.
		/// </summary>
		private TreeSortMode beforeSearch = TreeSortMode.None;

		/// <summary>
		/// True until one layout pass has run after a tree load, so rows are placed instead of
		/// tweened.
		/// </summary>
		private bool firstMove = true;

		/// <summary>
		/// Stops continuePlayback from being set on the first selection after the screen opens.
		/// </summary>
		private bool FirstSelection = true;

		/// <summary>
		/// Index in MenuItems of the hovered or selected row, or -1 for none.
		/// </summary>
		private int hoverIndex = -1;

		/// <summary>
		/// Index of the expanded root whose colours are active, or -1.
		/// </summary>
		private int hoverLastLoaded0 = -1;

		/// <summary>
		/// Index of the loaded, highlighted difficulty row, or -1.
		/// </summary>
		private int hoverLastLoaded1 = -1;

		/// <summary>
		/// Sort mode last loaded; tabs are restyled only when it changes.
		/// </summary>
		private TreeSortMode loadedMode = TreeSortMode.None;

		private List<pButton> optionButtons = new List<pButton>();

		private List<pButton> popupMenuButtons = new List<pButton>();

		/// <summary>
		/// Frames to wait before the next roulette step. It grows by 1.4 each step and is reset
		/// whenever the roulette stops or restarts.
		/// </summary>
		private float rouletteSpeed = 0.0001f;

		/// <summary>
		/// Tested against the mouse in layout coordinates. It covers x 270 to 639 over the full 480
		/// height, where mouse scrolling is active.
		/// </summary>
		private Rectangle selectionValidArea = new Rectangle(270, 0, 370, 480);
	}
}
