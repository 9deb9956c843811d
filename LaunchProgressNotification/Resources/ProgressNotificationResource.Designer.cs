namespace LaunchProgressNotification.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc. (public, for the XAML).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ProgressNotificationResource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal ProgressNotificationResource()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("LaunchProgressNotification.Resources.ProgressNotificationResource", typeof(ProgressNotificationResource).Assembly);

        public static global::System.Globalization.CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>
        ///   Looks up a localized string similar to Launching your resources...
        /// </summary>
        public static string LaunchingAllResources => ResourceManager.GetString("LaunchingAllResources", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Some resources could not be launched.
        /// </summary>
        public static string AllResourcesFailed => ResourceManager.GetString("AllResourcesFailed", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to All resources launched.
        /// </summary>
        public static string AllResourcesLaunched => ResourceManager.GetString("AllResourcesLaunched", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Launching...
        /// </summary>
        public static string Launching => ResourceManager.GetString("Launching", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Launched
        /// </summary>
        public static string Launched => ResourceManager.GetString("Launched", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Abort
        /// </summary>
        public static string Abort => ResourceManager.GetString("Abort", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Abort all
        /// </summary>
        public static string AbortAll => ResourceManager.GetString("AbortAll", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Close
        /// </summary>
        public static string Close => ResourceManager.GetString("Close", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Close all
        /// </summary>
        public static string CloseAll => ResourceManager.GetString("CloseAll", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Hide all
        /// </summary>
        public static string HideAll => ResourceManager.GetString("HideAll", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Minimise
        /// </summary>
        public static string Minimise => ResourceManager.GetString("Minimise", resourceCulture);

        /// <summary>
        ///   Looks up a localized string similar to Launch progress
        /// </summary>
        public static string Title => ResourceManager.GetString("Title", resourceCulture);
    }
}
