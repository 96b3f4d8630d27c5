/*
 * Update periods in milliseconds: 5000 is 5 seconds, 300_000 is 5 minutes.
 */
namespace NorleRex.Constants;

public static class S1ApiServiceSettings
{
    public const long PatientDetais_UpdatePeriod_Milliseconds = 5000,
                      LoginDetais_UpdatePeriod_Milliseconds = 300_000;
}
