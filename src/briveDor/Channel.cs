/*
 * Six channel identifiers, valued zero through five by declaration order.
 */
namespace briveDor
{
    public enum Channel
    {
        CH1, CH2, CH3, CH4, CH5, CH6
    }
}
