/*
 * Five icon colors; Grey is unnumbered, so it takes the value four.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public enum IconColor
    {
        Green = 0,
        Red = 1,
        Yellow = 2,
        Orange = 3,
        Grey
    }
}
