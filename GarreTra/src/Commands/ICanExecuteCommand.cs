/*
 * Lets a receiver ask, per decoded status, whether commands may run now.
 */
namespace GarreTra.Commands
{
    public interface ICanExecuteCommand
    {
        bool CanExecute(object receiver);
    }
}
