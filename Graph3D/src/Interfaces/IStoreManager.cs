/*
 * Abstracts store actions: vote checks, showing the product, and review requests.
 */
namespace Graph3D.Interfaces
{
    public interface IStoreManager
    {
        void CheckVote();

        void ShowProduct();

        void WriteReview();

        void RequestReview();
    }
}
