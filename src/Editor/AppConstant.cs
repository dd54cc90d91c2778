namespace RALRAREX.Editor {
    /// <summary>
    /// Determines the order in which action sets are played.
    /// E.g. when playing action sets backwards, the set that comes
    /// last in the list of sets will be played first.
    /// </summary>
    public enum ActionDirection {
        Backwards = 0,
        Forwards = 1,
        Selection = 2
    }

    /// <summary>
    /// Product-wide constants referenced by name across the editor.
    /// </summary>
    public static class AppConstant {
        public const string URL_PRODUCT_SITE = "http://www.vendor.example/MivoTro.html";
        public const string URL_ORDER_SITE = "http://www.vendor.example/MivoTroOrder.html";
        public const string URL_RELEASE_INFO = "http://www.vendor.example/download/MivoTroReleaseInfo.txt";
        public const string SUPPORT_EMAIL = "support@vendor.example";
        public const string ETHEREUM_ADDRESS = "<ETHEREUM_ADDRESS>";
        /// <summary>
        /// Resource names are this prefix followed by a name such as KeyBinding.xml.gz.
        /// </summary>
        public const string RESOURCE_PREFIX = "RALRAREX.Editor.Resources.";
        public const string RESOURCE_NAME_KEYBINDING = "KeyBinding.xml.gz";
        public const string RESOURCE_NAME_REVOKED_KEYS = "Revoked.txt.gz";
        public const string LICENSE_OPEN_NC = "RALRAREX_NON_COMMERCIAL";
        public const string LICENSE_COMMERCIAL = "RALRAREX_COMMERCIAL";
        /// <summary>
        /// Format pattern for string.Format; the argument is wrapped in tildes, e.g. "a.txt"
        /// becomes "~a.txt~".
        /// </summary>
        public const string TEMP_FILE_NAME_PATTERN = "~{0}~";
        public const int VERSION_EXPIRATION_TIME = 24;
        public const int VERSION_VALIDATION_TIME = 120;
    }
}
