using System.Security.Permissions;

namespace FileWatcher
{
    /// <summary>
    /// Represents the method that will handle a path availability event.
    /// </summary>
    public delegate void PathAvailabilityHandler(object sender, PathAvailablitiyEventArgs e);
}
