using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// Makes the scene once it has loaded: the build lot's ground with the lobby on it, the
    /// course, the builder, the desktop camera, and the game joined to all of them.
    /// </summary>
    public static class Startup
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void BuildScene()
        {
            BuildLot();

            var lobby = new GameObject("Lobby").AddComponent<LobbyBuilder>();

            var course = new GameObject("Course").AddComponent<CourseBuilder>();
            course.transform.position = new Vector3(0f, 0f, 800f);
            course.RoadMaterial = Surfaces.For(new Color(0.22f, 0.22f, 0.24f));
            course.GroundMaterial = Surfaces.For(new Color(0.30f, 0.45f, 0.25f));

            var builder = new GameObject("Builder").AddComponent<BlockBuilder>();
            var view = new GameObject("Desktop camera").AddComponent<DesktopCamera>();

            // Inactive while its fields are set, so its Awake finds them.
            var holder = new GameObject("Game");
            holder.SetActive(false);
            var game = holder.AddComponent<GarageGame>();
            game.Builder = builder;
            game.DesktopCamera = view;
            game.Course = course;
            game.Lobby = lobby;
            // A headset scene also holds the XR rig.
            if (UnityEngine.XR.XRSettings.isDeviceActive) XrRig.Build(game);
            holder.SetActive(true);
        }

        /// <summary>
        /// The build lot's ground, flat under the whole garage row and the READY platform, with the
        /// ring track outside them.
        /// </summary>
        public static TestGround BuildLot()
        {
            var ground = new GameObject("Test ground");
            ground.SetActive(false);
            var lot = ground.AddComponent<TestGround>();
            lot.Size = 400f;
            lot.FlatRadius = 95f;
            lot.TrackRadius = 125f;
            ground.SetActive(true);
            return lot;
        }
    }
}
