/*
 * Marks objects carrying a request user context that can be read and replaced.
 */
namespace Ellavan.Core.Interfaces
{
    public interface IHasRequestUserContext
    {
        IRequestUserContext RequestUserContext { get; set; }
    }
}
