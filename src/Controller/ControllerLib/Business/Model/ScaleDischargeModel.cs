/*
 * One scale's readiness and discharge state within a section of a batch.
 */
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Model
{
    public class ScaleDischargeModel
    {
        public ScaleTypeEnum ScaleType { get; set; }
        public bool KeepReady { get; set; }
        public bool DischargeComplete { get; set; }
    }
}
