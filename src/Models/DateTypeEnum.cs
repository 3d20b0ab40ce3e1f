/*
 * Time units from minute up to year, in increasing order.
 */
namespace Peltebex.ProofMate.Models;

public enum DateTypeEnum
{
    Minute,
    Hour,
    Day,
    Month,
    Year,
}
