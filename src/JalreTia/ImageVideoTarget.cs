/*
 * An image target that shows its children and a video while its picture is tracked. When found, it
 * blinks a status on the help bar, takes a player from the VideoPlayerManager and shows its
 * children. When lost, it restores the default help text and hides them.
 */
using UnityEngine;
using EasyAR;

namespace JalreTia
{
    public class ImageVideoTarget : ImageTargetBehaviour
    {
        public int id;
        public string videoUrl;
        public VideoPlayerManager videoPlayerManager;
        public VideoPlayerBehaviour player;
        private HelpbarBehavior helpbar;
        
        protected override void Awake()
        {
            base.Awake();
            TargetFound += OnTargetFound;
            TargetLost += OnTargetLost;
            TargetLoad += OnTargetLoad;
            TargetUnload += OnTargetUnload;
        }

        protected override void Start()
        {
            base.Start();
            HideObjects(transform);
            helpbar = FindObjectOfType<HelpbarBehavior>();
        }

        /// <summary>
        /// The manager sets player back to null when it hands that player to another target, so a
        /// new one is requested here.
        /// </summary>
        public void LoadVideo() {
            if (player == null) {
                player = videoPlayerManager.getPlayer(this);
            }
            player.SetCurrentTarget(this);
        }

        /// <summary>
        /// Deactivates every descendant, children first, but never this object itself, so the
        /// component keeps receiving tracking events.
        /// </summary>
        private void HideObjects(Transform trans) {
            for(int i=0; i<trans.childCount; i++) {
                HideObjects(trans.GetChild(i));
            }
            if (transform != trans) {
                trans.gameObject.SetActive(false);
            }
        }
        private void ShowObjects(Transform trans) {
            for(int i=0; i<trans.childCount; i++) {
                ShowObjects(trans.GetChild(i));
            }
            if (transform != trans) {
                trans.gameObject.SetActive(true);
            }
        }
        private void OnTargetFound(ImageTargetBaseBehaviour behaviour) {
            helpbar.setBlinkText("加载视频");
            LoadVideo();
            // This runs after LoadVideo, which parents the player under this transform, so the
            // player is activated along with the other children.
            ShowObjects(transform);
            Debug.Log("Found: " + id);
        }

        private void OnTargetLost(ImageTargetBaseBehaviour behaviour) {
            helpbar.showDefault();
            HideObjects(transform);
            Debug.Log("Lost: " + id);
        }

        private void OnTargetLoad(ImageTargetBaseBehaviour behaviour, ImageTrackerBaseBehaviour tracker, bool status)
        {
            Debug.Log("Load target (" + status + "): " + id + " (" + Target.Name + ")  -> " + tracker);
        }

        private void OnTargetUnload(ImageTargetBaseBehaviour behaviour, ImageTrackerBaseBehaviour tracker, bool status)
        {
            Debug.Log("Unload target (" + status + "): " + id + " (" + Target.Name + ")  -> " + tracker);
        }
    }
}
