using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>A car built from its design, driven by its Pedal, SteerInput and Handbrake.</summary>
    public class VehicleBody : MonoBehaviour
    {
        /// <summary>The layers car colliders are on.</summary>
        public const int LayerMask = 1 << 9;

        public Rigidbody Body;
        public Transform Seat;
        /// <summary>The driver's head in the car's space; zero when none is set.</summary>
        public Vector3 HeadLocal;
        public Transform SteeringWheel;
        public Transform ThrottleLever;
        public Transform HandbrakeLever;
        public Dashboard Dash;
        /// <summary>+1 forward; -1 brakes, then reverses once slow.</summary>
        public float Pedal;
        /// <summary>+1 is right.</summary>
        public float SteerInput;
        public bool Handbrake;
        public bool Locked;
        public Action<VehicleBody> ResetOverride;

        public static VehicleBody Spawn(VehicleDesign design, Vector3 position, Quaternion rotation,
                                        Color paint = default, string driverName = null)
        {
            throw new NotImplementedException();
        }

        public static void SetCarCollisions(bool on)
        {
            throw new NotImplementedException();
        }

        public List<RaycastWheel> Wheels => throw new NotImplementedException();
        public int GroundedWheels => throw new NotImplementedException();
        public int SpringCount => throw new NotImplementedException();
        public float SpeedKmh => throw new NotImplementedException();

        public float SpringCompression(int i)
        {
            throw new NotImplementedException();
        }

        public void UsePlayerInput(VehicleInput input)
        {
            throw new NotImplementedException();
        }

        public void ResetUpright()
        {
            throw new NotImplementedException();
        }

        public void PlaceOn(Vector3 position, Vector3 tangent)
        {
            throw new NotImplementedException();
        }

        public CarProxy MakeProxy()
        {
            throw new NotImplementedException();
        }
    }
}
