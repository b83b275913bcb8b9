namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The driver sources the last driver scan used, as the older Driver Manager page shows them.
    /// </summary>
    internal static class VendorDriverSourceCatalog
    {
        public static string Describe()
        {
            return DriverUpdateService.VendorSourcesEnabled ? "Microsoft + OEM guide" : "Microsoft signed catalog";
        }
    }
}
