namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Kind of a tree node; the view picks the node's icon by it.
    /// </summary>
    public enum TreeViewItemType
    {
        Folder,
        HardDisk,
        NetworkDriver,
        Drive,
        MyPc,
        Mobile,
        Browser
    }
}
