/*
 * Discharge state of every scale in one section, judged together by the host-ready and
 * batch-complete checks.
 */
using System.Collections.Generic;

namespace ControllerLib.Business.Model
{
    public class SectionDischargeModel
    {
        public string WorkOrderNo { get; set; }
        public int Section { get; set; }
        public List<ScaleDischargeModel> ScaleDischarges { get; set; }
    }
}
