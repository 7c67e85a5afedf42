/*
 * Gives Android an IFeedbackService whose four methods do nothing, so feedback calls from shared
 * code have no effect.
 */
namespace Graph3D.Android.Services
{
    class FeedbackService : Graph3D.Interfaces.IFeedbackService
    {
        public FeedbackService()
        {
        }

        public void Error()
        {
        }

        public void SelectionChanged()
        {
        }

        public void Success()
        {
        }

        public void Warning()
        {
        }
    }
}
