// Stand-in for NFSLibrary's NFSItemTypes (the library is not served).
namespace NFSLibrary.Protocols.Commons
{
    /// <summary>
    /// The NFS file types (ftype) the File Folder agent tells apart: NFBAD for what is neither a
    /// regular file nor a folder.
    /// </summary>
    public enum NFSItemTypes
    {
        NFNON = 0,
        NFREG = 1,
        Directory = 2,
        NFBLK = 3,
        NFCHR = 4,
        NFLNK = 5,
        NFSOCK = 6,
        NFBAD = 7
    }
}
