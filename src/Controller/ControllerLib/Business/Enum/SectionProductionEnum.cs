/*
 * Progress of one scale's formula section, from waiting through measuring to complete.
 */
namespace ControllerLib.Business.Enum
{
    public enum SectionProductionEnum { WaitingMeasuring, InMeasurement, Complete }
}
