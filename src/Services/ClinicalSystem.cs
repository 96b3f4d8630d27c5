/*
 * Lists the clinical systems, numbered 0 to 2 in declaration order.
 */
namespace NorleRex.Services;

public enum ClinicalSystem
{
    EMIS,
    SystmOne,
    JCU
}
