/*
 * Builds the machine through the base constructor, then wires handlers to each scale's weigh,
 * discharge and middle-discharge events, to the machine's discharge-flag and check events, and to
 * the OPC group's read completion.
 */
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using NetRsDevice;
using Opc.Ua.Reference.Client;

namespace ControllerLib.Business.Component
{
    public partial class PCMachine
    {
        public PCMachine(MachineAttribute machineAttribute, RsDevice rsDevice, Device opcDevice) : base(machineAttribute, rsDevice, opcDevice)
        {
            foreach (ScaleEx mScale in HostScales)
            {
                mScale.OnReceiveData += Scale_OnReceiveData;
                mScale.OnDischargeComplete += Scale_OnDischargeComplete;
                mScale.OnMiddleDischargeComplete += Scale_OnMiddleDischargeComplete;
                // Multicast handlers run in subscription order, so the middle-discharge handler
                // above runs before this read. The read's request handle carries the scale's
                // attribute to the completion handler.
                mScale.OnMiddleDischargeComplete += ScaleProperty => OpcuaGroupDischargeComplete.AsyncRead(ScaleProperty);
            }
            OnDischargeFlagComplete += CustomMachine_OnDischargeFlagComplete;
            OnCheckComplete += CustomMachine_OnCheckComplete;
            OpcuaGroupDischargeComplete.AsyncReadComplete += OpcuaGroupMiddleDischargeComplete_AsyncReadComplete;
        }
    }
}
