/*
 * Defines event-argument types and a list type around FileSystemWatcherEx, a FileSystemWatcher
 * subclass. PathAvailablitiyEventArgs carries one availability flag. WatcherExEventArgs bundles
 * the raising watcher with an untyped payload, an ArgumentType tag and a NotifyFilters value.
 * WatchersExList is a plain List of these watchers.
 */
using System;
using System.IO;
using System.Timers;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace FileWatcher
{
	public class PathAvailablitiyEventArgs : EventArgs
	{
		public bool PathIsAvailable { get; set; }

		public PathAvailablitiyEventArgs(bool available) 
		{
			this.PathIsAvailable = available;
		}
	}
		
	public class WatcherExEventArgs
	{		
		public FileSystemWatcherEx Watcher { get; set; }
		public object Arguments { get; set; }
		public ArgumentType ArgType { get; set; }

		public NotifyFilters Filter { get; set; }		
				
		public WatcherExEventArgs(FileSystemWatcherEx watcher, object arguments, ArgumentType argType, NotifyFilters filter)
		{
			this.Watcher = watcher;
			this.Arguments = arguments;
			this.ArgType = argType;
            this.Filter = filter;
		}
		public WatcherExEventArgs(FileSystemWatcherEx watcher, object arguments, ArgumentType argType)
		{
			this.Watcher = watcher;
			this.Arguments = arguments;
			this.ArgType = argType;
            // When no filter is given, Filter defaults to NotifyFilters.Attributes.
            this.Filter = NotifyFilters.Attributes;
		}
	}

	public class WatchersExList : List<FileSystemWatcherEx>
	{

		public WatchersExList()
		{
		}
	}

	/// <summary>
	/// An extended FileSystemWatcher, the watcher that WatcherExEventArgs and WatchersExList hold.
	/// </summary>
	public class FileSystemWatcherEx : FileSystemWatcher
	{
	}
}
