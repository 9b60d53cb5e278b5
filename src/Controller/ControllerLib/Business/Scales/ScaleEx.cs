/*
 * Drives one scale: it filters the shared RsDevice signals down to its own weigh, discharge and
 * middle-discharge events, and it issues its own commands. MeasurementStart picks the next waiting
 * section of the in-production order from the shared work-order list, records it as
 * MeasuringSection, and writes its set values before the start command. DischargeRun and
 * MiddleDischargeRun each write 1 to the scale's command signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.Business.Process;
using NetRsDevice;

namespace ControllerLib.Business.Scales
{
    public class ScaleEx
    {
        private RsDevice rsDevice;
        private List<WorkOrderModel> listWorkOrders;

        public ScaleAttribute ScaleProperty { get; set; }
        public SectionProcess MeasuringSection { get; set; } = new SectionProcess();
        public SectionProcess StaySection { get; set; } = new SectionProcess();

        public event Action<ScaleAttribute> OnReceiveData;
        public event Action<ScaleAttribute> OnDischargeComplete;
        public event Action<ScaleAttribute> OnMiddleDischargeComplete;

        public ScaleEx(ScaleAttribute scaleProperty, RsDevice rsDevice, List<WorkOrderModel> listWorkOrders)
        {
            ScaleProperty = scaleProperty;
            this.rsDevice = rsDevice;
            this.listWorkOrders = listWorkOrders;
            rsDevice.OnDataChange += RsDevice_OnDataChange;
        }

        /// <summary>
        /// Signal names are the enum name plus a suffix, for example RubberScale.DischargeComplete;
        /// other scales' signals match nothing here.
        /// </summary>
        private void RsDevice_OnDataChange(string name, object value)
        {
            if (name == ScaleProperty.ScaleType + ".WeighComplete")
                OnReceiveData?.Invoke(ScaleProperty);
            else if (name == ScaleProperty.ScaleType + ".DischargeComplete")
                OnDischargeComplete?.Invoke(ScaleProperty);
            else if (name == ScaleProperty.ScaleType + ".MiddleDischargeComplete")
                OnMiddleDischargeComplete?.Invoke(ScaleProperty);
        }

        public void MeasurementStart(int flag)
        {
            WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
            // The ?. operators guard only a missing order or formula. An order that is present
            // needs a non-null ScaleFormulaModels, and its formula needs a non-null
            // SectionFormulaModels.
            ScaleFormulaModel mScaleFormula = mWorkOrder?.ScaleFormulaModels.Where(st => st.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();
            SectionFormulaModel mSectionFormula = mScaleFormula?.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.WaitingMeasuring).OrderBy(se => se.Section).FirstOrDefault();
            // With nothing waiting, the scale writes nothing and MeasuringSection keeps its
            // previous value.
            if (mSectionFormula == null)
                return;

            // The section is marked before the writes, so the next call picks the following
            // waiting section.
            mSectionFormula.SectionProductionEnum = SectionProductionEnum.InMeasurement;
            MeasuringSection = new SectionProcess() { WorkOrderNo = mWorkOrder.WorkOrderNo, Section = mSectionFormula.Section, CurrentBatch = mScaleFormula.CurrentBatch, SectionProductionEnum = SectionProductionEnum.InMeasurement };
            foreach (FormulaDetailModel mFormulaDetail in mSectionFormula.FormulaDetailModels)
                rsDevice.Write(ScaleProperty.ScaleType + ".SetValue" + mFormulaDetail.Sequence, mFormulaDetail.SetValue);
            rsDevice.Write(ScaleProperty.ScaleType + ".MeasurementStart", flag);
        }

        public void DischargeRun()
        {
            rsDevice.Write(ScaleProperty.ScaleType + ".DischargeRun", 1);
        }

        public void MiddleDischargeRun()
        {
            rsDevice.Write(ScaleProperty.ScaleType + ".MiddleDischargeRun", 1);
        }
    }
}
