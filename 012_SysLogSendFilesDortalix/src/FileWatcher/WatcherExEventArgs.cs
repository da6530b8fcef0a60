using System;
using System.Security.Permissions;

namespace FileWatcher
{
    /// <summary>
    /// Type of the event argument.
    /// </summary>
    public enum ArgumentType
    {
        /// <summary>
        /// The filesystem event argument type.
        /// </summary>
        FileSystem = 0,
        /// <summary>
        /// The renamed event argument type.
        /// </summary>
        Renamed = 1,
        /// <summary>
        /// The error event argument type.
        /// </summary>
        Error = 2,
        /// <summary>
        /// The standard event argument type.
        /// </summary>
        StandardEvent = 3,
        /// <summary>
        /// The path availability event argument type.
        /// </summary>
        PathAvailability = 4
    }

    /// <summary>
    /// Represents the method that will handle the WatcherExEvent.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="WatcherExEventArgs"/> that contains the event data.</param>
    public delegate void WatcherExEventHandler(object sender, WatcherExEventArgs e);
}
