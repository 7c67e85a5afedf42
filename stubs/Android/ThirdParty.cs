// Stand-in for the Android-only packages: Info.Hoang8f.Android.Segmented (SegmentedGroup),
// Xamarin.RangeSlider (RangeSliderControl), Plugin.InAppBilling (billing that answers unpaid),
// AuditApp.Android (AndroidPlaystoreAudit, the review prompt) and Microsoft.Phone.Tasks (the
// e-mail and store tasks, which start their intents).
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Widget;
using Plugin.InAppBilling.Abstractions;

namespace Info.Hoang8f.Android.Segmented
{
    /// <summary>Segmented buttons: a RadioGroup drawn differently.</summary>
    public class SegmentedGroup : RadioGroup
    {
        public SegmentedGroup(Context context) : base(context)
        {
        }
    }
}

namespace Xamarin.RangeSlider
{
    /// <summary>A slider with two thumbs between its range values; notify raises the changed events.</summary>
    public class RangeSliderControl : ImageView
    {
        float absoluteMin;
        float absoluteMax = 100f;
        float selectedMin;
        float selectedMax = 100f;

        public RangeSliderControl(Context context) : base(context)
        {
        }

        public event EventHandler LowerValueChanged;

        public event EventHandler UpperValueChanged;

        public void SetRangeValues(float min, float max)
        {
            absoluteMin = min;
            absoluteMax = max;
            selectedMin = Clamp(selectedMin);
            selectedMax = Clamp(selectedMax);
        }

        public float GetSelectedMinValue() => selectedMin;

        public float GetSelectedMaxValue() => selectedMax;

        public void SetSelectedMinValue(float value, bool notify)
        {
            selectedMin = Math.Min(Clamp(value), selectedMax);
            if (notify)
            {
                LowerValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetSelectedMaxValue(float value, bool notify)
        {
            selectedMax = Math.Max(Clamp(value), selectedMin);
            if (notify)
            {
                UpperValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>A finger dragging the thumbs to min and max; each thumb that moved raises its event.</summary>
        public void PerformRangeChange(float min, float max)
        {
            if (!Enabled)
            {
                return;
            }
            float oldMin = selectedMin;
            float oldMax = selectedMax;
            selectedMin = Clamp(Math.Min(min, max));
            selectedMax = Clamp(Math.Max(min, max));
            if (selectedMin != oldMin)
            {
                LowerValueChanged?.Invoke(this, EventArgs.Empty);
            }
            if (selectedMax != oldMax)
            {
                UpperValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        float Clamp(float value) => Math.Max(absoluteMin, Math.Min(absoluteMax, value));
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType
    {
        InAppPurchase,
    }

    public enum PurchaseState
    {
        Purchased,
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();

        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string verifyPurchase);

        Task DisconnectAsync();
    }
}

namespace Plugin.InAppBilling
{
    /// <summary>The billing service; Current answers unpaid unless a test sets its own.</summary>
    public static class CrossInAppBilling
    {
        public static bool IsSupported => true;

        public static IInAppBilling Current { get; set; } = new InAppBillingImplementation();
    }

    /// <summary>No store here: a purchase is printed and returns no purchase.</summary>
    public class InAppBillingImplementation : IInAppBilling
    {
        public static void HandleActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public Task<bool> ConnectAsync() => Task.FromResult(true);

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string verifyPurchase)
        {
            Device.Print("[billing] " + productId + ": not purchased");
            return Task.FromResult<InAppBillingPurchase>(null);
        }

        public Task DisconnectAsync() => Task.CompletedTask;
    }
}

namespace AuditApp.Android
{
    /// <summary>
    /// Counts the app's uses and the days since the first, in a file under the user's local
    /// application data; once both pass their thresholds (and no "later" wait is running, and
    /// "don't remind" was not chosen) Run shows the review prompt as an AlertDialog.
    /// </summary>
    public class AndroidPlaystoreAudit
    {
        public static AndroidPlaystoreAudit Instance { get; } = new AndroidPlaystoreAudit();

        public string PromptTitle { get; set; }
        public string RemindLaterButtonText { get; set; }
        public string ReviewAppStoreButtonText { get; set; }
        public string DontRemindButtonText { get; set; }
        public TimeSpan RemindLaterTimeToWait { get; set; }
        public int UsesUntilPrompt { get; set; }
        public TimeSpan TimeUntilPrompt { get; set; }

        /// <summary>The file of the counts: first use (ticks), uses, not before (ticks), don't remind.</summary>
        public static string StateFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AuditApp", "audit.txt");

        public void Run(Context context)
        {
            var state = File.Exists(StateFile) ? File.ReadAllLines(StateFile) : new string[0];
            long now = DateTime.UtcNow.Ticks;
            long firstUse = state.Length == 4 ? long.Parse(state[0]) : now;
            int uses = (state.Length == 4 ? int.Parse(state[1]) : 0) + 1;
            long notBefore = state.Length == 4 ? long.Parse(state[2]) : 0;
            bool dontRemind = state.Length == 4 && bool.Parse(state[3]);
            void Save() => File.WriteAllLines(StateFile, new[] { firstUse.ToString(), uses.ToString(), notBefore.ToString(), dontRemind.ToString() });
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            Save();

            if (dontRemind || uses < UsesUntilPrompt || now - firstUse < TimeUntilPrompt.Ticks || now < notBefore)
            {
                return;
            }
            Device.Post(() =>
            {
                var builder = new AlertDialog.Builder(context);
                builder.SetMessage(PromptTitle);
                builder.SetPositiveButton(ReviewAppStoreButtonText, (s, e) =>
                {
                    dontRemind = true;
                    Save();
                    context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://details?id=" + context.PackageName)));
                });
                builder.SetNeutralButton(RemindLaterButtonText, (s, e) =>
                {
                    notBefore = DateTime.UtcNow.Add(RemindLaterTimeToWait).Ticks;
                    Save();
                });
                builder.SetNegativeButton(DontRemindButtonText, (s, e) =>
                {
                    dontRemind = true;
                    Save();
                });
                builder.Create().Show();
            });
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications,
    }

    /// <summary>Opens the app's store page: starts a VIEW intent for market://details?id=ContentIdentifier.</summary>
    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            var activity = Device.CurrentActivity ?? throw new InvalidOperationException("no activity");
            activity.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://details?id=" + ContentIdentifier)));
        }
    }

    /// <summary>Writes an e-mail: starts a SENDTO intent for mailto:To with the subject and body.</summary>
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            var activity = Device.CurrentActivity ?? throw new InvalidOperationException("no activity");
            var intent = new Intent(Intent.ActionSendto, global::Android.Net.Uri.Parse("mailto:" + To));
            intent.PutExtra(Intent.ExtraSubject, Subject);
            intent.PutExtra(Intent.ExtraText, Body);
            activity.StartActivity(intent);
        }
    }
}
