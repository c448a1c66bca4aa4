using System;
using Unity.Netcode;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>One car's pose at a moment of the server's clock, as sent over the network.</summary>
    public struct CarState
    {
        public byte Slot;
        public byte DesignVersion;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        /// <summary>Server-clock seconds.</summary>
        public double Time;

        public static CarState Of(VehicleBody car, int slot, int designVersion, double time)
        {
            throw new NotImplementedException();
        }

        public static CarState Read(ref FastBufferReader reader)
        {
            throw new NotImplementedException();
        }

        public void Write(ref FastBufferWriter writer)
        {
            throw new NotImplementedException();
        }
    }
}
