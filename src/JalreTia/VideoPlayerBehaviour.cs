using UnityEngine;
using EasyAR;

namespace JalreTia
{
    public class VideoPlayerBehaviour : VideoPlayerBaseBehaviour
    {
        private ImageVideoTarget currentTarget;
        private bool opened;
        /// <summary>
        /// Starts true, so the first tap calls Pause.
        /// </summary>
        private bool playing = true;

        public ImageVideoTarget GetTarget() {
            return currentTarget;
        }

        public bool CheckTarget(ImageVideoTarget target) {
            return currentTarget == target;
        }

        public void TogglePlay() {
            if (playing) {
                Pause();
                playing = false;
            } 
            else {
                Play();
                playing = true;
            }
        }

        /// <summary>
        /// Moves this player onto a new target and opens that target's video. A repeat call for the
        /// current target does nothing once its video is open, so playback is not restarted when
        /// the picture is found again. The video opens only on a local network, or on mobile data
        /// when "cellular" is "true". Otherwise the path is set but nothing is opened, and the next
        /// call for the same target tries again.
        /// </summary>
        public void SetCurrentTarget(ImageVideoTarget target) {
            if (target == currentTarget && opened) return;
            Close();
            opened = false;
            currentTarget = target;
            transform.parent = currentTarget.transform;
            transform.localPosition = new Vector3(0f, 0f, 0f);
            transform.localRotation = new Quaternion();
            transform.localScale = new Vector3(0.0001f, 0.0001f, 0.0001f); 
            Storage = EasyAR.StorageType.Absolute;
            Path = currentTarget.videoUrl;
            switch(Application.internetReachability) {
                case NetworkReachability.ReachableViaCarrierDataNetwork:
                    if (PlayerPrefs.GetString("cellular") == "true") {
                        Open();
                        opened = true;
                    } else {
                        // Nothing
                    }
                    break;
                case NetworkReachability.ReachableViaLocalAreaNetwork:
                    Open();
                    opened = true;
                    break;
                case NetworkReachability.NotReachable:
                    // Nothing
                    break;
            }
        }
    }
}
