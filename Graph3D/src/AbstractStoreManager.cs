/*
 * Base for store integrations that leaves review requests and store pages to subclasses and
 * decides, from shared Settings, when to ask the user for a rating.
 */
using System;
using Android.Content;
using Android.Net;
using Graph3D.Interfaces;

namespace Graph3D
{
    public abstract class AbstractStoreManager : IStoreManager
    {
        public abstract void RequestReview();

        public abstract void ShowProduct();

        public abstract void WriteReview();

        public void CheckVote()
        {
            // The first call only schedules a check five days ahead; after that, CheckVote itself
            // never moves that date again.
            if (!Settings.Current.NextRateCheck.HasValue)
            {
                // first time
                Settings.Current.NextRateCheck = DateTime.UtcNow + TimeSpan.FromDays(5);
            }
            else
            {
                // check existing settings
                if (!Settings.Current.Voted && Settings.Current.NextRateCheck.Value <= DateTime.UtcNow)
                {
                    // check
                    RequestReview();
                }
            }
        }
    }
}
