using System;
using Android.App;
using Android.Runtime;

namespace Graph3D.Android
{
    /// <summary>
    /// Represents the entry point for an Android application. This class is intended to provide the global
    /// application and lifetime events, that are applicable to the entire application, but not the entire process.
    /// </summary>
    [Application(
        ManageSpaceActivity = typeof(MainActivity)
        )]
    public class App : Application
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="App"/> class. This constructor is invoked by the Android
        /// framework.
        /// </summary>
        /// <param name="javaReference">The JNI handle to the managed peer.</param>
        /// <param name="transfer">
        /// <see cref="JniHandleOwnership.DoNotTransfer"/> to specify that the caller owns the JNI handle and intends
        /// for this new instance to use a reference to it, or <see cref="JniHandleOwnership.TransferLocalRef"/>
        /// to specify that ownership of the JNI handle is transferred to the new instance.
        /// </param>
        public App(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            
        }
        

        public override void OnCreate()
        {
            base.OnCreate();

            // Configures the review prompt on the shared instance at startup, before any activity
            // runs.
            AuditApp.Android.AndroidPlaystoreAudit.Instance.PromptTitle = Graph3D.Resources.AppResources.ReviewMessage;
            AuditApp.Android.AndroidPlaystoreAudit.Instance.RemindLaterButtonText = Graph3D.Resources.AppResources.RemindMeLater;
            AuditApp.Android.AndroidPlaystoreAudit.Instance.ReviewAppStoreButtonText = Graph3D.Resources.AppResources.ReviewApp;
            AuditApp.Android.AndroidPlaystoreAudit.Instance.DontRemindButtonText = Graph3D.Resources.AppResources.NoThanks;

            // Choosing "remind later" postpones the prompt by 5 days. It is first eligible after 3
            // uses and 3 days, per this library's settings.
            AuditApp.Android.AndroidPlaystoreAudit.Instance.RemindLaterTimeToWait = TimeSpan.FromDays(5);
            AuditApp.Android.AndroidPlaystoreAudit.Instance.UsesUntilPrompt = 3;
            AuditApp.Android.AndroidPlaystoreAudit.Instance.TimeUntilPrompt = new TimeSpan(3, 0, 0, 0);
        }
    }
}
