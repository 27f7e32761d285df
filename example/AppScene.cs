/*
 * Builds the app's scene objects in code, wires them the way the inspector would, then drives them
 * with text commands and reports their state. The constructor makes the camera, the tracker and
 * the help bar with its text. It also makes a video player manager with an inactive template
 * player, the targets manager pointed at the tracker, players and help bar, and the canvas with
 * its network button. When a path is given, it adds one picture target bound to the tracker. Run
 * sets camera, input, platform or network values, or calls a canvas handler. The tracker frame and
 * input it sets act when the caller next runs SceneRunner.Frame. Status reads everything back as
 * one line.
 */
using System.IO;
using System.Linq;
using EasyAR;
using UnityEngine;
using UnityEngine.UI;

namespace JalreTia.Example {
    /// <summary>
    /// Plays the part of the app's Unity scene: makes and wires the objects with the inspector's
    /// values, and turns typed commands into the phone's camera, touches, keys and buttons.
    /// Application.persistentDataPath must be set first.
    /// </summary>
    public class AppScene {
        public readonly ImageTrackerBehaviour tracker;
        public readonly HelpbarBehavior helpbar;
        public readonly ImageTargetsManager manager;
        public readonly UICanvasBehavior canvas;
        public readonly EasyImageTargetBehaviour picture;
        public readonly Animator helpbarAnimator;
        public readonly Animator menuAnimator;
        public readonly RawImage networkIcon;

        public AppScene(string serverAddress, string picturePath = null) {
            new GameObject("Main Camera").AddComponent<Camera>();
            tracker = new GameObject("ImageTracker").AddComponent<ImageTrackerBehaviour>();

            GameObject helpbarObject = new GameObject("Helpbar");
            helpbarAnimator = helpbarObject.AddComponent<Animator>();
            helpbar = helpbarObject.AddComponent<HelpbarBehavior>();
            GameObject textObject = new GameObject("Text");
            textObject.transform.parent = helpbarObject.transform;
            helpbar.textbox = textObject.AddComponent<Text>();
            helpbar.defaultText = "请对准图片";

            GameObject playerObject = new GameObject("VideoPlayer");
            // Inactive, so it is never started, updated or hit: Physics.Raycast picks the first
            // active object with a Collider. Only this object and any copy of it carry a Collider
            // here, so a tap can land only on a shown player.
            playerObject.SetActive(false);
            playerObject.AddComponent<Collider>();
            VideoPlayerManager players = new GameObject("VideoPlayerManager").AddComponent<VideoPlayerManager>();
            // With two players, a third target seen takes the oldest player, as
            // PoolReclaimsTheOldestPlayer expects.
            players.maxPlayers = 2;
            players.playerTemplate = playerObject.AddComponent<VideoPlayerBehaviour>();

            // An active object runs any Awake inside AddComponent, before the fields below are
            // set; its Start waits for the first SceneRunner.Frame, when all the wiring is done.
            manager = new GameObject("ImageTargetsManager").AddComponent<ImageTargetsManager>();
            manager.serverAddress = serverAddress;
            manager.versionPath = "/version";
            manager.catalogPath = "/catalog";
            manager.tracker = tracker;
            manager.playerManager = players;
            manager.helpbar = helpbar;

            // Made inactive, so that Awake runs once its fields are set, as in a loaded scene.
            GameObject canvasObject = new GameObject("Canvas");
            canvasObject.SetActive(false);
            menuAnimator = canvasObject.AddComponent<Animator>();
            canvas = canvasObject.AddComponent<UICanvasBehavior>();
            canvas.networkButton = new GameObject("NetworkButton");
            networkIcon = canvas.networkButton.AddComponent<RawImage>();
            canvas.Helpbar = helpbar;
            canvas.targetsManager = manager;
            canvasObject.SetActive(true);

            // Bind comes first, but Load returns early until a Target exists, so the picture loads
            // during SetupWithImage; its child Content is what Status reports as shown or hidden.
            if (picturePath != null) {
                picture = new GameObject("Picture").AddComponent<EasyImageTargetBehaviour>();
                new GameObject("Content").transform.parent = picture.transform;
                picture.Bind(tracker);
                picture.SetupWithImage(Path.GetFullPath(picturePath), StorageType.Absolute, "Picture", new Vector2(10f, 10f));
            }
        }

        /// <summary>
        /// Applies one command; false for one it does not know.
        /// </summary>
        public bool Run(string command) {
            // Splitting at the first space only keeps a path with spaces whole: "see a b.png"
            // gives "see" and "a b.png". A blank line gives the word "" and falls to default.
            string[] words = command.Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1] : "";
            switch (words[0]) {
                // A missing file matches no case, so the frame stays as it was and false is
                // returned.
                case "see" when File.Exists(argument): tracker.CameraFrame = File.ReadAllBytes(argument); break;
                case "away": tracker.CameraFrame = null; break;
                // A touch at the centre of a 1080 x 1920 screen.
                case "tap": Input.touches = new[] { new Touch { phase = TouchPhase.Began, position = new Vector2(540f, 960f) } }; break;
                case "menu": canvas.OnMainMenuClicked(); break;
                case "close": canvas.OnCloseClicked(); break;
                case "guide": canvas.OnPlayGuideClicked(); break;
                case "network": canvas.OnNetworkConfigClicked(); break;
                case "update": canvas.OnUpdateClicked(); break;
                // Touches and keysUp are cleared at the end of each frame, so a tap or back press
                // lasts one frame.
                case "back": Input.keysUp.Add(KeyCode.Escape); break;
                case "android": Application.platform = RuntimePlatform.Android; break;
                // Any other argument to net matches no case and returns false.
                case "net" when argument == "none": Application.internetReachability = NetworkReachability.NotReachable; break;
                case "net" when argument == "mobile": Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork; break;
                case "net" when argument == "wifi": Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; break;
                default: return false;
            }
            return true;
        }

        public string Status() {
            string status = "help: " + helpbar.textbox.text + " isBlink=" + helpbarAnimator.GetBool("isBlink")
                + " isHide=" + helpbarAnimator.GetBool("isHide") + " | isMenuActivated=" + menuAnimator.GetBool("isMenuActivated")
                + " | icon: " + (networkIcon.texture ? networkIcon.texture.name : "none");
            // Lists only targets that hold a player now; GetBool above gives false for a bool
            // never set.
            foreach (ImageVideoTarget target in tracker.LoadedTargetBehaviours.OfType<ImageVideoTarget>().Where(t => t.player)) {
                status += " | player of target " + target.id + ": " + target.player.State + " " + target.player.Path
                    + (target.player.gameObject.activeInHierarchy ? "" : " (hidden)");
            }
            if (picture) {
                status += " | picture content " + (picture.transform.GetChild(0).gameObject.activeSelf ? "shown" : "hidden");
            }
            return status;
        }
    }
}
