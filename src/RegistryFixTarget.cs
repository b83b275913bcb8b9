namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// One Registry Health finding: what the grid shows, and the hive, key, value name and exact
    /// data a fix rechecks before it changes anything. A null ValueName means the whole key.
    /// </summary>
    internal sealed class RegistryFixTarget
    {
        public string Category { get; set; }
        public string Scope { get; set; }
        public string Item { get; set; }
        public string Detail { get; set; }
        public string Hive { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public string Data { get; set; }
        public bool Selected { get; set; }
    }
}
