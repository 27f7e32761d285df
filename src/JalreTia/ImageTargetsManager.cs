/*
 * Keeps a local catalog of image targets in step with a server and registers each entry with the
 * tracker. Start reads the binary catalog from persistent storage and loads a target for each
 * entry, then checks the server. It asks for a version, and only when that differs does it fetch
 * the catalog, delete stale entries and download new or changed images. Each change is saved at
 * once and its target reloaded. The helpbar shows progress, and touching a video player toggles
 * its playback.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using EasyAR;

namespace JalreTia {
    public class ImageTargetsManager : MonoBehaviour {
        public string serverAddress;
        public string versionPath;
        public string catalogPath;

        public ImageTrackerBehaviour tracker;
        public VideoPlayerManager playerManager;
        public HelpbarBehavior helpbar;

        public class VersionMessage {
            public int code;
            public string message;
            public string version;
        }

        public class CatalogMessage {
            public int code;
            public string message;
            public List<TargetMeta> targets;
        }

        // field that will store in binary
        [Serializable]
        public class TargetMeta {
            /// <summary>
            /// timestamp is compared as a plain string to decide whether a target changed, and
            /// imageUrl is relative to serverAddress.
            /// </summary>
            public int targetId;
            public string timestamp;
            public string imageUrl;
            public string videoUrl;
        }

        [Serializable]
        public class TargetCatalog {
            /// <summary>
            /// An empty catalog has version "0", so a fresh install differs from any server version
            /// other than "0" and downloads everything.
            /// </summary>
            public string version = "0";
            public Dictionary<int, TargetMeta> targetsStore = new Dictionary<int, TargetMeta>();
        }

        /// <summary>
        /// Header written first in catalog.dat. A file with any other header is ignored and the
        /// catalog starts empty.
        /// </summary>
        private const string catalogFormat = "catalog-v1";

        private string catalogPersistentPath;
        private string imagePersistencePath;

        /// <summary>
        /// Set by UpdateTarget when an image download fails. UpdateCatalog clears it at the start
        /// and commits the new version only if it is still false.
        /// </summary>
        private bool failFlag;
        private TargetCatalog catalog;

        // record loaded target: targetId -> target
        private volatile Dictionary<int, ImageVideoTarget> loadedTargetIds = 
            new Dictionary<int, ImageVideoTarget>();

        /// <summary>
        /// Creates a GameObject with an ImageVideoTarget and binds it to the tracker, using the
        /// image stored under the id; for example, id 7 reads imagePersistencePath + "7" and is
        /// named "7". Dictionary.Add throws on an id that is already loaded, so reloads go through
        /// tryReloadTarget, which unloads first.
        /// </summary>
        private void loadTarget(TargetMeta tm) {
            GameObject obj = new GameObject("Target-" + tm.targetId);
            ImageVideoTarget target = obj.AddComponent<ImageVideoTarget>();
            target.id = tm.targetId;
            target.videoPlayerManager = playerManager;
            target.player = null;
            target.videoUrl = tm.videoUrl;
            target.ActiveTargetOnStart = false;
            target.Bind(tracker);
            target.SetupWithImage(imagePersistencePath + tm.targetId,
                                  StorageType.Absolute,
                                  tm.targetId + "",
                                  new Vector2(10f, 10f));
            loadedTargetIds.Add(tm.targetId, target);
        }

        private void loadTargets() {
            foreach (TargetMeta tm in catalog.targetsStore.Values) {
                loadTarget(tm);
            }
        }
        /// <summary>
        /// Replaces the file with the header, the version, the count, then each target's id and
        /// three strings, in the order loadCatalog reads them. Nulls become empty strings because
        /// BinaryWriter.Write(string) rejects null.
        /// </summary>
        private void saveCatalog() {
            FileStream file = File.Open(catalogPersistentPath, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(file);
            writer.Write(catalogFormat);
            writer.Write(catalog.version ?? string.Empty);
            writer.Write(catalog.targetsStore.Count);
            foreach (TargetMeta tm in catalog.targetsStore.Values) {
                writer.Write(tm.targetId);
                writer.Write(tm.timestamp ?? string.Empty);
                writer.Write(tm.imageUrl ?? string.Empty);
                writer.Write(tm.videoUrl ?? string.Empty);
            }
            writer.Close();
        }
        /// <summary>
        /// A missing file, a wrong header or any read error gives an empty catalog with version
        /// "0". If an id appears twice in the file, its last entry wins.
        /// </summary>
        private void loadCatalog() {
            if (File.Exists(catalogPersistentPath)) {
                Debug.Log(catalogPersistentPath);
                FileStream file = File.Open(catalogPersistentPath, FileMode.Open);
                BinaryReader reader = new BinaryReader(file);
                try {
                    if (reader.ReadString() != catalogFormat) {
                        catalog = new TargetCatalog();
                    } else {
                        TargetCatalog loaded = new TargetCatalog();
                        loaded.version = reader.ReadString();
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; i++) {
                            TargetMeta tm = new TargetMeta();
                            tm.targetId = reader.ReadInt32();
                            tm.timestamp = reader.ReadString();
                            tm.imageUrl = reader.ReadString();
                            tm.videoUrl = reader.ReadString();
                            loaded.targetsStore[tm.targetId] = tm;
                        }
                        catalog = loaded;
                    }
                } catch (Exception) {
                    catalog = new TargetCatalog();
                } finally {
                    reader.Close();
                }
            } else {
                catalog = new TargetCatalog();
            }
            Debug.Log("Local version: " + catalog.version);
        }

        /// <summary>
        /// Start reads both paths, and Unity runs Awake before Start.
        /// </summary>
        protected void Awake() {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Screen.fullScreen = false;
            if (PlayerPrefs.GetString("cellular") == null) {
                PlayerPrefs.SetString("cellular", "false");
                PlayerPrefs.Save();
            }
            catalogPersistentPath = Application.persistentDataPath + "/catalog.dat";
            imagePersistencePath = Application.persistentDataPath + "/image/";
            if (!Directory.Exists(imagePersistencePath)) {
                Directory.CreateDirectory(imagePersistencePath);
            }
        }
        /// <summary>
        /// Saved targets are loaded before any network check, so recognition works offline with the
        /// last saved catalog.
        /// </summary>
        protected void Start() {
            loadCatalog();
            loadTargets();
            UpdateAll();
        }

        public void UpdateAll() {
            StartCoroutine(UpdateTimeStamp());
        }
        /// <summary>
        /// Without a connection, or on mobile data while "cellular" is not "true", it shows a
        /// static status and stops. Otherwise it requests the version: if the version matches, the
        /// default help text comes back, and if it differs, it waits for UpdateCatalog.
        /// </summary>
        IEnumerator UpdateTimeStamp() {
            switch (Application.internetReachability) {
                case NetworkReachability.NotReachable:
                    displayStatus("无网络");
                    yield break;

                case NetworkReachability.ReachableViaCarrierDataNetwork:
                    if(PlayerPrefs.GetString("cellular") == "true") {
                        break;
                    } else {
                        displayStatus("不使用移动网络");
                        yield break;
                    }
            }

            displayOnGoingStatus("检查目录更新");
            var wwwVersion = new WWW(serverAddress + versionPath);
            yield return wwwVersion;

            if (wwwVersion.error == null) {
                var msg = JsonUtility.FromJson<VersionMessage>(wwwVersion.text);
                Debug.Log("Latest version: " + msg.version);
                
                if (msg.version != catalog.version) {
                    yield return StartCoroutine(UpdateCatalog(msg.version));
                } else {
                    restoreStatus();
                }
            } else {
                Debug.Log("Failed to update catalog");
            }
        }

        /// <summary>
        /// Works in two passes. First, entries missing from the server list are deleted. Then each
        /// server entry is compared by timestamp and added or updated, each download waiting for
        /// the previous one.
        /// </summary>
        IEnumerator UpdateCatalog(string version) {
            failFlag = false;
            displayOnGoingStatus("更新图片目录");
            var wwwCatalog = new WWW(serverAddress + catalogPath);
            yield return wwwCatalog;

            if (wwwCatalog.error == null) {
                var msg = JsonUtility.FromJson<CatalogMessage>(wwwCatalog.text);
                // cleanup local catalog
                {
                    // Keys are copied first because DeleteFromCatalog removes from targetsStore,
                    // which cannot change while it is being enumerated.
                    var keys = new List<int>(catalog.targetsStore.Keys);
                    foreach (var key in keys) {
                        if (!msg.targets.Exists(e => e.targetId == key)) {
                            DeleteFromCatalog(key);
                        }
                    }
                }
                foreach (var target in msg.targets) {
                    if (catalog.targetsStore.ContainsKey(target.targetId)) {
                        var old = catalog.targetsStore[target.targetId];
                        Debug.Log("Target" + target.targetId + ": Local version : " 
                            + old.timestamp + " Latest version: " + target.timestamp);
                        if (old.timestamp != target.timestamp) {
                            yield return StartCoroutine(UpdateTarget(target, old));
                        } else {
                            Debug.Log("Target" + target.targetId + " up to date");
                        }
                    } else {
                        yield return StartCoroutine(UpdateTarget(target));
                    }
                }
                // Finished targets are already saved, so a failure keeps that progress but leaves
                // the old version, and the next UpdateAll compares the remaining targets again.
                if (!failFlag) {
                    restoreStatus();
                    catalog.version = version;
                    saveCatalog();
                }
            } else {
                displayStatus("图片目录更新失败");
                Debug.Log("Failed to download catalog.");
            }
        }

        void DeleteFromCatalog(int id) {
            tryUnloadTarget(id);
            catalog.targetsStore.Remove(id);
            File.Delete(imagePersistencePath + id);
            saveCatalog();
        }
        /// <summary>
        /// With an old entry and the same imageUrl, only the metadata changed, such as the video
        /// URL, so the stored image is kept and the target is reloaded to pick up the new values.
        /// Otherwise the image overwrites imagePersistencePath + id before the entry is stored and
        /// reloaded.
        /// </summary>
        IEnumerator UpdateTarget(TargetMeta target, TargetMeta old = null) {
            if (old != null && target.imageUrl == old.imageUrl) {
                catalog.targetsStore[target.targetId] = target;
                saveCatalog();
                tryReloadTarget(target.targetId);
                yield break;
            }
            var wwwImageData = new WWW(serverAddress + "/" + target.imageUrl);
            yield return wwwImageData;

            if (wwwImageData.error == null) {
                FileStream fs = File.Create(imagePersistencePath + target.targetId);
                fs.Write(wwwImageData.bytes, 0, wwwImageData.bytes.Length);
                fs.Close();
                catalog.targetsStore[target.targetId] = target;
                saveCatalog();
                tryReloadTarget(target.targetId);
            } else {
                // The catalog entry is left as it was, so the previous image and metadata stay in
                // use.
                failFlag = true;
                Debug.Log("Failed to download image: " + serverAddress + "/" + target.imageUrl);
            }
        }

        private void tryUnloadTarget(int id) {
            if (loadedTargetIds.ContainsKey(id)) {
                tracker.UnloadImageTargetBehaviour(loadedTargetIds[id]);
                loadedTargetIds.Remove(id);
            }
        }

        /// <summary>
        /// The id must already be in the catalog, so callers store the entry before reloading.
        /// </summary>
        private void tryReloadTarget(int id) {
            tryUnloadTarget(id);
            loadTarget(catalog.targetsStore[id]);
        }

        private void UnloadAll() {
            foreach (var tg in tracker.LoadedTargetBehaviours) {
                tracker.UnloadImageTargetBehaviour(tg);
                loadedTargetIds.Remove(((ImageVideoTarget)tg).id);
            }
        }

        private void restoreStatus() {
            helpbar.showDefault();
        }

        private void displayOnGoingStatus(string log) {
            helpbar.setBlinkText(log);
        }

        private void displayStatus(string log) {
            helpbar.setStaticText(log);
        }

        /// <summary>
        /// Each new touch casts a ray from the main camera. If it hits an object with a
        /// VideoPlayerBehaviour, that player switches between play and pause, so the player needs a
        /// collider to be hit.
        /// </summary>
        public void Update() {
            foreach(Touch t in Input.touches) {
                if (t.phase == TouchPhase.Began) {
                    var ray = Camera.main.ScreenPointToRay(t.position);
                    RaycastHit hit;
                    if (Physics.Raycast(ray, out hit)) {
                        var obj = hit.transform.gameObject.GetComponent<VideoPlayerBehaviour>();
                        if (obj) {
                            obj.TogglePlay();
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Unbinds every loaded target from the tracker when this manager is destroyed.
        /// </summary>
        void OnDestroy() {
            foreach (var t in tracker.LoadedTargetBehaviours) {
                t.Bind(null);
            }
        }
    }
}
