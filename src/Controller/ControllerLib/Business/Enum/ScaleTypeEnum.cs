/*
 * Kinds of scale; their names prefix PLC signals, such as RubberScale.WeighComplete.
 */
namespace ControllerLib.Business.Enum
{
    public enum ScaleTypeEnum { None, RubberScale, CarbonScale }
}
