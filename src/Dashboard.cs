using UnityEngine;

namespace BlockRacers
{
    /// <summary>The speed, lap and place readout in front of the driver's seat.</summary>
    public class Dashboard : MonoBehaviour
    {
        TextMesh lap, speed, place;

        void Awake()
        {
            lap = Readout("Lap", -0.25f);
            speed = Readout("Speed", 0f);
            place = Readout("Place", 0.25f);
        }

        TextMesh Readout(string name, float x)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            TextMesh text = go.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter;
            text.characterSize = 0.012f;
            return text;
        }

        /// <summary>The speed in whole km/h either way; lap and place as given.</summary>
        public void Set(float speedKmh, string lap, string place)
        {
            speed.text = Mathf.Abs(speedKmh).ToString("0") + "\nkm/h";
            this.lap.text = lap;
            this.place.text = place;
        }
    }
}
