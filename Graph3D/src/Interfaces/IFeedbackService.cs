/*
 * Abstracts signals for selection changes, errors, warnings and successes.
 */
namespace Graph3D.Interfaces
{
    public interface IFeedbackService
    {
        void SelectionChanged();

        void Error();

        void Warning();

        void Success();
    }
}
