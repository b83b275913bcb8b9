namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The pages call EnableRequired with whether the selected item's action needs administrator
    /// approval (an all-users startup entry, a machine-wide app or driver), just before the
    /// action runs. The services read it to explain a refused change.
    /// </summary>
    internal static class Uac
    {
        public static bool Required { get; private set; }

        public static void EnableRequired(bool required)
        {
            Required = required;
        }
    }
}
