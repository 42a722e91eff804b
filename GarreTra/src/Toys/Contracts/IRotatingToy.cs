/*
 * Toy driven by velocity, which it can predict from a timed move and playback speed.
 */
using System.Threading.Tasks;

namespace GarreTra.Toys.Contracts
{
    public interface IRotatingToy : IToy
    {
        Task RotateAsync(double velocity);
        double PredictVelocity(TimedPositionDelta move, double playbackSpeed);
    }
}
