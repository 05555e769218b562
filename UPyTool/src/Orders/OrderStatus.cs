/*
 * Numbers progress states; the values are sequential, so despite [Flags] osWaitResult equals
 * osFailure | osSuccess.
 */
using System;

namespace UPyTool.Orders
{
    [Flags]
    public enum orderStatus
    {
        osUnExcuted=0,
        osFailure=1,
        osSuccess=2,
        osWaitResult=3,
        osRequestTimeout=4,
        osWaitData=5,
        osDataComplate=6,
        osWaitDebug=7,
        osDebugEnd=8
    }
}
