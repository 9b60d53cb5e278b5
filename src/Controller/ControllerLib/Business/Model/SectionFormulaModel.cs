/*
 * One section of a scale's formula, with its measuring state and the material lines written when
 * measuring starts.
 */
using System.Collections.Generic;
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Model
{
    public class SectionFormulaModel
    {
        public int Section { get; set; }
        public SectionProductionEnum SectionProductionEnum { get; set; }
        public List<FormulaDetailModel> FormulaDetailModels { get; set; }
    }
}
