// Stands in for the RepoOmniPossession plug-in: it moves the main camera to a possessed object and,
// on the master, drives that object's controller each frame.
using UnityEngine;

namespace RepoOmniPossession
{
    public interface IPossessedController
    {
        void Initialize(GameObject target);
        void HandleInputAndMovement();
    }

    public static class OmniPossessionManager
    {
        private static GameObject target;
        private static PossessionDriver driver;

        public static Camera MainCamera { get; set; }
        public static Transform OriginalCamParent { get; set; }
        public static Vector3 OriginalCamLocalPos { get; set; }
        public static Quaternion OriginalCamLocalRot { get; set; }
        public static AudioListener CurrentAudioListener { get; set; }
        public static bool IsPossessed { get; private set; }
        public static IPossessedController CurrentController { get; private set; }

        public static void EnterPossession(GameObject possessed, IPossessedController controller)
        {
            MainCamera = Camera.main;
            OriginalCamParent = MainCamera.transform.parent;
            OriginalCamLocalPos = MainCamera.transform.localPosition;
            OriginalCamLocalRot = MainCamera.transform.localRotation;
            CurrentAudioListener = new GameObject("Possession Listener").AddComponent<AudioListener>();
            CurrentAudioListener.transform.SetParent(MainCamera.transform, false);
            if (!driver)
            {
                driver = new GameObject("OmniPossession").AddComponent<PossessionDriver>();
                Object.DontDestroyOnLoad(driver);
            }
            target = possessed;
            controller.Initialize(possessed);
            CurrentController = controller;
            IsPossessed = true;
        }

        public static void ExitPossession()
        {
            MainCamera.transform.SetParent(OriginalCamParent, false);
            MainCamera.transform.localPosition = OriginalCamLocalPos;
            MainCamera.transform.localRotation = OriginalCamLocalRot;
            Object.Destroy(CurrentAudioListener ? CurrentAudioListener.gameObject : null);
            CurrentAudioListener = null;
            CurrentController = null;
            target = null;
            IsPossessed = false;
        }

        private sealed class PossessionDriver : MonoBehaviour
        {
            private void Update()
            {
                if (!IsPossessed || !target)
                    return;
                if (Photon.Pun.PhotonNetwork.IsMasterClient)
                    CurrentController.HandleInputAndMovement();
                MainCamera.transform.position = target.transform.position + Vector3.up * 2f;
            }
        }
    }
}
