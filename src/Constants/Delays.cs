/*
 * Fixed delay, timeout and throttle values, kept as unit-suffixed integer constants, with TimeSpan
 * forms for three of them.
 */
using System;

namespace NorleRex.Constants;

public static class Delays
{
    public const int
        DeviceIdIsEmptyDelayHours = 4,
        SystmOneErrorDelaySeconds = 10,
        SystmOne_ProcessCheck_Delay_MilliSeconds = 1000,
        SystmOne_ReceiveTimeout_MilliSeconds = 180000,
        SystmOne_GetPatientRecord_Throttle_MilliSeconds = 30000;

    /// <summary>
    /// Built from the integer constants above, so 30000 milliseconds becomes a 30-second throttle.
    /// </summary>
    public static readonly TimeSpan
        SystmOneErrorDelay = TimeSpan.FromSeconds(SystmOneErrorDelaySeconds),
        DeviceIdIsEmptyDelay = TimeSpan.FromHours(DeviceIdIsEmptyDelayHours),
        SystmOne_GetPatientRecord_Throttle = TimeSpan.FromMilliseconds(SystmOne_GetPatientRecord_Throttle_MilliSeconds);
}
