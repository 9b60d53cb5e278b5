/*
 * A work order as loaded from XML: batch counter, state, per-scale formulas and per-section
 * discharge state, all walked by the scales and the judges.
 */
using System.Collections.Generic;
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Model
{
    public class WorkOrderModel
    {
        public string WorkOrderNo { get; set; }
        public string LotNo { get; set; }
        public string FormulaNo { get; set; }
        public string FormulaName { get; set; }
        public string LineNo { get; set; }
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public WorkOrderProductionEnum WorkOrderProductionEnum { get; set; }
        public List<ScaleFormulaModel> ScaleFormulaModels { get; set; }
        public List<SectionDischargeModel> SectionDischarges { get; set; }
        /// <summary>
        /// Only this list starts non-null; the others stay null unless something sets them.
        /// </summary>
        public List<FormulaDetailModel> FormulaDetailModels { get; set; } = new List<FormulaDetailModel>();
    }
}
