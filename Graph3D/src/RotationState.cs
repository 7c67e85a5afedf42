/*
 * Tracks whether rotation is paused or running.
 */
namespace Graph3D
{
    public enum RotationState
    {
        Paused, Running
    }
}
