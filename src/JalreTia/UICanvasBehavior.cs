/*
 * Runs the menu canvas. An Animator flag opens and closes the menu, and its buttons play the intro
 * video, switch mobile data use and start a catalog update on the ImageTargetsManager. Escape
 * leaves the app. The "cellular" preference set here is also read by the manager and the video
 * player.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JalreTia {
    public class UICanvasBehavior : MonoBehaviour {
        public GameObject networkButton;
        public HelpbarBehavior Helpbar;
        public ImageTargetsManager targetsManager;
        
        private RawImage networkImage;

        Animator animator;

        void Awake() {
            animator = GetComponent<Animator>();
            networkImage = networkButton.GetComponent<RawImage>();
        }

        void Start() {
            CheckFirstRun();
            SetNetworkIcon();
        }

        void Update() {
            // On Android the activity is sent to the background through the Java UnityPlayer class
            // instead of quitting. Other platforms quit.
            if (Input.GetKeyUp(KeyCode.Escape)) {
                if (Application.platform == RuntimePlatform.Android) {
                    AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject> ("currentActivity");
                    jo.Call<bool>("moveTaskToBack", true);
                } else {
                    Application.Quit();
                }
            }
        }

        // Open menu
        public void OnMainMenuClicked() {
            // Opening the menu once marks the first run as done, so the intro no longer plays at
            // start.
            PlayerPrefs.SetString("firstRun", "false");
            PlayerPrefs.Save();
            Helpbar.hide();
            animator.SetBool("isMenuActivated", true);
        }

        // Close Menu
        public void OnCloseClicked() {
            Helpbar.show();
            animator.SetBool("isMenuActivated", false);
        }
        
        // Play intro video
        public void OnPlayGuideClicked() {
            PlayGuide();
        }

        // configure cellular data network usage
        public void OnNetworkConfigClicked() {
            // Turning mobile data on closes the menu and starts an update at once. Turning it off
            // only saves the setting and changes the icon.
            if (PlayerPrefs.GetString("cellular") == "true") {
                PlayerPrefs.SetString("cellular", "false");
            } else {
                PlayerPrefs.SetString("cellular", "true");
                animator.SetBool("isMenuActivated", false);
                targetsManager.UpdateAll();
            }
            PlayerPrefs.Save();
            SetNetworkIcon();
        }
        
        // Update catalog
        public void OnUpdateClicked() {
            animator.SetBool("isMenuActivated", false);
            targetsManager.UpdateAll();
        }

        private void CheckFirstRun() {
            // Any value other than "false", including the empty default of a missing key, counts
            // as a first run.
            if (PlayerPrefs.GetString("firstRun") != "false") {
                PlayGuide();
                Helpbar.show();
            }
        }
        private void PlayGuide() {
            Handheld.PlayFullScreenMovie("intro.mp4", Color.white, FullScreenMovieControlMode.CancelOnInput, FullScreenMovieScalingMode.AspectFit);
        }

        private void SetNetworkIcon() {
            if (PlayerPrefs.GetString("cellular") == "true") {
                networkImage.texture = Resources.Load<Texture>("network_yes");
            } else {
                networkImage.texture = Resources.Load<Texture>("network_no");
            }
        }
    }
}
