namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// One file of a duplicate group. The recommended keeper of each group stays unchecked;
    /// Status becomes "Recycled" once the file has gone to the Recycle Bin.
    /// </summary>
    internal sealed class DuplicateFileEntry
    {
        public string Path { get; set; }
        public string DisplayName { get; set; }
        public long Size { get; set; }
        public string SizeText { get; set; }
        public string Hash { get; set; }
        public int GroupId { get; set; }
        public bool KeepRecommended { get; set; }
        public string Status { get; set; }
    }
}
