/*
 * Turns a car's rigidbody pose into a fixed 50-byte network record and back. Of takes the
 * snapshot, Write serialises it field by field, and Read must take the fields back in exactly the
 * same order, since nothing in the stream marks where each one starts. Position and velocity share
 * one three-float layout through the vector helpers.
 */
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

        /// <summary>The car's body as it is now.</summary>
        public static CarState Of(VehicleBody car, int slot, int designVersion, double time)
        {
            Rigidbody body = car.Body;
            // Slot and version are cast to byte, so they are meant to lie in 0 to 255. The pose
            // comes from the rigidbody, not from the transform.
            return new CarState
            {
                Slot = (byte)slot,
                DesignVersion = (byte)designVersion,
                Position = body.position,
                Rotation = body.rotation,
                Velocity = body.linearVelocity,
                Time = time,
            };
        }

        /// <summary>Reads exactly what Write wrote.</summary>
        public static CarState Read(ref FastBufferReader reader)
        {
            var s = new CarState();
            reader.ReadValueSafe(out s.Slot);
            reader.ReadValueSafe(out s.DesignVersion);
            // Time follows the two bytes and comes before the position, as in Write. Reading the
            // fields in declaration order instead would misread every value after them.
            reader.ReadValueSafe(out s.Time);
            s.Position = ReadVector(ref reader);
            // Rotation comes back as four raw floats x, y, z, w, with no renormalising, so it
            // arrives exactly as sent.
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y);
            reader.ReadValueSafe(out float z);
            reader.ReadValueSafe(out float w);
            s.Rotation = new Quaternion(x, y, z, w);
            s.Velocity = ReadVector(ref reader);
            return s;
        }

        /// <summary>50 bytes: slot, version, time, then position, rotation and velocity as floats.</summary>
        public void Write(ref FastBufferWriter writer)
        {
            writer.WriteValueSafe(Slot);
            writer.WriteValueSafe(DesignVersion);
            // 1 + 1 byte, 8 for the double, then 12 + 16 + 12 bytes of floats make the 50.
            writer.WriteValueSafe(Time);
            WriteVector(ref writer, Position);
            writer.WriteValueSafe(Rotation.x);
            writer.WriteValueSafe(Rotation.y);
            writer.WriteValueSafe(Rotation.z);
            writer.WriteValueSafe(Rotation.w);
            WriteVector(ref writer, Velocity);
        }

        /// <summary>
        /// Shared by position and velocity, so both keep the same x, y, z order on each side.
        /// </summary>
        static Vector3 ReadVector(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y);
            reader.ReadValueSafe(out float z);
            return new Vector3(x, y, z);
        }

        static void WriteVector(ref FastBufferWriter writer, Vector3 v)
        {
            writer.WriteValueSafe(v.x);
            writer.WriteValueSafe(v.y);
            writer.WriteValueSafe(v.z);
        }
    }
}
