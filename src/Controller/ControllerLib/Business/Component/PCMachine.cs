/*
 * Drives the weighing cycle of each scale from scale events. A finished weighing marks a section
 * complete, a check-weigh or discharge finishing updates the discharge flags on the work order,
 * and a discharge-flag event starts the matching discharge. Each handler finds the ScaleEx in
 * HostScales by ScaleType and the work order in listWorkOrders by WorkOrderNo. It then moves
 * section states between WaitingMeasuring, InMeasurement and Complete and sets the KeepReady and
 * DischargeComplete flags that HostScaleReadyJudge and HostScaleSectionDischargeCompleteJudge
 * evaluate. For a middle scale, the checked section is held in StaySection until the middle bucket
 * discharges. SystemRunning puts orders into production, rebuilds CurrentWorkOrder and starts
 * weighing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ControllerLib.Business.Convert;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.Business.Process;
using ControllerLib.Business.Scales;
using ControllerLib.DataAccess;
using Common;
using NetRsDevice;
using LogType = Common.Log.LogType;

namespace ControllerLib.Business.Component
{
    //对机台的抽象描述
    public partial class PCMachine : CustomMachine
    {
        /// <summary>
        /// Handles the end of weighing on one scale. The body runs under lockReceiveData, so
        /// repeated receive events are handled one at a time; the other handlers use their own lock
        /// objects.
        /// </summary>
        private void Scale_OnReceiveData(ScaleAttribute ScaleProperty)
        {
            try
            {
                lock (lockReceiveData)
                {

                    //如果计量完成磅秤的类型为中间磅秤时则需要在此处查询工序，
                    arrLog = new ArrayList();
                    arrLog.Add("称量结束，数据上传");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                    // Only the first HostScales entry with this ScaleType is used. A null scale, a
                    // missing MeasuringSection or a blank WorkOrderNo all go to the log-only
                    // branch at the end.
                    ScaleEx mScale = HostScales.Where(sp => sp.ScaleProperty.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();

                    if (mScale != null && mScale.MeasuringSection != null && !string.IsNullOrWhiteSpace(mScale.MeasuringSection.WorkOrderNo))
                    {
                        mScale.MeasuringSection.SectionProductionEnum = SectionProductionEnum.Complete;

                        WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderNo == mScale.MeasuringSection.WorkOrderNo).FirstOrDefault();
                        if (mWorkOrder != null && mWorkOrder.ScaleFormulaModels != null)
                        {
                            ScaleFormulaModel mScaleFormula = mWorkOrder.ScaleFormulaModels.Where(st => st.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();

                            if (mScaleFormula != null && mScaleFormula.SectionFormulaModels != null)
                            {
                                //顺序取下一段位为完成
                                SectionFormulaModel mSectionFormula = mScaleFormula.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.InMeasurement).OrderBy(se => se.Section).FirstOrDefault();

                                // Only the lowest-numbered section still InMeasurement is
                                // completed. With sections 1 and 2 both in measurement, one event
                                // completes section 1 and the next completes section 2. If none is
                                // in measurement, nothing further happens.
                                if (mSectionFormula != null)
                                {
                                    mSectionFormula.SectionProductionEnum = SectionProductionEnum.Complete;

                                    // A middle scale does not mark itself ready here. It
                                    // discharges into the middle bucket at once only if
                                    // StaySection exists and is WaitingMeasuring; otherwise
                                    // Scale_OnMiddleDischargeComplete starts that discharge later,
                                    // when it finds MeasuringSection Complete.
                                    if (mScale.ScaleProperty.IsMiddleScale)
                                    {
                                        if (mScale.StaySection != null && mScale.StaySection.SectionProductionEnum == SectionProductionEnum.WaitingMeasuring)
                                        {
                                            mScale.DischargeRun();
                                        }
                                    }
                                    else
                                    {
                                        // Without a middle scale, the section is ready as soon as
                                        // weighing ends. KeepReady is set on this scale's entry in
                                        // the discharge list of the section that was just
                                        // completed.
                                        if (mWorkOrder.SectionDischarges != null)
                                        {
                                            SectionDischargeModel mSectionDischarge = mWorkOrder.SectionDischarges.Where(s => s.Section == mSectionFormula.Section).FirstOrDefault();
                                            if (mSectionDischarge != null && mSectionDischarge.ScaleDischarges != null)
                                            {
                                                foreach (ScaleDischargeModel mScaleDischarge in mSectionDischarge.ScaleDischarges)
                                                {
                                                    if (mScaleDischarge.ScaleType == ScaleProperty.ScaleType)
                                                    {
                                                        mScaleDischarge.KeepReady = true;

                                                        arrLog = new ArrayList();
                                                        arrLog.Add(string.Format("计量完成，不存在中间桶磅秤{3} 工单号{0},批次{1}，段{2}备妥", mSectionDischarge.WorkOrderNo, mScale.MeasuringSection.CurrentBatch
                                                            , mSectionDischarge.Section, ScaleProperty.ScaleType.ToString()));
                                                        Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, "Station");
                                                    }
                                                }
                                            }
                                        }
                                        // HostScaleReadyJudge runs for every non-middle scale
                                        // whose section was completed, even when no discharge
                                        // entry matched.
                                        HostScaleReadyJudge();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("未查询到当前磅秤信息或正在计量的工单 CustomMachine_OnReceiveData");
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the event source sees no error and any
                // state changed before the failure stays changed.
                Log.GetIns().WriteErrorLog(ex, LogType.LogAll);
            }
        }

        /// <summary>
        /// Starts the discharge when the scale reports its discharge flag: a middle scale runs
        /// MiddleDischargeRun, any other scale runs DischargeRun. This handler takes no lock.
        /// </summary>
        private void CustomMachine_OnDischargeFlagComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                ScaleEx mScale = HostScales.Where(sp => sp.ScaleProperty.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();

                // If no scale has this ScaleType, mScale is null, and the resulting exception is
                // caught and logged without any discharge starting.
                if (mScale.ScaleProperty.IsMiddleScale)
                {
                    mScale.MiddleDischargeRun();
                }
                else
                {
                    mScale.DischargeRun();
                }

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.LogAll);
            }
        }

        /// <summary>
        /// Handles the end of a discharge from a weighing scale, under lockDischargeComplete.
        /// </summary>
        private void Scale_OnDischargeComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                lock (lockDischargeComplete)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("计量磅秤排料完成");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                    ScaleEx mScale = HostScales.Where(sp => sp.ScaleProperty.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();
                    if (mScale != null && mScale.MeasuringSection != null && !string.IsNullOrWhiteSpace(mScale.MeasuringSection.WorkOrderNo))
                    {
                        WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderNo == mScale.MeasuringSection.WorkOrderNo).FirstOrDefault();
                        if (mWorkOrder != null && mWorkOrder.SectionDischarges != null)
                        {
                            SectionDischargeModel mSectionDischarge = mWorkOrder.SectionDischarges.Where(s => s.Section == mScale.MeasuringSection.Section).FirstOrDefault();
                            if (mSectionDischarge != null && mSectionDischarge.ScaleDischarges != null)
                            {
                                // Every discharge entry for this scale in the measuring section
                                // gets KeepReady cleared and DischargeComplete set.
                                // HostScaleSectionDischargeCompleteJudge reads these flags at the
                                // end.
                                foreach (ScaleDischargeModel mScaleDischarge in mSectionDischarge.ScaleDischarges)
                                {
                                    if (mScaleDischarge.ScaleType == ScaleProperty.ScaleType)
                                    {
                                        mScaleDischarge.KeepReady = false;
                                        mScaleDischarge.DischargeComplete = true;
                                    }
                                }
                            }
                        }
                        //对上传信息进行拷贝并重置缓存信息
                        iCurrentWorkOrderNo = mScale.MeasuringSection.WorkOrderNo;
                        iCurrentBatch = mScale.MeasuringSection.CurrentBatch;
                        iCurrentSection = mScale.MeasuringSection.Section;
                        iScaleType = (int)ScaleProperty.ScaleType;

                        // The iCurrent fields set just above keep the discharged section's work
                        // order, batch, section and scale number for the record written in
                        // PCMachine.DischargeRecord.cs. They are taken before Dispose is called on
                        // MeasuringSection.
                        mScale.MeasuringSection.Dispose();

                        // mWorkOrder was found before the dispose, so the batch handling below
                        // does not depend on MeasuringSection any more.
                        if (mWorkOrder != null && mWorkOrder.ScaleFormulaModels != null)
                        {
                            ScaleFormulaModel mScaleFormula = mWorkOrder.ScaleFormulaModels.Where(st => st.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();

                            // The batch logic below runs only when every section formula of this
                            // scale is Complete. An empty list counts as all complete, since zero
                            // matches equal a count of zero.
                            if (mScaleFormula != null && mScaleFormula.SectionFormulaModels != null)
                            {
                                //当使用此磅秤计量的段状态都是标记为完成
                                if (mScaleFormula.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.Complete).Count() == mScaleFormula.SectionFormulaModels.Count)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add("所有段计量完成");
                                    Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                                    // Continuous batching here requires exactly one line and
                                    // IsContinuousBatch. Otherwise the sections stay Complete and
                                    // this handler starts no new measurement for them.
                                    if (MachineAttribute.Lines != null && MachineAttribute.Lines.Count() == 1 && MachineAttribute.IsContinuousBatch)
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add("当前为连续生产");
                                        Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());
                                        // With Batch 3 and CurrentBatch 2, the batch becomes 3 and
                                        // every section goes back to WaitingMeasuring, so the
                                        // check below restarts measurement. At CurrentBatch 3,
                                        // MeteringEnd is set and OnScaleMetering is raised
                                        // instead.
                                        if (mScaleFormula.CurrentBatch < mScaleFormula.Batch)
                                        {
                                            mScaleFormula.CurrentBatch++;
                                            arrLog = new ArrayList();
                                            arrLog.Add(string.Format("磅秤批次加 1 ,当前批次{0}", mScaleFormula.CurrentBatch));
                                            arrLog.Add("段计量状态修改为等待计量中");
                                            Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                                            mScaleFormula.SectionFormulaModels.ForEach(scs => scs.SectionProductionEnum = SectionProductionEnum.WaitingMeasuring);
                                        }
                                        else
                                        {
                                            arrLog = new ArrayList();
                                            arrLog.Add("连续计量，磅秤计量已结束");
                                            Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                                            mScaleFormula.MeteringEnd = true;
                                            OnScaleMetering();
                                        }
                                    }
                                }


                                // Any section in WaitingMeasuring, whether reset just above or not
                                // yet started, makes the scale start measuring again with
                                // MeasurementStart(1).
                                if (mScaleFormula.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.WaitingMeasuring).Count() > 0)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add("有待计量的段，执行写入计量旗标");
                                    Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());
                                    mScale.MeasurementStart(1);
                                }
                            }
                        }

                        // The section discharge check runs whenever a scale and a measuring work
                        // order were found, even when no formula or discharge entry matched.
                        HostScaleSectionDischargeCompleteJudge();
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("未查询到当前磅秤信息或正在计量的工单 CustomMachine_OnDischargeComplete");
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.LogAll);
            }
        }

        /// <summary>
        /// Handles the end of check-weighing, under lockCheckComplete. The section is marked ready
        /// and the measured section is handed to StaySection, so the scale can measure again while
        /// the held section waits. Unlike the discharge handler, this handler does not write the
        /// iCurrent fields.
        /// </summary>
        private void CustomMachine_OnCheckComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                lock (lockCheckComplete)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("检重完成");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                    ScaleEx mScale = HostScales.Where(sp => sp.ScaleProperty.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();
                    if (mScale != null && mScale.MeasuringSection != null && !string.IsNullOrWhiteSpace(mScale.MeasuringSection.WorkOrderNo))
                    {
                        WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderNo == mScale.MeasuringSection.WorkOrderNo).FirstOrDefault();
                        if (mWorkOrder != null && mWorkOrder.SectionDischarges != null)
                        {
                            SectionDischargeModel mSectionDischarge = mWorkOrder.SectionDischarges.Where(s => s.Section == mScale.MeasuringSection.Section).FirstOrDefault();
                            if (mSectionDischarge != null && mSectionDischarge.ScaleDischarges != null)
                            {
                                foreach (ScaleDischargeModel mScaleDischarge in mSectionDischarge.ScaleDischarges)
                                {
                                    if (mScaleDischarge.ScaleType == ScaleProperty.ScaleType)
                                    {
                                        // KeepReady is set true here, before the discharge.
                                        // Scale_OnDischargeComplete and
                                        // Scale_OnMiddleDischargeComplete later set it false.
                                        mScaleDischarge.KeepReady = true;

                                        arrLog = new ArrayList();
                                        arrLog.Add(string.Format("检重完成，磅秤{3} 工单号{0},批次{1}，段{2}备妥", mSectionDischarge.WorkOrderNo, mScale.MeasuringSection.CurrentBatch
                                            , mSectionDischarge.Section, ScaleProperty.ScaleType.ToString()));
                                        Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, "Station");
                                    }
                                }
                            }
                        }
                        //将计量信息转存
                        mScale.StaySection = XMLConvert.DeepCopy(mScale.MeasuringSection);
                        // StaySection receives XMLConvert.DeepCopy of MeasuringSection, marked
                        // Complete, before MeasuringSection is disposed.
                        // Scale_OnMiddleDischargeComplete later reads work order, batch and
                        // section from StaySection.
                        mScale.StaySection.SectionProductionEnum = SectionProductionEnum.Complete;
                        mScale.MeasuringSection.Dispose();
                        // HostScaleReadyJudge runs right after the hand-over, before any batch
                        // advance below.
                        HostScaleReadyJudge();

                        if (mWorkOrder != null && mWorkOrder.ScaleFormulaModels != null)
                        {
                            ScaleFormulaModel mScaleFormula = mWorkOrder.ScaleFormulaModels.Where(st => st.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();

                            if (mScaleFormula != null && mScaleFormula.SectionFormulaModels != null)
                            {
                                //当使用此磅秤计量的段状态都是标记为完成
                                if (mScaleFormula.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.Complete).Count() == mScaleFormula.SectionFormulaModels.Count)
                                {
                                    // Only IsContinuousBatch is checked here, without the
                                    // single-line condition of Scale_OnDischargeComplete. When the
                                    // last batch is reached, this handler sets no MeteringEnd and
                                    // raises nothing.
                                    if (MachineAttribute.IsContinuousBatch)
                                    {
                                        if (mScaleFormula.CurrentBatch < mScaleFormula.Batch)
                                        {
                                            mScaleFormula.CurrentBatch++;
                                            mScaleFormula.SectionFormulaModels.ForEach(scs => scs.SectionProductionEnum = SectionProductionEnum.WaitingMeasuring);
                                        }
                                    }
                                }

                                if (mScaleFormula.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.WaitingMeasuring).Count() > 0)
                                {
                                    // Measurement restarts as soon as any section is
                                    // WaitingMeasuring. Since the measured section already sits in
                                    // StaySection, weighing continues while the held section waits
                                    // to discharge.
                                    mScale.MeasurementStart(1);
                                }
                            }
                        }
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("未查询到当前磅秤信息或正在计量的工单 CustomMachine_OnDischargeComplete");
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.LogAll);
            }
        }

        /// <summary>
        /// Handles the end of a middle-bucket discharge, under lockMiddleDischargeComplete. It
        /// works from StaySection, the section held since check-weighing, rather than from
        /// MeasuringSection.
        /// </summary>
        private void Scale_OnMiddleDischargeComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                lock (lockMiddleDischargeComplete)
                {
                    ScaleEx mScale = HostScales.Where(sp => sp.ScaleProperty.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();

                    if (mScale != null)
                    {
                        // If no section is held, the flag updates and the iCurrent copy are
                        // skipped, but the judge and the pending-discharge check below still run.
                        if (mScale.StaySection != null && !string.IsNullOrWhiteSpace(mScale.StaySection.WorkOrderNo))
                        {
                            WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderNo == mScale.StaySection.WorkOrderNo).FirstOrDefault();
                            if (mWorkOrder != null && mWorkOrder.SectionDischarges != null)
                            {
                                SectionDischargeModel mSectionDischarge = mWorkOrder.SectionDischarges.Where(s => s.Section == mScale.StaySection.Section).FirstOrDefault();
                                if (mSectionDischarge != null && mSectionDischarge.ScaleDischarges != null)
                                {
                                    foreach (ScaleDischargeModel mScaleDischarge in mSectionDischarge.ScaleDischarges)
                                    {
                                        if (mScaleDischarge.ScaleType == ScaleProperty.ScaleType)
                                        {
                                            arrLog = new ArrayList();
                                            arrLog.Add("修改排料状态为排料完成");
                                            Log.GetIns().WriteReadmeLog(arrLog, LogType.LogMachine, ScaleProperty.ScaleType.ToString());

                                            mScaleDischarge.KeepReady = false;
                                            mScaleDischarge.DischargeComplete = true;
                                        }
                                    }
                                }
                            }
                            //对上传信息进行拷贝并重置缓存信息
                            iCurrentWorkOrderNo = mScale.StaySection.WorkOrderNo;
                            iCurrentBatch = mScale.StaySection.CurrentBatch;
                            iCurrentSection = mScale.StaySection.Section;
                            iScaleType = (int)ScaleProperty.ScaleType;

                            // The held section's work order, batch, section and scale number are
                            // copied into the iCurrent fields above before StaySection is
                            // disposed. The middle-bucket discharge record reads them from there.
                            mScale.StaySection.Dispose();

                        }
                        // This check runs for any scale that was found, whether or not a section
                        // was held.
                        HostScaleSectionDischargeCompleteJudge();
                        //排料成功判断是否有待计量的数据插入如有则 可以开始下一段计量
                        if (mScale.MeasuringSection != null && !string.IsNullOrWhiteSpace(mScale.MeasuringSection.WorkOrderNo) &&
                            mScale.MeasuringSection.SectionProductionEnum == SectionProductionEnum.Complete)
                        {
                            // A MeasuringSection that is already Complete was left waiting by
                            // Scale_OnReceiveData, which discharges a middle scale at once only
                            // when StaySection is WaitingMeasuring. It is discharged now that the
                            // held section has been handled.
                            mScale.DischargeRun();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.LogAll);
            }
        }

        /// <summary>
        /// Starts production for a single-line machine. With more than one line, with no lines or
        /// with a null Lines, nothing happens here; with one line, at least one work order is
        /// needed.
        /// </summary>
        public virtual void SystemRunning()
        {
            try
            {
                if (MachineAttribute.Lines != null && MachineAttribute.Lines.Count() > 1)
                {
                    //不需要在此处分发
                }
                else if (MachineAttribute.Lines != null && MachineAttribute.Lines.Count() == 1)
                {
                    if (listWorkOrders.Count > 0)
                    {
                        // Only the first order in listWorkOrders is reported with state 2, while
                        // every order in the list is marked InProduction.
                        OnUpdateWorkOrderState(listWorkOrders[0].WorkOrderNo, 2);
                        listWorkOrders.ForEach(ps => ps.WorkOrderProductionEnum = WorkOrderProductionEnum.InProduction);
                        // This runs after the orders are marked, since it selects the first order
                        // whose state is InProduction, and before WeighRun starts weighing.
                        RefreshCurrentBatchFormula();
                        WeighRun(); //称料流程
                    }
                }
            }
            catch (Exception error)
            {
                Log.GetIns().WriteErrorLog(error, LogType.LogAll);
            }
        }


        /// <summary>
        /// 在计量开始之前更新工单对象
        /// </summary>
        protected void RefreshCurrentBatchFormula()
        {
            try
            {
                // Uses the first order in production. It is copied into CurrentWorkOrder only if
                // it has a scale formula with a ScaleType above None; otherwise the detail list is
                // cleared.
                WorkOrderModel mWorkOrder = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();

                if (mWorkOrder != null && mWorkOrder.ScaleFormulaModels != null && mWorkOrder.ScaleFormulaModels.Where(ft => ft.ScaleType > ScaleTypeEnum.None).Count() > 0)
                {
                    CurrentWorkOrder.WorkOrderNo = mWorkOrder.WorkOrderNo;
                    CurrentWorkOrder.LotNo = mWorkOrder.LotNo;
                    CurrentWorkOrder.FormulaNo = mWorkOrder.FormulaNo;
                    CurrentWorkOrder.FormulaName = mWorkOrder.FormulaName;
                    CurrentWorkOrder.Batch = mWorkOrder.Batch;
                    CurrentWorkOrder.CurrentBatch = mWorkOrder.CurrentBatch;
                    CurrentWorkOrder.LineNo = mWorkOrder.LineNo;

                    // SectionDischarges is assigned, not rebuilt, so CurrentWorkOrder sees the
                    // KeepReady and DischargeComplete changes that the scale handlers make through
                    // the work order.
                    CurrentWorkOrder.SectionDischarges = mWorkOrder.SectionDischarges;


                    List<FormulaDetailModel> mFormulas = new List<FormulaDetailModel>();
                    // iRubberScaleBatch stays 0 when there is no rubber scale formula. If there
                    // are several, the CurrentBatch of the last one wins.
                    int iRubberScaleBatch = 0;
                    foreach (ScaleFormulaModel mScaleFormula in mWorkOrder.ScaleFormulaModels)
                    {
                        if (mScaleFormula.ScaleType != ScaleTypeEnum.None && mScaleFormula.SectionFormulaModels != null)
                        {
                            foreach (SectionFormulaModel mSectionFormula in mScaleFormula.SectionFormulaModels)
                            {
                                if (mSectionFormula.FormulaDetailModels != null)
                                {
                                    foreach (FormulaDetailModel mFormulaDetail in mSectionFormula.FormulaDetailModels)
                                    {
                                        // One detail row is added per material in each section of
                                        // each scale, stamped with the order's CurrentBatch and
                                        // with the scale's ScaleType as an integer ScaleNo. A
                                        // scale with two sections of three materials each adds six
                                        // rows.
                                        mFormulas.Add(new FormulaDetailModel()
                                            {
                                                Sequence = mFormulaDetail.Sequence,
                                                WorkOrderNo = mWorkOrder.WorkOrderNo,
                                                CurrentBatch = mWorkOrder.CurrentBatch,
                                                ScaleNo = (int)mScaleFormula.ScaleType,
                                                Section = mSectionFormula.Section,
                                                MaterialNo = mFormulaDetail.MaterialNo,
                                                MaterialName = mFormulaDetail.MaterialName,
                                                SetValue = mFormulaDetail.SetValue,
                                            });
                                    }
                                }
                            }
                        }

                        // This check sits outside the None filter, so it runs for every scale
                        // formula, including one without sections.
                        if (mScaleFormula.ScaleType == ScaleTypeEnum.RubberScale)
                        {
                            iRubberScaleBatch = mScaleFormula.CurrentBatch;
                        }
                    }

                    // The rows are appended; this branch does not clear the list first, only the
                    // else branch does.
                    CurrentWorkOrder.FormulaDetailModels.AddRange(mFormulas);

                    if (mWorkOrder.ScaleFormulaModels.Where(ft => ft.ScaleType == ScaleTypeEnum.RubberScale).Count() > 0)
                    {
                        // When the rubber scale lags the order, OnWorkOrderBatchChange is raised.
                        // For example, with the order at CurrentBatch 2 and the rubber scale at 1,
                        // it is raised with the order number, 2 and true.
                        if (iRubberScaleBatch < mWorkOrder.CurrentBatch)
                        {
                            OnWorkOrderBatchChange(mWorkOrder.WorkOrderNo, mWorkOrder.CurrentBatch, true);
                        }
                    }

                    UpdateWorkOrderSchedule();
                }
                else
                {
                    CurrentWorkOrder.FormulaDetailModels.Clear();
                }

                // OnRefreshWorkOrder is raised in both branches, so listeners also get the cleared
                // detail list when no usable order exists.
                OnRefreshWorkOrder(CurrentWorkOrder);
            }
            catch (Exception error)
            {
                Log.GetIns().WriteErrorLog(error, LogType.LogAll);
            }
        }
    }
}
