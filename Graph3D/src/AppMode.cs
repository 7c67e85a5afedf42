/*
 * Selects between the app's calculating and visualizing modes.
 */
namespace Graph3D
{
    public enum AppMode
    {
        Calculate, Visualize
    }
}
