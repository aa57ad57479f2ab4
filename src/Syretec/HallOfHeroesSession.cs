using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
	/// <summary>
	/// Builds the loadout a Hall of Heroes finale runs on from the running game.
	///
	/// It builds no round and names no round id: the drawing round belongs to whoever is
	/// running it, not to the hall.
	/// </summary>
	public static class HallOfHeroesSession
	{
		/// <summary>
		/// Builds the finale from the game, the functions backend when there is one, and the
		/// local wall, falling back to the default local wall.
		/// </summary>
		public static HallOfHeroesFinale Create(GameManager game, IFunctionsCommunicator functions, HallOfHeroesLocalWall localWall = null)
		{
			GameManager manager = game;
			return new HallOfHeroesFinale(new HallOfHeroesFinale.Deps
			{
				Room = manager.RoomService,
				Drawers = () => Drawers(manager.players),
				NameOf = playerId => manager.players.TryGetValue(playerId, out Player player) ? player?.Name : null,
				Rating = () => GameSettings.ContentRating,
				LocalWall = localWall ?? HallOfHeroesLocalWall.CreateDefault(),
				Guild = functions != null ? new HallOfHeroesClient(functions) : null,
				NeighborDrawing = url => NeighborDrawing(manager.DrawingCommunicator, url),
				Presenter = new HallOfHeroesPresenter(manager.uiManager, manager, playerId => manager.players.TryGetValue(playerId, out Player player) ? player?.Name : null),
				Run = routine => manager.StartCoroutine(routine),
				Clock = () => UnityEngine.Time.realtimeSinceStartup,
				Now = () => DateTimeOffset.UtcNow,
			});
		}
		/// <summary>The party's players in roster order that count toward round completion: the ones the round waits on.</summary>
		public static IReadOnlyList<string> Drawers(IReadOnlyDictionary<string, Player> party)
		{
			if (party == null) return Array.Empty<string>();
			// Drawers come in roster grid order, filtered to players that count toward round
			// completion; a null party gives an empty list.
			return PlayerGridOrder.Order(party.Values)
				.Where(PlayerRosterManager.CountsTowardRoundCompletion)
				.Select(player => player.Id)
				.ToList();
		}
		/// <summary>A neighbour's drawing from the downloader's cache, null until it is already resident.</summary>
		private static Texture NeighborDrawing(IDrawingCommunicator drawings, string url)
		{
			if (drawings == null || string.IsNullOrEmpty(url)) return null;
			if (drawings.TryGetDrawingSprite(url, out UnityEngine.Sprite sprite))
				return sprite != null ? sprite.texture : null;
			// Not resident yet: ask for it so a later open has it. This open is left empty.
			drawings.PrefetchDrawing(url);
			return null;
		}
	}
}
