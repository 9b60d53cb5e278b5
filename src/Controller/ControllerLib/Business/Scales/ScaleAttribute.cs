/*
 * A scale's configured type, and whether it discharges through a middle bucket.
 */
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Scales
{
    public class ScaleAttribute
    {
        public ScaleTypeEnum ScaleType { get; set; }
        public bool IsMiddleScale { get; set; }
    }
}
