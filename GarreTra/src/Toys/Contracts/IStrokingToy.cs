/*
 * Toy that starts timed moves at a playback speed and returns to base.
 */
using System.Threading.Tasks;

namespace GarreTra.Toys.Contracts
{
    public interface IStrokingToy: IToy
    {
        Task BeginMoveAsync(TimedPositionDelta move, double playbackSpeed);
        Task GoToBaseAsync();
    }
}
