/*
 * Names sixteen block kinds with implicit values 0 to 15, so reordering members changes their
 * numbers.
 */
namespace BlockRacers
{
    public enum BlockType
    {
        Box,
        Wedge,
        Seat,
        Suspension,
        SteeringHinge,
        RoadWheel,
        OffroadWheel,
        PowerCore,
        SmallEngine,
        ElectricMotor,
        V8Engine,
        WideSteeringHinge,
        Headlight,
        Taillight,
        Spoiler,
        LicensePlate
    }
}
