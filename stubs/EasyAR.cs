// Stand-in for the EasyAR SDK (namespace EasyAR): not the real thing. It holds only the members
// that src/ calls. The camera is a picture's bytes set on the tracker (CameraFrame) by the start or
// a test; the video player prints what it does and keeps its State.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EasyAR {
    public enum StorageType {
        Absolute
    }

    public class Target {
        public Target(int id, string name) {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }

    public class ImageTargetBaseBehaviour : MonoBehaviour {
        private static int lastId;

        private ImageTrackerBaseBehaviour tracker;
        private string path;
        internal byte[] image;
        internal bool found;

        public bool ActiveTargetOnStart;

        public event Action<ImageTargetBaseBehaviour> TargetFound;
        public event Action<ImageTargetBaseBehaviour> TargetLost;
        public event Action<ImageTargetBaseBehaviour, ImageTrackerBaseBehaviour, bool> TargetLoad;
        public event Action<ImageTargetBaseBehaviour, ImageTrackerBaseBehaviour, bool> TargetUnload;

        public Target Target { get; private set; }

        protected virtual void Awake() {
        }

        protected virtual void Start() {
        }

        /// <summary>
        /// Leaves the tracker it was bound to, then loads into the new one once set up. Bind(null)
        /// only leaves.
        /// </summary>
        public void Bind(ImageTrackerBaseBehaviour tracker) {
            this.tracker?.UnloadImageTargetBehaviour(this);
            this.tracker = tracker;
            Load();
        }

        public void SetupWithImage(string path, StorageType storage, string name, Vector2 size) {
            Target = new Target(++lastId, name);
            this.path = path;
            Load();
        }

        /// <summary>
        /// Reads the image file: the target joins the tracker, or TargetLoad tells false when the
        /// file can't be read.
        /// </summary>
        private void Load() {
            if (tracker == null || Target == null) {
                return;
            }
            try {
                image = File.ReadAllBytes(path);
                tracker.loaded.Add(this);
            } catch (Exception) {
                image = null;
            }
            TargetLoad?.Invoke(this, tracker, image != null);
        }

        internal void SetFound(bool value) {
            found = value;
            (found ? TargetFound : TargetLost)?.Invoke(this);
        }

        internal void Unloaded(ImageTrackerBaseBehaviour from) {
            TargetUnload?.Invoke(this, from, true);
        }
    }

    public class ImageTargetBehaviour : ImageTargetBaseBehaviour {
    }

    public class ImageTrackerBaseBehaviour : MonoBehaviour {
        internal readonly List<ImageTargetBaseBehaviour> loaded = new List<ImageTargetBaseBehaviour>();

        /// <summary>
        /// Stand-in only: the camera's current frame, the bytes of a picture, or null for none.
        /// </summary>
        public byte[] CameraFrame;

        /// <summary>
        /// A copy, so callers may unload while they loop.
        /// </summary>
        public List<ImageTargetBaseBehaviour> LoadedTargetBehaviours {
            get { return new List<ImageTargetBaseBehaviour>(loaded); }
        }

        public void UnloadImageTargetBehaviour(ImageTargetBaseBehaviour target) {
            if (loaded.Remove(target)) {
                target.Unloaded(this);
            }
        }

        /// <summary>
        /// A loaded target whose picture the frame shows is found, once until it is lost.
        /// </summary>
        private void Update() {
            foreach (ImageTargetBaseBehaviour target in LoadedTargetBehaviours) {
                bool seen = CameraFrame != null && target.image.SequenceEqual(CameraFrame);
                if (seen != target.found) {
                    target.SetFound(seen);
                }
            }
        }
    }

    public class ImageTrackerBehaviour : ImageTrackerBaseBehaviour {
    }

    /// <summary>
    /// The renderer's video player: prints what it does with Path and keeps its State.
    /// </summary>
    public class VideoPlayerBaseBehaviour : MonoBehaviour {
        public StorageType Storage;
        public string Path;

        /// <summary>
        /// Stand-in only: "closed", "playing" or "paused".
        /// </summary>
        public string State { get; private set; } = "closed";

        public void Open() {
            Set("open", "playing");
        }

        public void Close() {
            Set("close", "closed");
        }

        public void Play() {
            Set("play", "playing");
        }

        public void Pause() {
            Set("pause", "paused");
        }

        private void Set(string action, string state) {
            Console.WriteLine(action + " " + Path);
            State = state;
        }
    }
}
