/*
 * Hands out VideoPlayerBehaviour instances from a first-in, first-out pool capped at maxPlayers.
 * When the pool is full, the oldest player is reused and its previous target's player field is
 * cleared. For example, with maxPlayers 2, a third target gets the first target's player.
 */
using UnityEngine;
using System.Collections.Generic;

namespace JalreTia {
    public class VideoPlayerManager : MonoBehaviour {
        public int maxPlayers;
        public VideoPlayerBehaviour playerTemplate;
        private Queue<VideoPlayerBehaviour> players;

        public VideoPlayerBehaviour getPlayer(ImageVideoTarget target) {
            VideoPlayerBehaviour player = null;
            if (players.Count >= maxPlayers) {
                while(players.Count >= maxPlayers) {
                    player = players.Dequeue();
                    player.GetTarget().player = null;
                }
            }
            if (player == null) {
                player = Instantiate(playerTemplate);
            }
            players.Enqueue(player);
            return player;
        }

        void Start() {
            players = new Queue<VideoPlayerBehaviour>();
        }
    }
}
