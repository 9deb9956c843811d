/*
 * Two listener kinds; Localhost is unnumbered, so it takes the value one.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public enum ListenerType
    {
        RabbitMQ = 0,
        Localhost
    }
}
