/*
 * An image target that keeps its child objects hidden until the tracker finds it. Start hides all
 * descendants, TargetFound shows them and TargetLost hides them again. Load and unload events are
 * only logged, with the target's id and name.
 */
using UnityEngine;
using EasyAR;

namespace JalreTia
{
    public class EasyImageTargetBehaviour : ImageTargetBehaviour
    {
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
        }

        /// <summary>
        /// Walks the tree depth first and deactivates every descendant. The root is skipped so that
        /// this component stays enabled and still receives the found event that shows them again.
        /// </summary>
        private void HideObjects(Transform trans)
        {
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
            ShowObjects(transform);
            Debug.Log("Found: " + Target.Id);
        }

        private void OnTargetLost(ImageTargetBaseBehaviour behaviour) {
            HideObjects(transform);
            Debug.Log("Lost: " + Target.Id);
        }

        private void OnTargetLoad(ImageTargetBaseBehaviour behaviour, ImageTrackerBaseBehaviour tracker, bool status)
        {
            Debug.Log("Load target (" + status + "): " + Target.Id + " (" + Target.Name + ")  -> " + tracker);
        }

        private void OnTargetUnload(ImageTargetBaseBehaviour behaviour, ImageTrackerBaseBehaviour tracker, bool status)
        {
            Debug.Log("Unload target (" + status + "): " + Target.Id + " (" + Target.Name + ")  -> " + tracker);
        }
    }
}
