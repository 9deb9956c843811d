/*
 * Contract for a service that takes the program's command-line argument array.
 */
namespace GlobalProtectAutonomousDEMSelfServe.Services
{
    public interface IArgumentParser
    {
        void ParseArguments(string[] arguments);
    }
}
